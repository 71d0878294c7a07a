using System.Windows.Threading;
using ZalroLia.Core.Configuration;
using ZalroLia.Core.Protocol;
using ZalroLia.Core.Session;

namespace ZalroLia.Windows.Input;

/// <summary>
/// Starting control at a local edge, being controlled by a peer, and the peer messages that move
/// control: SwitchBack, the peer-switch request of a chain A→B→C, and the file-drag handshake.
/// </summary>
internal sealed partial class InputCoordinator
{
    /// <summary>
    /// The value placed in a SwitchBack's Data3 that marks it as a peer-switch proposal. It follows a
    /// PeerSwitchTarget naming the next device; Data1 and Data2 are the entry edge and position there.
    /// The sender stays controlled until the controller moves on or stops it.
    /// </summary>
    private const int PeerSwitchProposal = 2;
    /// <summary>Raw moves counted while the low-level mouse hook stayed silent before it is reinstalled.</summary>
    private const int SilentMouseHookRawMoves = 5;
    private const int EdgeRejectTraceIntervalMilliseconds = 1_000;

    /// <summary>
    /// Runs under the ownership lock. Incoming control and injection stay on this thread; messages
    /// about this desktop's own outgoing control go to the UI thread, which owns that state.
    /// </summary>
    private void ProcessMessageCore(Guid peerId, InputMessage message)
    {
        // A grant revoked while the message waited in the queue still applies.
        if (!AllowsIncomingMessage(peerId, message)) return;
        switch (message.Kind)
        {
            case MessageKind.RemotePointer or MessageKind.BroadcastStart:
                BeginIncomingControl(peerId, message);
                return;
            case MessageKind.RemoteStop:
                if (!IsIncomingSession(peerId, message.Data4)) return;
                TraversalDiagnostics.Record("in-stop", $"peer={PeerLabel(peerId)} g={message.Data4}");
                RememberReleasedClipboardControl();
                ReleaseIncomingControl();
                return;
            case MessageKind.Key or MessageKind.MouseMove or MessageKind.Pointer or
                MessageKind.RemoteRelativeMove or MessageKind.MouseButton or MessageKind.MouseWheel:
                if (IsIncomingSession(peerId, message.Data4)) InjectIncoming(peerId, message);
                return;
            case MessageKind.ReleaseAll:
                if (remotelyControlled && incomingPeerId == peerId) injector.ReleaseAll();
                return;
            case MessageKind.LockWorkstation:
                RemoteLockRequested?.Invoke(peerId);
                return;
            case MessageKind.FileDragStart:
                if (!IsIncomingSession(peerId, message.Data4) || incomingBroadcast) break;
                incomingFileDrag = true;
                incomingFileDragStartedAt = Environment.TickCount64;
                IncomingFileDragStateChanged?.Invoke(true, message.Data1);
                return;
            case MessageKind.FileDragDrop:
                if (!incomingFileDrag || !IsIncomingSession(peerId, message.Data4)) return;
                // The drop ends the incoming drag, as a reverse drop does, so its lease cannot later
                // cancel this generation; the answer goes back through CompleteIncomingFileDrop. The
                // point is mapped like a pointer, from the target display onto this virtual screen.
                incomingFileDrag = false;
                incomingFileDragStartedAt = 0;
                IncomingFileDragStateChanged?.Invoke(false, 0);
                (int dropX, int dropY) = edgeDetector.MapDisplayNormalizedToVirtual(
                    incomingTargetDisplayIndex, message.Data1, message.Data2);
                FileDragDropRequested?.Invoke(peerId, message.Data4, dropX, dropY);
                return;
            case MessageKind.FileDragProbe:
                BeginIncomingReverseFileDragProbe(peerId, message.Data4);
                return;
            case MessageKind.FileDragCancel:
                if (IsIncomingSession(peerId, message.Data4))
                {
                    ObserveIncomingDragButton(message);
                    if (incomingFileDrag)
                    {
                        incomingFileDrag = false;
                        incomingFileDragStartedAt = 0;
                        IncomingFileDragStateChanged?.Invoke(false, 0);
                    }
                }
                break;
            case MessageKind.SwitchBack or MessageKind.PeerSwitchTarget or MessageKind.FileDragReady:
                break;
            default:
                // Heartbeats, clipboard announcements and session frames need nothing here.
                return;
        }
        uiDispatcher.BeginInvoke(() => ProcessOutgoingMessage(peerId, message), DispatcherPriority.Input);
    }

    private bool IsIncomingSession(Guid peerId, int generation) =>
        remotelyControlled && incomingPeerId == peerId && incomingGeneration == generation;

    /// <summary>
    /// A start (or a broadcast start) always wins: this desktop's own outgoing control is given up,
    /// and a different controller still holding it is sent a SwitchBack.
    /// </summary>
    private void BeginIncomingControl(Guid peerId, InputMessage message)
    {
        bool broadcast = message.Kind == MessageKind.BroadcastStart;
        int generation = message.Data4;
        Guid session = transport.GetPaidSessionToken(peerId);
        bool blockCorners = false;
        if (revokedControlSessions.IsRevoked(peerId, session, generation, message.Sequence) ||
            (!broadcast && (!RemoteControlPreferences.TryDecode(message, out blockCorners) ||
                            !Enum.IsDefined((EdgeSide)message.Data1))))
        {
            TraversalDiagnostics.Record("in-start-skip", $"peer={PeerLabel(peerId)} g={generation}");
            return;
        }

        PreemptOutgoingControl();
        if (remotelyControlled && incomingPeerId is { } previousPeerId && previousPeerId != peerId &&
            transport.IsConnected(previousPeerId))
            transport.TrySendReliable(
                previousPeerId,
                InputMessage.SwitchBack(
                    transport.NextSequence(),
                    (int)incomingTargetEdge,
                    edgeDetector.GetNormalizedPointerPosition(incomingTargetEdge),
                    incomingGeneration));
        ReleaseIncomingControl();

        remotelyControlled = true;
        incomingBroadcast = broadcast;
        incomingPeerId = peerId;
        incomingGeneration = generation;
        incomingTargetEdge = broadcast ? EdgeSide.Left : (EdgeSide)message.Data1;
        incomingTargetDisplayIndex = broadcast ? 0 : message.Data3;
        incomingBlockScreenCorners = blockCorners;
        incomingShortcutPointerSession = !broadcast && RemoteControlPreferences.IsShortcut(message);
        incomingExitArmed = false;
        Volatile.Write(
            ref incomingControlIdentity,
            new IncomingControlIdentity(peerId, session, generation, message.Sequence));
        if (!broadcast)
        {
            // The pointer enters at the announced edge position, or in the middle after a shortcut
            // switch that asks for a reset.
            (int x, int y) = RemoteControlPreferences.ShouldResetPointer(message)
                ? (32_768, 32_768)
                : edgeDetector.GetNormalizedEntry(
                    incomingTargetEdge,
                    message.Data2 & RemoteControlPreferences.PositionMask);
            (x, y) = edgeDetector.MapDisplayNormalizedToVirtual(incomingTargetDisplayIndex, x, y);
            injector.Apply(InputMessage.MouseMoveAbsolute(message.Sequence, x, y, generation));
        }
        TraversalDiagnostics.Record(
            "in-start",
            $"peer={PeerLabel(peerId)} broadcast={(broadcast ? 1 : 0)} edge={incomingTargetEdge} display={incomingTargetDisplayIndex} " +
            $"corners={(blockCorners ? 1 : 0)} shortcut={(incomingShortcutPointerSession ? 1 : 0)} g={generation}");
        IncomingControlStateChanged?.Invoke(true);
        if (!broadcast) ClipboardControlEntered?.Invoke(peerId, generation);
    }

    /// <summary>
    /// Positions are mapped from the controller's target display onto this virtual screen before
    /// injection. Pointer moves then check the exit edge and, failing that, the edges that lead on
    /// to another peer.
    /// </summary>
    private void InjectIncoming(Guid peerId, InputMessage message)
    {
        long startedAt = Environment.TickCount64;
        bool traced = startedAt <= inputFlowTraceUntil;
        // Anchored steps come only in a session whose start announced them.
        if (message.Kind == MessageKind.RemoteRelativeMove && !incomingShortcutPointerSession) return;
        ObserveIncomingPasteShortcut(message);
        ObserveIncomingDragButton(message);
        InputMessage injected = message;
        if (message.Kind == MessageKind.Pointer)
            (injected.Data1, injected.Data2) = edgeDetector.MapDisplayNormalizedToVirtual(
                incomingTargetDisplayIndex, message.Data1, message.Data2);
        else if (message.Kind == MessageKind.RemoteRelativeMove)
            (injected.Data1, injected.Data2) = edgeDetector.MapDisplayNormalizedDeltaToVirtual(
                incomingTargetDisplayIndex, message.Data1, message.Data2);
        long mappedAt = Environment.TickCount64;
        injector.Apply(injected);
        long injectedAt = Environment.TickCount64;
        bool pointer = message.Kind is MessageKind.MouseMove or MessageKind.Pointer or MessageKind.RemoteRelativeMove;
        bool exited = pointer && !incomingBroadcast && TryExitAtIncomingEdge(peerId, message);
        long exitCheckedAt = Environment.TickCount64;
        if (pointer && !exited && !incomingBroadcast && settings.EnableContinuousPeerSwitching)
            TryRequestContinuousTransfer(message);
        TraceSlowInput(traced, message.Kind, startedAt, mappedAt, injectedAt, exitCheckedAt, Environment.TickCount64);
        if (traced && message.Kind == MessageKind.RemoteRelativeMove)
        {
            int processed = Interlocked.Increment(ref inputFlowProcessed);
            if (processed % 15 == 0)
                TraversalDiagnostics.Record(
                    "input-flow-done",
                    $"n={processed} elapsed={Environment.TickCount64 - inputFlowTraceStartedAt} seq={message.Sequence} g={message.Data4}");
        }
    }

    /// <summary>
    /// Returns true when control left through the entry edge (or a drag-exit proposal went out).
    /// The exit arms only once the pointer has been inside the screen, since it enters two pixels
    /// from the edge. Normalized positions are judged by the controller itself, except on the secure
    /// desktop, where the cursor cannot be read and only positions can be judged.
    /// </summary>
    private bool TryExitAtIncomingEdge(Guid peerId, InputMessage message)
    {
        if (edgeSwitchMode == EdgeSwitchMode.Disabled) return false;
        bool secureDesktop = injector.IsSecureDesktop;
        if (secureDesktop ? message.Kind != MessageKind.Pointer : message.Kind == MessageKind.Pointer)
            return false;
        if (!incomingExitArmed)
        {
            incomingExitArmed = secureDesktop
                ? edgeDetector.HasEnteredRemoteInterior(incomingTargetEdge, message.Data1, message.Data2)
                : edgeDetector.HasEnteredRemoteDisplayInterior(incomingTargetEdge, incomingTargetDisplayIndex);
            return false;
        }
        var exit = ScreenCornerSwitchPolicy.FilterExit(
            EffectiveIncomingCornerProtection,
            secureDesktop
                ? DetectSecureDesktopExit(message)
                : edgeDetector.DetectRemoteExit(incomingTargetEdge, incomingTargetDisplayIndex));
        if (!exit.Exited || TryDeferIncomingDragExit(peerId, exit.Edge, exit.AlongPosition))
            return exit.Exited;
        transport.TrySendReliable(
            peerId,
            InputMessage.SwitchBack(
                transport.NextSequence(),
                (int)exit.Edge,
                exit.AlongPosition,
                incomingGeneration));
        TraversalDiagnostics.Record(
            "in-exit",
            $"peer={PeerLabel(peerId)} edge={exit.Edge} pos={exit.AlongPosition} g={incomingGeneration}");
        RememberReleasedClipboardControl();
        ReleaseIncomingControl();
        return true;
    }

    /// <summary>
    /// This controlled desktop's pointer reached an edge that leads to a third peer. The controller
    /// is asked to move on: a PeerSwitchTarget with the peer's device id, then a SwitchBack marked as
    /// a proposal with the entry edge and position there.
    /// </summary>
    private void TryRouteContinuousTransfer(string? displayId, bool primaryDisplay, EdgeSide edge, int position)
    {
        if (incomingPeerId is not { } controllerId) return;
        if (!routePlanner.TryRoute(displayId, primaryDisplay, edge, position, out InputRoute? route))
        {
            TracePeerSwitchRejected("peer-switch-skip", edge, $"reason=no-route edge={edge} pos={position} g={incomingGeneration}");
            return;
        }
        if (route.PeerId == controllerId ||
            !peers.TryGetValue(route.PeerId, out PeerSettings? target) ||
            !target.Enabled ||
            target.RemoteDeviceId is not { } targetDeviceId)
        {
            TracePeerSwitchRejected("peer-switch-skip", edge, $"reason=target-unavailable peer={PeerLabel(route.PeerId)} g={incomingGeneration}");
            return;
        }
        InputMessage request = InputMessage.PeerSwitchTarget(transport.NextSequence(), targetDeviceId);
        InputMessage proposal = InputMessage.SwitchBack(
            transport.NextSequence(),
            (int)route.Portal.TargetEdge,
            route.TargetNormalizedPosition,
            incomingGeneration);
        proposal.Data3 = PeerSwitchProposal;
        if (!transport.TrySendReliable(controllerId, request) || !transport.TrySendReliable(controllerId, proposal))
        {
            TracePeerSwitchRejected("peer-switch-fail", edge, $"reason=send peer={PeerLabel(controllerId)} g={incomingGeneration}");
            return;
        }
        peerSwitchRequestedEdge = edge;
        peerSwitchRequestedGeneration = incomingGeneration;
        TraversalDiagnostics.Record(
            "peer-switch-request",
            $"to={PeerLabel(route.PeerId)} edge={edge} targetEdge={route.Portal.TargetEdge} pos={route.TargetNormalizedPosition} g={incomingGeneration}");
    }

    /// <summary>
    /// An incoming start wins over this desktop's own outgoing control and broadcast. The UI thread
    /// owns them, so they are given up there; a session that changed meanwhile is left alone.
    /// </summary>
    private void PreemptOutgoingControlCore()
    {
        if (!BroadcastActive && state.State is not (ControlState.RemotePending or ControlState.Remote))
            return;
        int generation = outgoingGeneration;
        TraversalDiagnostics.Record("out-preempt", $"g={generation}");
        uiDispatcher.BeginInvoke(() =>
        {
            StopBroadcast(sendRelease: true);
            if (outgoingGeneration == generation) RecoverToLocal(sendRelease: true);
        }, DispatcherPriority.Input);
    }

    /// <summary>
    /// Raw Input keeps seeing physical moves while the low-level mouse hook has been silent for 1 500
    /// ms: Windows dropped the hook, so it is reinstalled, but only while idle.
    /// </summary>
    private void TryRecoverSilentMouseHook()
    {
        long now = Environment.TickCount64;
        if (rawMouseActivityCount < SilentMouseHookRawMoves ||
            now - lastRawMouseActivityAt > HookSilentMilliseconds ||
            !running ||
            hookRestartInProgress ||
            now < hookRestartNotBefore ||
            state.State != ControlState.Local ||
            remotelyControlled ||
            recoveringLocalPointer)
            return;
        ScheduleHookRestart(now, "raw-mouse-ll-silent");
    }

    /// <summary>From the edge timer: in dwell mode the pointer must rest on one edge for the dwell time.</summary>
    private void TryBeginRemoteControlAtEdge()
    {
        int dwell = edgeSwitchMode == EdgeSwitchMode.Dwell ? settings.EdgeDwellMilliseconds : 0;
        if (edgeDetector.TryGetEdgePosition(settings.EdgeThickness, out string displayId, out bool primaryDisplay, out EdgeSide edge, out int position) &&
            edgeDetector.HasDwelled(edge, settings.EdgeThickness, dwell))
            TryBeginRemoteControlAtEdge(displayId, primaryDisplay, edge, position);
    }

    /// <summary>From a local pointer move in immediate mode.</summary>
    private void TryBeginRemoteControlAtEdge(int x, int y)
    {
        if (edgeDetector.TryGetEdgePosition(x, y, settings.EdgeThickness, out string displayId, out bool primaryDisplay, out EdgeSide edge, out int position))
            TryBeginRemoteControlAtEdge(displayId, primaryDisplay, edge, position);
    }

    /// <summary>
    /// Corners and edges without a portal do nothing. With the left button held the press may be a
    /// file drag: the main window is asked (FileDragEdgeRequested) and starts it with TryStartFileDrag,
    /// once per press and no sooner than the retry delay.
    /// </summary>
    private void TryBeginRemoteControlAtEdge(string displayId, bool primaryDisplay, EdgeSide edge, int position)
    {
        if (!running || state.State != ControlState.Local || BroadcastActive || recoveringLocalPointer ||
            ScreenCornerSwitchPolicy.IsBlocked(settings.BlockScreenCorners, position) ||
            !routePlanner.TryRoute(displayId, primaryDisplay, edge, position, out InputRoute? route))
            return;
        bool fileDrag = hook.IsLeftButtonHeld;
        string? reason =
            !peers.TryGetValue(route.PeerId, out PeerSettings? peer) || !peer.Enabled ||
            !peer.Permissions.HasFlag(fileDrag ? PeerPermissions.ControlRemote | PeerPermissions.FileSend : PeerPermissions.ControlRemote)
                ? "not-permitted"
                : !transport.CanSendInputToPeer(route.PeerId) ? "not-connected"
                : !fileDrag && HasBlockingLocalHeldInput() ? $"held-input {lastHeldInputBlockReason}"
                : null;
        if (reason is not null)
        {
            long now = Environment.TickCount64;
            if (now - lastEdgeRejectTraceAt < EdgeRejectTraceIntervalMilliseconds) return;
            lastEdgeRejectTraceAt = now;
            TraversalDiagnostics.Record("edge-reject", $"peer={PeerLabel(route.PeerId)} edge={edge} pos={position} reason={reason}");
            return;
        }
        if (!fileDrag)
        {
            BeginRemoteControl(route);
            return;
        }
        if (fileDragEdgeLatched || Environment.TickCount64 < fileDragEdgeRetryNotBefore) return;
        fileDragEdgeLatched = true;
        pendingFileDragRoute = route;
        fileDragEdgeAttemptGeneration = NextGeneration(fileDragEdgeAttemptGeneration);
        fileDragEdgeAttemptStartedAt = Environment.TickCount64;
        FileDragEdgeRequested?.Invoke(route.PeerId, fileDragEdgeAttemptGeneration);
    }

    /// <summary>On the UI thread: messages about this desktop's own outgoing control and file drags.</summary>
    private void ProcessOutgoingMessage(Guid peerId, InputMessage message)
    {
        int generation = message.Data4;
        switch (message.Kind)
        {
            case MessageKind.SwitchBack:
                HandleSwitchBack(peerId, message);
                break;
            case MessageKind.PeerSwitchTarget:
                if (!state.IsRemote || activeOutgoingPeerId != peerId) break;
                pendingPeerSwitchTarget = message;
                pendingPeerSwitchPeerId = peerId;
                break;
            case MessageKind.FileDragReady:
                if (awaitingFileDragPeerId != peerId || awaitingFileDragGeneration != generation) break;
                awaitingFileDragPeerId = null;
                awaitingFileDragStartedAt = 0;
                FileDragReady?.Invoke(peerId, generation, message.Data1 != 0);
                break;
            case MessageKind.FileDragStart:
                // The answer to a reverse probe: this desktop becomes the drop target. The pending
                // flag is cleared before recovery, which would otherwise cancel the drag.
                if (!reverseFileDragProbePending || reverseFileDragPeerId != peerId ||
                    reverseFileDragGeneration != generation || reverseFileDragPortal is not { } portal ||
                    !state.IsRemote)
                    break;
                reverseFileDragProbePending = false;
                RecoverToLocalAtPortal(portal, reverseFileDragLocalPosition, sendRelease: true);
                reverseIncomingFileDrag = true;
                incomingFileDragStartedAt = Environment.TickCount64;
                IncomingFileDragStateChanged?.Invoke(true, message.Data1);
                break;
            case MessageKind.FileDragCancel:
                if (awaitingFileDragPeerId == peerId && awaitingFileDragGeneration == generation)
                {
                    awaitingFileDragPeerId = null;
                    awaitingFileDragStartedAt = 0;
                    FileDragReady?.Invoke(peerId, generation, false);
                }
                if (reverseFileDragPeerId != peerId || reverseFileDragGeneration != generation) break;
                if (reverseFileDragProbePending)
                {
                    CancelReverseFileDragProbe(recoverToLocal: true);
                }
                else if (reverseIncomingFileDrag)
                {
                    ClearReverseFileDragState();
                    IncomingFileDragStateChanged?.Invoke(false, 0);
                }
                break;
        }
    }

    /// <summary>
    /// Only the active peer's current generation counts. A drag-exit or peer-switch proposal is
    /// handled as such; otherwise control goes back to an earlier peer of the chain, or home.
    /// </summary>
    private void HandleSwitchBack(Guid peerId, InputMessage message)
    {
        if (!state.IsRemote || activeOutgoingPeerId != peerId || message.Data4 != outgoingGeneration ||
            !Enum.IsDefined((EdgeSide)message.Data1))
            return;
        if (TryHandleDragExitProposal(peerId, message)) return;
        if (message.Data3 == PeerSwitchProposal)
        {
            TrySwitchToRequestedPeer(peerId, message);
            return;
        }
        TraversalDiagnostics.Record(
            "switchback",
            $"peer={PeerLabel(peerId)} edge={(EdgeSide)message.Data1} pos={message.Data2} g={outgoingGeneration}");
        if (TryRestorePreviousTarget()) return;
        // A proposal leaves its sender controlled, so it is released here; the sender of a plain
        // SwitchBack has already let go.
        int position = Math.Clamp(message.Data2, 0, 65535);
        bool release = message.Data3 != 0;
        if (activeOutgoingPortal is { } portal)
            RecoverToLocalAtPortal(portal, PortalCoordinateMapper.ToLocal(position, portal), release);
        else
            RecoverToLocalAtEdge(((EdgeSide)message.Data1).Opposite(), position, release);
    }

    /// <summary>
    /// Starts the named peer at the proposed entry before stopping the current one, like a restore.
    /// Coming back out of the new peer's entry edge returns to the current one, on the facing edge.
    /// A refused switch leaves control where it is.
    /// </summary>
    private void TrySwitchToRequestedPeer(Guid peerId, InputMessage proposal)
    {
        InputMessage? request = pendingPeerSwitchPeerId == peerId ? pendingPeerSwitchTarget : null;
        pendingPeerSwitchTarget = null;
        pendingPeerSwitchPeerId = null;
        EdgeSide targetEdge = (EdgeSide)proposal.Data1;
        int position = proposal.Data2;
        PeerSettings? target = request is { } named && named.TryGetPeerSwitchTarget(out Guid deviceId)
            ? peers.Values.FirstOrDefault(peer => peer.RemoteDeviceId == deviceId)
            : null;
        string reason = !settings.EnableContinuousPeerSwitching || edgeSwitchMode == EdgeSwitchMode.Disabled ? "disabled"
            : target is null ? "unknown-target"
            : position is < 0 or > 65535 ? "invalid-position"
            : target.Id == peerId || !target.Enabled || !target.Permissions.HasFlag(PeerPermissions.ControlRemote) ||
              !transport.CanSendInputToPeer(target.Id) ? "target-unavailable"
            : outgoingFileDrag || reverseFileDragProbePending ? "file-drag"
            : string.Empty;
        if (reason.Length == 0 && target is not null)
        {
            PortalSettings portal = ResolveTransferPortal(target.Id, targetEdge);
            int nextGeneration = NextGeneration(outgoingGeneration);
            if (!transport.TrySendReliable(
                    target.Id,
                    CreateRemoteStart(
                        transport.NextSequence(),
                        (int)targetEdge,
                        position,
                        nextGeneration,
                        EdgeDetector.DisplayIndex(portal.TargetDisplayId),
                        shortcut: false)))
            {
                reason = "remote-start-send";
            }
            else if (!transport.TrySendReliable(
                         peerId,
                         InputMessage.RemoteStop(transport.NextSequence(), outgoingGeneration)))
            {
                transport.TrySendReliable(target.Id, InputMessage.RemoteStop(transport.NextSequence(), nextGeneration));
                reason = "remote-stop-send";
            }
            else
            {
                outgoingReturnStack.Add(new OutgoingReturnEntry(
                    peerId,
                    ResolveTransferPortal(peerId, targetEdge.Opposite()),
                    position));
                int previousGeneration = outgoingGeneration;
                outgoingGeneration = nextGeneration;
                activeOutgoingPeerId = target.Id;
                activeOutgoingPortal = portal;
                activeOutgoingTargetPosition = position;
                remoteLeftDragDistance = 0;
                (absolutePointerX, absolutePointerY) = edgeDetector.GetNormalizedEntry(targetEdge, position);
                CommitClipboardTraversal(peerId, previousGeneration, target.Id, nextGeneration);
                TraversalDiagnostics.Record(
                    "peer-switch",
                    $"from={PeerLabel(peerId)} to={PeerLabel(target.Id)} edge={targetEdge} pos={position} stack={outgoingReturnStack.Count} g={nextGeneration}");
                return;
            }
        }
        TraversalDiagnostics.Record("peer-switch-reject", $"from={PeerLabel(peerId)} reason={reason} g={outgoingGeneration}");
    }
}
