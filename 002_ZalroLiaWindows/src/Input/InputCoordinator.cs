/*
 * Lets this machine control one remote peer, send the same input to several peers at once, or be
 * controlled by a peer, with input captured from a low-level hook and from raw input. Hook and
 * raw-input events are marshalled to the UI dispatcher and then forwarded to the active outgoing
 * peer or to each broadcast peer, stamped with the matching generation. Messages from peers pass
 * permission and license checks, then go either to the UI dispatcher or to a bounded input worker
 * that handles them while holding controlOwnershipSync. Generations, paid session tokens and a set
 * of revoked sessions tie control, clipboard handoffs and file-drag handshakes to one session, and
 * a 16 ms dispatcher timer polls edges, expires handshakes and restarts silent hooks. Start must
 * run before any input is handled, and Stop, disposal and shortcut recording release every
 * direction of control before the hooks are removed.
 */
using System.IO;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Threading;
using ZalroLia.Core.Configuration;
using ZalroLia.Core.Diagnostics;
using ZalroLia.Core.Protocol;
using ZalroLia.Core.Session;
using ZalroLia.Core.Transport;
using ZalroLia.Windows.Interop;

namespace ZalroLia.Windows.Input;

internal sealed partial class InputCoordinator : IDisposable
{
    /// <summary>
    /// Snapshot of the incoming identity taken when control is released, stamped with
    /// Environment.TickCount64. CanSupplyClipboardHandoff honours it for
    /// FileDragHandshakeTimeoutMilliseconds after that stamp, so an old snapshot expires by age.
    /// </summary>
    private sealed record ReleasedClipboardControl(
        IncomingControlIdentity Identity,
        long ReleasedAt);

    /// <summary>
    /// Written and read only through Volatile, because clipboard checks can run on threads other
    /// than the one that releases control.
    /// </summary>
    private ReleasedClipboardControl? releasedClipboardControl;
    /// <summary>
    /// Last committed clipboard traversal. RecoverToLocal sets it to null before any teardown, so
    /// IsClipboardDestinationActive reports false during recovery until a carryClipboard commit
    /// publishes the return traversal.
    /// </summary>
    private ClipboardTraversal? clipboardDestination;
    /// <summary>
    /// Corner protection requested by the controlling peer. It is ORed with the local setting in
    /// EffectiveIncomingCornerProtection and cleared by ReleaseIncomingControl.
    /// </summary>
    private bool incomingBlockScreenCorners;
    private bool incomingShortcutPointerSession;

    // Defensive fallback for a destination that disappears without completing
    // its handshake. It is not the normal transfer mechanism.
    private const int FileDragHandshakeTimeoutMilliseconds = 10_000;
    // A live drag-and-drop operation remains on the destination after the drop
    // command. Retain the reservation only long enough for a vanished
    // destination to fail closed.
    private const int IncomingFileDragLeaseMilliseconds = 30_000;
    /// <summary>
    /// Used for two limits in OnEdgeTimer: how long an edge-triggered file-drag attempt may wait
    /// for the destination, and how long a reverse file-drag probe may stay pending.
    /// </summary>
    private const int FileDragEdgeAttemptTimeoutMilliseconds = 4_000;
    /// <summary>
    /// ReleaseFileDragEdgeAttempt(retry: true) sets fileDragEdgeRetryNotBefore to now plus this
    /// delay, which throttles repeated attempts while the button stays held.
    /// </summary>
    private const int FileDragEdgeRetryDelayMilliseconds = 250;
    /// <summary>
    /// Shared barrier for pausing the input worker in Stop, for pausing one peer in
    /// UpdatePeerPermissions, and in SuspendForShortcutRecording.
    /// </summary>
    private const int InputStopBarrierTimeoutMilliseconds = 2_000;
    /// <summary>
    /// OnRawMouseMoved counts raw movement only while the hook has reported no physical mouse
    /// callback for at least this long.
    /// </summary>
    private const int HookSilentMilliseconds = 1_500;
    /// <summary>
    /// ScheduleHookRestart moves hookRestartNotBefore this far ahead of now, so repeated detections
    /// of a silent hook produce at most one restart in each 5 s window.
    /// </summary>
    private const int HookRestartBackoffMilliseconds = 5_000;
    /// <summary>
    /// Marker placed in Data3 of a SwitchBack message by TryDeferIncomingDragExit and checked by
    /// TryHandleDragExitProposal. It separates a proposed exit during a drag from an ordinary
    /// switch-back.
    /// </summary>
    private const int DragExitProposal = 1;
    private readonly AppSettings settings;
    private readonly IMultiPeerInputTransport transport;
    // Edited only through this dispatcher. Input workers read immutable snapshots.
    private volatile InputRoutePlanner routePlanner;
    /// <summary>
    /// Replaced as a whole in ApplyPeerConfiguration. The PeerSettings values inside it are still
    /// changed in place by UpdatePeerIdentity and UpdatePeerPermissions.
    /// </summary>
    private volatile IReadOnlyDictionary<Guid, PeerSettings> peers;
    private readonly Dispatcher uiDispatcher;
    private readonly LowLevelInputHook hook = new();
    private readonly RawMouseInput rawMouse;
    private readonly InputInjector injector = new(suppressOutgoingHotkeys: true);
    private readonly InputProcessingWorker inputWorker;
    private readonly EdgeDetector edgeDetector = new();
    private readonly ControlStateMachine state = new();
    private readonly SystemCursorVisibility cursorVisibility;
    /// <summary>
    /// Created in the constructor but started only by Start. It ticks every 16 ms at Input
    /// priority.
    /// </summary>
    private readonly DispatcherTimer edgeTimer;
    /// <summary>
    /// A non-empty set is what BroadcastActive reports as an active broadcast. Every path that
    /// removes the last peer also turns off unsuppressed mouse capture and raises
    /// BroadcastStateChanged(false).
    /// </summary>
    private readonly HashSet<Guid> broadcastPeerIds = [];
    /// <summary>
    /// Computed once from the normalized settings. TryResolveIncomingEdge receives it together with
    /// the raw EdgeThickness.
    /// </summary>
    private readonly int normalizedEdgeThickness;
    private volatile bool running;
    private volatile bool remotelyControlled;
    private volatile bool incomingBroadcast;
    /// <summary>
    /// Generation of the current incoming session. Diagnostics, switch-backs and drag cancels sent
    /// to the controller carry it.
    /// </summary>
    private int incomingGeneration;
    /// <summary>
    /// Starts at a random value from 1 to int.MaxValue - 2. NextGeneration never yields 0
    /// afterwards, so 0 can serve as "no generation" elsewhere.
    /// </summary>
    private int outgoingGeneration = System.Random.Shared.Next(1, int.MaxValue - 1);
    /// <summary>
    /// Incremented once per StartBroadcast call, even when no peer accepts. Every broadcast message
    /// and the final RemoteStop carry it.
    /// </summary>
    private int broadcastGeneration;
    private volatile EdgeSwitchMode edgeSwitchMode;
    private Guid? activeOutgoingPeerId;
    private Guid? incomingPeerId;
    private PortalSettings? activeOutgoingPortal;
    /// <summary>
    /// 32_768 is the centre of the 0..65535 normalized range. RecoverToLocal resets this field to
    /// that value.
    /// </summary>
    private int activeOutgoingTargetPosition = 32_768;
    /// <summary>
    /// Stack of peers this machine controlled before a continuous switch. TryRestorePreviousTarget
    /// pops entries from it, and it is cleared when a new outgoing session starts or control
    /// returns to local.
    /// </summary>
    private readonly List<OutgoingReturnEntry> outgoingReturnStack = [];
    private InputMessage? pendingPeerSwitchTarget;
    private Guid? pendingPeerSwitchPeerId;
    /// <summary>
    /// Together with peerSwitchRequestedGeneration, this stops TryRequestContinuousTransfer from
    /// sending the same edge request twice in one incoming generation. ClearPeerSwitchRequestGuard
    /// resets both fields.
    /// </summary>
    private EdgeSide? peerSwitchRequestedEdge;
    private int peerSwitchRequestedGeneration;
    /// <summary>
    /// Generation for which a "blocked" trace was already written. TracePeerSwitchBlocked logs at
    /// most once per incoming generation.
    /// </summary>
    private int peerSwitchBlockedTraceGeneration;
    /// <summary>
    /// Edge and generation of the last "rejected" trace. TracePeerSwitchRejected logs once per edge
    /// within a generation.
    /// </summary>
    private EdgeSide? peerSwitchRejectedTraceEdge;
    private int peerSwitchRejectedTraceGeneration;
    private long lastSlowInputTraceAt;
    /// <summary>
    /// Start and end of a 3 s window opened by an incoming button press in OnMessageReceived. The
    /// received and processed counters are updated with Interlocked because they are reset on the
    /// transport thread.
    /// </summary>
    private long inputFlowTraceStartedAt;
    private long inputFlowTraceUntil;
    private int inputFlowReceived;
    private int inputFlowProcessed;
    /// <summary>
    /// Zero means no recent local pointer activity. OnEdgeTimer polls edges only while the last
    /// activity is inside its poll window, and recovery resets this field to 0.
    /// </summary>
    private long lastLocalPointerActivityAt;
    private long lastRawMouseActivityAt;
    /// <summary>
    /// Reason reported by the hook the last time HasBlockingLocalHeldInput refused a takeover.
    /// </summary>
    private string lastHeldInputBlockReason = "unknown";
    private int rawMouseActivityCount;
    /// <summary>
    /// Earliest tick at which a hook restart may be scheduled. Start resets it to 0, and Stop sets
    /// it to long.MaxValue so no restart can begin while stopped.
    /// </summary>
    private long hookRestartNotBefore;
    /// <summary>
    /// True while a restart task runs. BeginRemoteControlCore, the shortcut check and the keyboard
    /// recovery all refuse to proceed while it is set.
    /// </summary>
    private bool hookRestartInProgress;
    private long lastEdgeRejectTraceAt;
    /// <summary>
    /// Re-entrancy guard for RecoverToLocal. While set, local pointer moves are ignored and
    /// BeginRemoteControlCore refuses to start a new session.
    /// </summary>
    private bool recoveringLocalPointer;
    /// <summary>
    /// Edge of this machine through which the current controller entered. Switch-backs and exit
    /// detection use it.
    /// </summary>
    private EdgeSide incomingTargetEdge = EdgeSide.Left;
    private int incomingTargetDisplayIndex;
    /// <summary>
    /// Remote pointer position in the 0..65535 normalized space, tracked here while controlling a
    /// peer. IsMovingOutsideTarget compares it against 0 and 65535.
    /// </summary>
    private int absolutePointerX = 32_768;
    private int absolutePointerY = 32_768;
    private bool incomingExitArmed;
    /// <summary>
    /// Set while a held button keeps the pointer at an edge during a file-drag attempt. Releasing
    /// button 1, recovery or ReleaseFileDragEdgeAttempt clears it.
    /// </summary>
    private bool fileDragEdgeLatched;
    private InputRoute? pendingFileDragRoute;
    private long fileDragEdgeAttemptStartedAt;
    private long fileDragEdgeRetryNotBefore;
    /// <summary>
    /// Identifies the single edge press that started the current file-drag attempt.
    /// TryStartFileDrag and RejectFileDragEdgeAttempt ignore callbacks that carry any other value.
    /// </summary>
    private int fileDragEdgeAttemptGeneration;
    private bool outgoingFileDrag;
    /// <summary>
    /// Set on the worker once the local drag source has been cancelled. The drop path then skips
    /// cancelling it a second time.
    /// </summary>
    private bool outgoingSourceDragCancelled;
    /// <summary>
    /// Peer whose drop result this machine is still waiting for, with its generation and start
    /// time. OnEdgeTimer cancels the wait after FileDragHandshakeTimeoutMilliseconds.
    /// </summary>
    private Guid? awaitingFileDragPeerId;
    private int awaitingFileDragGeneration;
    private long awaitingFileDragStartedAt;
    private bool incomingFileDrag;
    private long incomingFileDragStartedAt;
    /// <summary>
    /// Reverse drag: while controlling a peer, a drag that reaches the remote edge probes whether
    /// files can be brought back here. These fields describe that probe and the drag that follows
    /// it.
    /// </summary>
    private bool reverseFileDragProbePending;
    private bool reverseIncomingFileDrag;
    private PortalSettings? reverseFileDragPortal;
    private int reverseFileDragLocalPosition;
    private Guid? reverseFileDragPeerId;
    private int reverseFileDragGeneration;
    private long reverseFileDragProbeStartedAt;
    /// <summary>
    /// Sum of |dx| + |dy| while button 1 is held during remote control, capped at 100_000.
    /// TryBeginReverseFileDragProbe compares it with the system drag threshold.
    /// </summary>
    private int remoteLeftDragDistance;
    /// <summary>
    /// Remote pointer position saved when an outgoing peer disconnects. If the same route
    /// reconnects, BeginRemoteControlCore resumes from this position instead of the portal entry
    /// point.
    /// </summary>
    private ReconnectPointerPosition? reconnectPointerPosition;
    /// <summary>
    /// Keyboard capture diagnostics: the next time a report may be written, the counters last
    /// reported, and counts of keys sent and failed sends.
    /// </summary>
    private long keyboardDiagnosticAfter;
    private long keyboardDiagnosticRawCount;
    private long keyboardDiagnosticCallbackCount;
    private long keyboardSendCount;
    private long keyboardSendFailures;
    private readonly KeyboardHookHealth keyboardHookHealth = new();
    /// <summary>
    /// Identifies one accepted incoming control session. The same four fields are handed to
    /// revokedControlSessions.Revoke and compared field by field by the clipboard, takeover and
    /// reverse-drag checks.
    /// </summary>
    private sealed record IncomingControlIdentity(
        Guid PeerId,
        Guid Session,
        int Generation,
        long StartSequence);
    /// <summary>
    /// Exit proposed to the controller while its drag button is held here.
    /// CheckIncomingDragExitTimeout replays it as a real switch-back after
    /// FileDragHandshakeTimeoutMilliseconds.
    /// </summary>
    private sealed record IncomingDragExit(
        Guid PeerId,
        int Generation,
        Guid Session,
        EdgeSide Edge,
        int Position,
        long StartedAt);
    /// <summary>
    /// Serializes message processing on the input worker with takeover, outgoing start, shortcut
    /// handling and reverse-drag completion. Callers on the hook side use a 50 ms TryEnter and give
    /// up instead of blocking.
    /// </summary>
    private readonly object controlOwnershipSync = new();
    private readonly RevokedControlSessions revokedControlSessions = new();
    /// <summary>
    /// Written with Volatile.Write, so checks on other threads read it without taking the lock.
    /// </summary>
    private IncomingControlIdentity? incomingControlIdentity;
    /// <summary>
    /// Handoff slot for a physical takeover. TakeOverFromPhysicalInput writes it, and
    /// ApplyPendingPhysicalTakeover takes it with Interlocked.Exchange, so each request is applied
    /// at most once.
    /// </summary>
    private IncomingControlIdentity? physicalTakeoverRequested;
    /// <summary>
    /// Permissions as last acted on by UpdatePeerPermissions. Comparing them with the new set gives
    /// the revoked bits.
    /// </summary>
    private readonly Dictionary<Guid, PeerPermissions> appliedPeerPermissions = [];
    private bool incomingLeftButtonHeld;
    private IncomingDragExit? incomingDragExit;
    private ReverseFileDragRequest? incomingReverseDragRequest;
    /// <summary>
    /// Flag set to 0 or 1 with Interlocked, so only one drag-exit timeout work item is queued at a
    /// time.
    /// </summary>
    private int incomingDragTimeoutQueued;
    /// <summary>
    /// Incremented by every Stop call and by each successful Start. ShortcutRecordingSuspension
    /// resumes only when the value is unchanged since the suspension began.
    /// </summary>
    private long runtimeRevision;
    private bool shortcutPointerSession;
    private bool anchoredShortcutPointerSession;
    private readonly ZalroLia.Windows.Input.ClipboardPasteShortcutTracker incomingPasteShortcut = new();
    internal event Action<ClipboardTraversal?>? ClipboardTraversalCommitted;
    internal event Action<Guid, int>? ClipboardControlEntered;
    /// <summary>
    /// Publishes one clipboard hand-over. A null source means control started from local, and a
    /// null target means control came back to local. Subscribers are notified after publication, on
    /// the calling thread.
    /// </summary>
    private void CommitClipboardTraversal(
        Guid? source,
        int sourceGeneration,
        Guid? target,
        int targetGeneration)
    {
        ClipboardTraversal traversal = new(
            source,
            sourceGeneration,
            target,
            targetGeneration);
        // Usually invoked by the same dispatcher that validates clipboard
        // origins, but hook recovery can complete on its task thread. Volatile
        // publication makes the close observable without adding UI hops.
        Volatile.Write(ref clipboardDestination, traversal);
        ClipboardTraversalCommitted?.Invoke(traversal);
    }

    /// <summary>
    /// True only while running and while the last committed traversal points at this exact peer and
    /// generation. A newer traversal or a recovery, which clears the field, makes an older pair
    /// false.
    /// </summary>
    internal bool IsClipboardDestinationActive(Guid? peer, int generation)
    {
        ClipboardTraversal? traversal = Volatile.Read(ref this.clipboardDestination);
        return running
            && traversal is not null
            && traversal.TargetPeer == peer
            && traversal.TargetGeneration == generation;
    }

    /// <summary>
    /// The transport's current paid session token must also still equal the session captured when
    /// control began (see MatchesClipboardControl), so a reconnected peer cannot reuse an old
    /// generation.
    /// </summary>
    internal bool CanAcceptClipboardHandoff(Guid peer, int generation)
    {
        // Only the session that was actually legitimized owns the desktop.
        // A rejected or pending session never exposes an incoming clipboard.
        IncomingControlIdentity? current =
            Volatile.Read(ref this.incomingControlIdentity);
        return running && !incomingBroadcast
            && MatchesClipboardControl(current, peer, generation);
    }

    /// <summary>
    /// While control is held, the live identity decides. Afterwards a released snapshot counts for
    /// 10 s. Example: released at tick 1000, a query at 11_000 gives an elapsed time of 10_000 and
    /// is accepted, while 11_001 is rejected. Incoming broadcast sessions never supply.
    /// </summary>
    internal bool CanSupplyClipboardHandoff(Guid peer, int generation)
    {
        if (!running || incomingBroadcast) return false;
        IncomingControlIdentity? current = Volatile.Read(ref this.incomingControlIdentity);
        if (current is not null)
            return MatchesClipboardControl(current, peer, generation);
        // Releasing input cannot synchronously wait until another desktop pastes.
        // Accept only a just-released, verified, revocable traversal.
        ReleasedClipboardControl? released =
            Volatile.Read(ref this.releasedClipboardControl);
        return released is not null
            && unchecked(Environment.TickCount64 - released.ReleasedAt)
                <= FileDragHandshakeTimeoutMilliseconds
            && MatchesClipboardControl(released.Identity, peer, generation);
    }

    /// <summary>
    /// An empty session always fails, which keeps an identity without a paid session from matching.
    /// </summary>
    private bool MatchesClipboardControl(
        IncomingControlIdentity? current,
        Guid peer,
        int generation) =>
        current is not null
            && current.PeerId == peer
            && current.Generation == generation
            && current.Session != Guid.Empty
            && transport.GetPaidSessionToken(peer) == current.Session;

    /// <summary>
    /// Records nothing for broadcast sessions or when no session is active, so
    /// CanSupplyClipboardHandoff has nothing to fall back on in those cases.
    /// </summary>
    private void RememberReleasedClipboardControl()
    {
        IncomingControlIdentity? current =
            Volatile.Read(ref this.incomingControlIdentity);
        if (current is not null && !incomingBroadcast)
            Volatile.Write(
                ref this.releasedClipboardControl,
                new ReleasedClipboardControl(
                    current,
                    Environment.TickCount64));
    }

    internal event Action? FileClipboardPasteRequested;

    /// <summary>
    /// Raised only while running, local and not broadcasting. While this machine controls a peer or
    /// broadcasts, it ignores the paste shortcut.
    /// </summary>
    private void OnPhysicalPasteRequested()
    {
        if (running && state.State == ControlState.Local && !BroadcastActive)
            FileClipboardPasteRequested?.Invoke();
    }

    /// <summary>
    /// Feeds each incoming key code and its down state to the tracker. When the tracker recognizes
    /// the paste chord, the same file paste event is raised. Broadcast input never triggers it.
    /// </summary>
    private void ObserveIncomingPasteShortcut(InputMessage message)
    {
        if (message.Kind == MessageKind.Key && !incomingBroadcast &&
            incomingPasteShortcut.Observe(
                message.Data1,
                !KeyInputFlags.IsKeyUp(message.Data3)))
            FileClipboardPasteRequested?.Invoke();
    }

    /// <summary>
    /// Either side can ask for protection: the local setting or the flag received with the incoming
    /// session.
    /// </summary>
    private bool EffectiveIncomingCornerProtection =>
        settings.BlockScreenCorners || incomingBlockScreenCorners;

    /// <summary>
    /// The plain RemoteStart stores the position, and Data2 is then replaced by an encoding that
    /// also carries the corner-blocking setting, the shortcut flag and pointer reset. Pointer reset
    /// is included only for shortcut starts.
    /// </summary>
    private InputMessage CreateRemoteStart(
        long sequence,
        int edge,
        int position,
        int generation,
        int displayIndex,
        bool shortcut = false)
    {
        InputMessage message = InputMessage.RemoteStart(
            sequence,
            edge,
            position,
            generation,
            displayIndex);
        message.Data2 = RemoteControlPreferences.EncodePosition(
            position,
            settings.BlockScreenCorners,
            shortcut,
            shortcut && settings.ResetPointerOnDualComputerSwitch);
        return message;
    }

    /// <summary>
    /// Settings are normalized before anything reads them, and every component exists before any
    /// event is subscribed. The edge timer is created here but runs only after Start.
    /// </summary>
    internal InputCoordinator(Window window, AppSettings settings, IMultiPeerInputTransport transport)
    {
        this.settings = SettingsNormalizer.Normalize(settings);
        this.transport = transport;
        normalizedEdgeThickness = EdgeDetector.NormalizedThickness(this.settings.EdgeThickness);
        uiDispatcher = window.Dispatcher;
        cursorVisibility = new SystemCursorVisibility(window.Dispatcher);
        rawMouse = new RawMouseInput(window);
        // The raw-input layer treats a movement without a device as physical only if the hook saw
        // a physical mouse callback within the last 100 ms.
        rawMouse.ZeroDeviceMouseIsPhysical = () =>
            hook.LastPhysicalMouseCallbackAt != 0 &&
            Environment.TickCount64 - hook.LastPhysicalMouseCallbackAt <= 100;
        // Raw input owns reliable key identity and actual physical-device
        // liveness. The defensive hook remains only a fallback when that
        // capture fails to start; it must never advance this proof-of-use.
        hook.RawKeyboardState = rawMouse.KeyboardState;
        hook.ConfigureSwitchShortcut(this.settings.Hotkeys.DualComputerSwitch);
        // The worker hands each dequeued message to ProcessLicensedMessage, which checks the
        // license again at that point. The queue holds at most 2048 messages, and an overflow
        // raises Overloaded for the affected session.
        inputWorker = new(
            (peerId, message, licenseSession) =>
                ProcessLicensedMessage(peerId, message, licenseSession),
            maxQueuedMessages: 2048);
        inputWorker.Faulted += exception =>
            InputFaulted?.Invoke(exception.Message);
        inputWorker.Overloaded += OnInputQueueOverloaded;
        // Initial topology and peer table. appliedPeerPermissions is seeded so the first
        // UpdatePeerPermissions call can compute revoked bits.
        routePlanner = new InputRoutePlanner(new TopologyGraph(this.settings.Peers, this.settings.Portals));
        peers = this.settings.Peers.ToDictionary(peer => peer.Id);
        foreach (PeerSettings peer in peers.Values)
        {
            appliedPeerPermissions[peer.Id] = peer.Permissions;
        }
        edgeSwitchMode = this.settings.EdgeSwitchMode;
        TraversalDiagnostics.Initialize(this.settings.DeviceName, this.settings.DeviceId);
        // Hook events are posted through PostHookEvent, so the handlers below run on the UI
        // dispatcher.
        hook.EventDispatcher = PostHookEvent;
        hook.Faulted += OnHookFaulted;
        hook.KeyCaptured += OnKeyCaptured;
        hook.PhysicalPasteRequested += OnPhysicalPasteRequested;
        hook.MouseMoved += OnMouseMoved;
        rawMouse.Moved += OnRawMouseMoved;
        rawMouse.Faulted += OnHookFaulted;
        hook.LocalPointerMoved += OnLocalPointerMoved;
        hook.MouseButtonCaptured += OnMouseButtonCaptured;
        hook.MouseWheelCaptured += OnMouseWheelCaptured;
        hook.EmergencyReturnRequested += OnEmergencyReturnRequested;
        hook.SwitchShortcutRequested += OnSwitchShortcutRequested;
        // Runs before an emergency return so the remote side gets modifier releases while the
        // session still exists.
        hook.BeforeEmergencyReturn = SendPhysicalReleaseSnapshot;
        transport.MessageReceived += OnMessageReceived;
        transport.PeerDisconnected += OnPeerDisconnected;
        // State changes are forwarded unchanged to subscribers of this class.
        state.StateChanged += changed => StateChanged?.Invoke(changed);
        edgeTimer = new DispatcherTimer(DispatcherPriority.Input) { Interval = TimeSpan.FromMilliseconds(16) };
        edgeTimer.Tick += OnEdgeTimer;
    }

    internal event Action<ControlState>? StateChanged;
    internal event Action<string>? InputFaulted;
    internal event Action<bool>? BroadcastStateChanged;
    internal event Action<Guid, int>? FileDragEdgeRequested;
    internal event Action<nint>? FileDragSourceCandidateStarted;
    internal event Action<Guid, int, int, int>? FileDragDropRequested;
    internal event Action<Guid, int, bool>? FileDragReady;
    internal event Action<bool, int>? IncomingFileDragStateChanged;
    internal event Action<ReverseFileDragRequest>? ReverseFileDragRequested;
    internal event Action<Guid>? RemoteLockRequested;
    internal event Action<bool>? IncomingControlStateChanged;
    internal event Action<Guid, EdgeSide, long>? TopologyUpdateReceived;
    internal ControlState State => state.State;
    internal Guid? ActiveOutgoingPeerId => activeOutgoingPeerId;
    internal bool BroadcastActive => broadcastPeerIds.Count > 0;
    internal IReadOnlyCollection<Guid> BroadcastPeerIds => [.. broadcastPeerIds];
    internal EdgeSwitchMode EdgeSwitchMode => edgeSwitchMode;
    internal Func<Func<bool>, Task>? HookRestartOverride { get; set; }

    /// <summary>
    /// Uses the first enabled portal that targets the peer. A portal with revision 0 is never sent
    /// and the method returns false, as it does when no such portal exists or the send fails.
    /// </summary>
    internal bool TrySynchronizeTopology(Guid peerId)
    {
        PortalSettings? portal = settings.Portals.FirstOrDefault(candidate =>
            candidate.Enabled && candidate.TargetPeerId == peerId);
        return portal is { Revision: > 0 } &&
            transport.TrySendReliable(
                peerId,
                InputMessage.TopologyUpdate(
                    transport.NextSequence(),
                    portal.TargetEdge,
                    portal.Revision));
    }

    /// <summary>
    /// Each portal is copied field by field, so later edits of the caller's objects do not reach
    /// the planner. The planner is built before settings and the reference change, so readers never
    /// see a half-built topology.
    /// </summary>
    internal void UpdateTopology(IReadOnlyList<PortalSettings> portals)
    {
        uiDispatcher.VerifyAccess();
        List<PortalSettings> portalSnapshot = [.. portals.Select(portal => new PortalSettings
        {
            Id = portal.Id,
            TargetPeerId = portal.TargetPeerId,
            Revision = portal.Revision,
            LocalDisplayId = portal.LocalDisplayId,
            LocalEdge = portal.LocalEdge,
            StartRatio = portal.StartRatio,
            EndRatio = portal.EndRatio,
            TargetDisplayId = portal.TargetDisplayId,
            TargetEdge = portal.TargetEdge,
            Enabled = portal.Enabled
        })];
        InputRoutePlanner replacement = new(
            new TopologyGraph(settings.Peers, portalSnapshot));
        settings.Portals = portalSnapshot;
        routePlanner = replacement;
    }

    /// <summary>
    /// Display layout changes are handled by refreshing the edge detector. Edge geometry depends on
    /// it.
    /// </summary>
    internal void RefreshDisplays() => edgeDetector.RefreshDisplays();

    /// <summary>
    /// The worker is resumed and the state machine started before the hooks. If either input source
    /// fails, both are stopped and the exception is rethrown. running is set only after every step
    /// has succeeded.
    /// </summary>
    internal void Start()
    {
        if (running) return;
        inputWorker.Resume();
        state.Start();
        try
        {
            rawMouse.Start();
            hook.Start();
            // Counters from an earlier run would otherwise trigger a hook restart right after
            // startup.
            hookRestartNotBefore = 0;
            rawMouseActivityCount = 0;
            edgeTimer.Start();
            running = true;
            // Counted as a new run, so a shortcut-recording suspension from before this Start will
            // not restart the coordinator again.
            runtimeRevision++;
            RefreshSwitchShortcutAvailability();
            TraversalDiagnostics.Record("runtime-start", $"peers={peers.Count} continuous={(settings.EnableContinuousPeerSwitching ? 1 : 0)} mode={edgeSwitchMode}");
        }
        catch
        {
            hook.Stop();
            rawMouse.Stop();
            state.Stop();
            throw;
        }
    }

    /// <summary>
    /// runtimeRevision changes even when already stopped, which cancels a pending suspension
    /// resume. running is cleared first so that handlers already queued bail out. The worker is
    /// paused (a timeout is only logged), then broadcast, outgoing and incoming control are
    /// released while the hooks are still installed, and only then are the hooks removed.
    /// </summary>
    internal void Stop()
    {
        runtimeRevision++;
        if (!running) return;
        running = false;
        hook.SwitchShortcutAvailable = false;
        edgeTimer.Stop();
        hookRestartNotBefore = long.MaxValue;
        if (!inputWorker.Pause(TimeSpan.FromMilliseconds(InputStopBarrierTimeoutMilliseconds)))
            TraversalDiagnostics.Record("runtime-stop", "input-worker-busy");
        StopBroadcast(sendRelease: true);
        RecoverToLocal(sendRelease: true);
        ReleaseIncomingControl();
        hook.Stop();
        rawMouse.Stop();
        state.Stop();
        TraversalDiagnostics.Record("runtime-stop", "hooks-released");
    }

    /// <summary>
    /// Stops first, so peers receive their release messages, then detaches from the transport and
    /// disposes the capture components.
    /// </summary>
    public void Dispose()
    {
        Stop();
        transport.MessageReceived -= OnMessageReceived;
        transport.PeerDisconnected -= OnPeerDisconnected;
        hook.EmergencyReturnRequested -= OnEmergencyReturnRequested;
        hook.SwitchShortcutRequested -= OnSwitchShortcutRequested;
        hook.Faulted -= OnHookFaulted;
        hook.Dispose();
        rawMouse.Faulted -= OnHookFaulted;
        rawMouse.Dispose();
        inputWorker.Dispose();
        injector.Dispose();
        cursorVisibility.Dispose();
    }

    internal bool TrySwitchToPeer(Guid peerId) =>
        TrySwitchToPeerWithPreferences(peerId, shortcut: false);

    /// <summary>
    /// Refused while not local, while broadcasting, or while a physically held key or button cannot
    /// be reconciled. The route enters the first enabled portal for the peer at the middle of its
    /// range.
    /// </summary>
    private bool TrySwitchToPeerWithPreferences(Guid peerId, bool shortcut)
    {
        if (!running || state.State != ControlState.Local || BroadcastActive || HasBlockingLocalHeldInput() ||
            !peers.TryGetValue(peerId, out var peer) || !peer.Enabled ||
            !peer.Permissions.HasFlag(PeerPermissions.ControlRemote) ||
            !transport.CanSendInputToPeer(peerId))
            return false;

        PortalSettings? portal = settings.Portals.FirstOrDefault(candidate =>
            candidate.Enabled && candidate.TargetPeerId == peerId);
        if (portal is null) return false;

        // Example: StartRatio 0.2 and EndRatio 0.6 give a midpoint of 0.4, so 0.4 × 65535 = 26214
        // before the mapping to the target edge.
        int center = (int)Math.Round(Math.Clamp(
            (portal.StartRatio + portal.EndRatio) / 2, 0, 1) * 65_535);
        InputRoute route = new(
            peerId,
            portal,
            PortalCoordinateMapper.ToTarget(center, portal));
        return BeginRemoteControlWithPreferences(route, shortcut);
    }

    // The attempt generation identifies the one edge press that produced this
    // callback. A late success after the local button was released or after a
    // new reservation must not be able to start another remote drag operation.
    internal bool TryStartFileDrag(
        Guid peerId,
        int attemptGeneration,
        int itemCount,
        out int generation)
    {
        // Any earlier drop handshake still waiting is cancelled and reported as failed before the
        // new attempt is judged, so at most one peer is ever awaited.
        generation = 0;
        if (awaitingFileDragPeerId is { } stalePeerId)
        {
            transport.TrySendReliable(
                stalePeerId,
                InputMessage.FileDragCancel(
                    transport.NextSequence(),
                    awaitingFileDragGeneration));
            FileDragReady?.Invoke(
                stalePeerId,
                awaitingFileDragGeneration,
                false);
            awaitingFileDragPeerId = null;
            awaitingFileDragStartedAt = 0;
        }
        // A callback from an older edge press leaves the current pending route untouched.
        if (attemptGeneration != fileDragEdgeAttemptGeneration)
            return false;
        // The route is consumed at this point, so a second success callback for the same attempt
        // finds nothing and fails.
        InputRoute? route = pendingFileDragRoute;
        pendingFileDragRoute = null;
        fileDragEdgeAttemptStartedAt = 0;
        // Every condition is checked again here because the asynchronous preparation may finish
        // after the button was released, the peer was disabled or control moved. Both
        // ControlRemote and FileSend are required.
        if (!running ||
            route is not { } fileRoute ||
            fileRoute.PeerId != peerId ||
            state.State != ControlState.Local ||
            remotelyControlled ||
            !hook.IsLeftButtonHeld ||
            !peers.TryGetValue(peerId, out PeerSettings? authorizedPeer) ||
            !authorizedPeer.Enabled ||
            !authorizedPeer.Permissions.HasFlag(
                PeerPermissions.ControlRemote | PeerPermissions.FileSend) ||
            !transport.IsConnected(peerId) ||
            !BeginRemoteControl(fileRoute))
        {
            ReleaseFileDragEdgeAttempt(retry: true);
            return false;
        }

        // Marked before the start message is sent, so a drop can find the drag. The flag is rolled
        // back if the send fails.
        outgoingFileDrag = true;
        outgoingSourceDragCancelled = false;
        generation = outgoingGeneration;
        int dragGeneration = generation;
        if (!transport.TrySendReliable(
                peerId,
                InputMessage.FileDragStart(
                    transport.NextSequence(),
                    itemCount,
                    generation)))
        {
            // Nothing reached the peer, so control returns to local with a release instead of
            // leaving a remote session without a drag.
            outgoingFileDrag = false;
            RecoverToLocal(sendRelease: true);
            return false;
        }

        // Cancel the local drag and release the physical left button on the
        // input worker, away from the hook callback.
        inputWorker.Post(() =>
        {
            // Runs on the input worker, which is not the hook thread. The hook gesture is
            // forgotten on the UI dispatcher because the hook belongs to that thread.
            try
            {
                injector.CancelDragOperationAndReleaseLeftButton();
                Application.Current.Dispatcher.BeginInvoke(
                    hook.ForgetLeftButtonGesture);
                outgoingSourceDragCancelled = true;
            }
            catch (Exception exception)
            {
                // Failure rolls the whole drag back: the peer gets a cancel for this generation,
                // listeners get a failed FileDragReady, and local recovery is queued on the
                // dispatcher.
                TraversalDiagnostics.Record(
                    "out-drag-cancel-fail",
                    $"peer={TraversalDiagnostics.Short(peerId)} " +
                    $"type={exception.GetType().Name} " +
                    $"code={(exception as Win32Exception)?.NativeErrorCode ?? exception.HResult}");
                outgoingFileDrag = false;
                outgoingSourceDragCancelled = false;
                transport.TrySendReliable(
                    peerId,
                    InputMessage.FileDragCancel(
                        transport.NextSequence(),
                        dragGeneration));
                FileDragReady?.Invoke(peerId, dragGeneration, false);
                Application.Current.Dispatcher.BeginInvoke(() =>
                    RecoverToLocal(sendRelease: true));
                InputFaulted?.Invoke(exception.Message);
            }
        });
        return true;
    }

    /// <summary>
    /// Ignored for any other edge press, or when the pending route belongs to another peer.
    /// </summary>
    internal void RejectFileDragEdgeAttempt(Guid peerId, int attemptGeneration)
    {
        if (attemptGeneration != fileDragEdgeAttemptGeneration ||
            (pendingFileDragRoute is { } route && route.PeerId != peerId))
            return;
        // Retrying while the button remains held is throttled.
        ReleaseFileDragEdgeAttempt(retry: true);
    }

    /// <summary>
    /// Sends the drop result for a drag this machine received. It is skipped when the peer is no
    /// longer connected.
    /// </summary>
    internal void CompleteIncomingFileDrop(
        Guid peerId,
        int generation,
        bool accepted)
    {
        if (!transport.IsConnected(peerId))
            return;

        transport.TrySendReliable(
            peerId,
            InputMessage.FileDragReady(
                transport.NextSequence(),
                accepted,
                generation));
    }

    /// <summary>
    /// A peer joins only if it is enabled, allowed ControlRemote, able to receive input and
    /// accepted the start message. Duplicate ids are sent once. If no peer joins, the method
    /// returns false and nothing else changes, apart from the generation.
    /// </summary>
    internal bool StartBroadcast(IEnumerable<Guid> requestedPeerIds)
    {
        ArgumentNullException.ThrowIfNull(requestedPeerIds);
        if (!running || state.State != ControlState.Local || BroadcastActive || HasBlockingLocalHeldInput())
            return false;

        broadcastGeneration++;
        foreach (Guid peerId in requestedPeerIds.Distinct())
        {
            if (peers.TryGetValue(peerId, out var peer) && peer.Enabled &&
                peer.Permissions.HasFlag(PeerPermissions.ControlRemote) &&
                transport.CanSendInputToPeer(peerId) &&
                transport.TrySendReliable(
                    peerId,
                    InputMessage.BroadcastStart(transport.NextSequence(), broadcastGeneration)))
                broadcastPeerIds.Add(peerId);
        }

        if (!BroadcastActive) return false;
        // The pointer baseline is reset so the first broadcast movement is measured from the
        // current position. Mouse movement is still seen by the hook without being suppressed
        // locally.
        hook.ResetPointerBaseline();
        hook.CaptureUnsuppressedMouseMovement = true;
        BroadcastStateChanged?.Invoke(true);
        return true;
    }

    /// <summary>
    /// With no broadcast active, only the capture flag is cleared. Otherwise the set is copied and
    /// cleared before sending, and a RemoteStop goes to each peer that is still connected.
    /// </summary>
    internal void StopBroadcast(bool sendRelease = true)
    {
        if (!BroadcastActive)
        {
            hook.CaptureUnsuppressedMouseMovement = false;
            return;
        }

        // A local copy that hides the peers field. It is taken so the set can be cleared before
        // the network sends.
        Guid[] peers = [.. broadcastPeerIds];
        broadcastPeerIds.Clear();
        hook.CaptureUnsuppressedMouseMovement = false;

        if (sendRelease)
            foreach (Guid peerId in peers)
                if (transport.IsConnected(peerId))
                    transport.TrySendReliable(
                        peerId,
                        InputMessage.RemoteStop(transport.NextSequence(), broadcastGeneration));

        BroadcastStateChanged?.Invoke(false);
    }

    /// <summary>
    /// Counts only the sends that succeeded, so 0 means no peer was locked.
    /// </summary>
    internal int LockAuthorizedPeers()
    {
        int sent = 0;
        foreach (PeerSettings peer in peers.Values)
        {
            if (CanLockPeer(peer.Id) && transport.TrySendReliable(
                    peer.Id,
                    InputMessage.LockWorkstation(transport.NextSequence())))
                sent++;
        }
        return sent;
    }

    /// <summary>
    /// Needs the peer to be enabled and connected locally, and the remote side must also have
    /// granted LockRemote through the transport.
    /// </summary>
    internal bool CanLockPeer(Guid peerId) =>
        peers.TryGetValue(peerId, out PeerSettings? peer) &&
        peer.Enabled &&
        transport.IsConnected(peerId) &&
        transport.HasRemotePermission(peerId, PeerPermissions.LockRemote);

    internal bool LockPeer(Guid peerId) =>
        CanLockPeer(peerId) && transport.TrySendReliable(
            peerId,
            InputMessage.LockWorkstation(transport.NextSequence()));

    /// <summary>
    /// A lock request queued earlier is honoured only if the coordinator that queued it is still
    /// the active one, is running, and still allows LockRemote for the peer locally.
    /// </summary>
    internal static bool AllowsQueuedRemoteLock(
        InputCoordinator? active,
        InputCoordinator origin,
        Guid peerId) =>
        ReferenceEquals(active, origin) &&
        origin.running &&
        origin.peers.TryGetValue(peerId, out PeerSettings? peer) &&
        peer.Enabled &&
        peer.Permissions.HasFlag(PeerPermissions.LockRemote);

    /// <summary>
    /// Cycles Dwell to Immediate, Immediate to Disabled, and any other value to Dwell. The edge
    /// detector is reset so a partial dwell does not carry over into the new mode.
    /// </summary>
    internal EdgeSwitchMode ToggleEdgeSwitchMode()
    {
        edgeSwitchMode = edgeSwitchMode switch
        {
            EdgeSwitchMode.Dwell => EdgeSwitchMode.Immediate,
            EdgeSwitchMode.Immediate => EdgeSwitchMode.Disabled,
            _ => EdgeSwitchMode.Dwell
        };
        edgeDetector.Reset();
        return edgeSwitchMode;
    }

    /// <summary>
    /// Releases every direction. Broadcast stops first, then outgoing control returns with the
    /// clipboard carried back, then incoming control is dropped.
    /// </summary>
    internal void ReturnToLocal()
    {
        StopBroadcast();
        RecoverToLocal(sendRelease: true, carryClipboard: true);
        ReleaseIncomingControl();
    }

    // A continuous take-over can relocate the real cursor by one edge pixel
    // while UI activation is underway. Repair hide-count drift only after that
    // transition; capture itself must remain side-effect free.
    internal void EnsureLocalCursorVisible()
    {
        if (state.State == ControlState.Local) cursorVisibility.EnsureVisible();
    }

    /// <summary>
    /// Runs every 16 ms on the dispatcher. Hook health and handshake timeouts are checked before
    /// edge polling, and a reverse probe that timed out ends the tick early.
    /// </summary>
    private void OnEdgeTimer(object? sender, EventArgs e)
    {
        RefreshSwitchShortcutAvailability();
        TryRecoverSilentMouseHook();
        TryRecoverSilentKeyboardHook();
        CheckIncomingDragExitTimeout();
        // A reverse probe older than 4 s is cancelled and control comes back here at the recorded
        // portal position.
        if (reverseFileDragProbePending &&
            unchecked(Environment.TickCount64 - reverseFileDragProbeStartedAt) >=
                FileDragEdgeAttemptTimeoutMilliseconds)
        {
            CancelReverseFileDragProbe(recoverToLocal: true);
            return;
        }
        if (fileDragEdgeLatched && !outgoingFileDrag &&
            fileDragEdgeAttemptStartedAt != 0 &&
            unchecked(Environment.TickCount64 - fileDragEdgeAttemptStartedAt) >=
                FileDragEdgeAttemptTimeoutMilliseconds)
        {
            // No prepare response usually means the destination does not support
            // drag-file transfer. Keep the pressed button on its original target
            // rather than falling back to a half-state cross-machine drag.
            ReleaseFileDragEdgeAttempt(retry: true);
        }
        // Waiting for a drop result gives up after 10 s. The peer receives a cancel only if it is
        // still connected, but listeners always receive the failed FileDragReady.
        if (awaitingFileDragPeerId is { } awaitingPeerId &&
            awaitingFileDragStartedAt != 0 &&
            unchecked(Environment.TickCount64 - awaitingFileDragStartedAt) >=
                FileDragHandshakeTimeoutMilliseconds)
        {
            int staleDragGeneration = awaitingFileDragGeneration;
            awaitingFileDragPeerId = null;
            awaitingFileDragStartedAt = 0;
            if (transport.IsConnected(awaitingPeerId))
            {
                transport.TrySendReliable(
                    awaitingPeerId,
                    InputMessage.FileDragCancel(
                        transport.NextSequence(),
                        staleDragGeneration));
            }
            FileDragReady?.Invoke(
                awaitingPeerId,
                staleDragGeneration,
                false);
        }
        // The drag lease on either an incoming or a reverse drag expires after 30 s. Local state
        // is cleared first, then the owning peer is told with a cancel carrying the generation of
        // that drag.
        if ((incomingFileDrag || reverseIncomingFileDrag) &&
            incomingFileDragStartedAt != 0 &&
            unchecked(Environment.TickCount64 - incomingFileDragStartedAt) >=
                IncomingFileDragLeaseMilliseconds)
        {
            Guid? dragPeerId = reverseIncomingFileDrag
                ? reverseFileDragPeerId
                : incomingPeerId;
            int dragGeneration = reverseIncomingFileDrag
                ? reverseFileDragGeneration
                : incomingGeneration;
            incomingFileDrag = false;
            incomingFileDragStartedAt = 0;
            if (reverseIncomingFileDrag)
                ClearReverseFileDragState();
            IncomingFileDragStateChanged?.Invoke(false, 0);
            if (dragPeerId is { } expiredPeerId &&
                transport.IsConnected(expiredPeerId))
            {
                transport.TrySendReliable(
                    expiredPeerId,
                    InputMessage.FileDragCancel(
                        transport.NextSequence(),
                        dragGeneration));
            }
        }

        if (edgeSwitchMode == EdgeSwitchMode.Disabled) return;

        // Edge polling stays active only briefly after local pointer activity. Example: a dwell of
        // 400 ms gives max(1000, 650) = 1000 ms, and a dwell of 1200 ms gives 1450 ms.
        long poll = edgeSwitchMode == EdgeSwitchMode.Dwell
            ? Math.Max(1000, settings.EdgeDwellMilliseconds + 250)
            : 1000;
        if (lastLocalPointerActivityAt == 0 ||
            Environment.TickCount64 - lastLocalPointerActivityAt > poll) return;
        TryBeginRemoteControlAtEdge();
    }

    /// <summary>
    /// Any local pointer move first lets the user take this desktop back from a controlling peer.
    /// Moves during recovery are ignored because they come from relocating the pointer.
    /// </summary>
    private void OnLocalPointerMoved(int x, int y)
    {
        TakeOverFromPhysicalInput();
        if (recoveringLocalPointer) return;
        // Leaving the reconnect-anchor zone means the user has taken over;
        // a later reconnect must use the normal configured topology.
        ReconnectPointerPosition? reconnect = reconnectPointerPosition;
        if (reconnect is not null)
        {
            bool detected = edgeDetector.TryGetEdgePosition(
                x,
                y,
                settings.EdgeThickness,
                out string? displayId,
                out bool primaryDisplay,
                out EdgeSide edge,
                out int _);
            if (!detected || !reconnect.IsAtOriginalEdge(displayId, primaryDisplay, edge))
                reconnectPointerPosition = null;
        }
        lastLocalPointerActivityAt = Environment.TickCount64;
        // In Immediate mode the move itself checks the edge. Dwell mode waits for the timer
        // instead.
        if (edgeSwitchMode == EdgeSwitchMode.Immediate)
            TryBeginRemoteControlAtEdge(x, y);
    }

    /// <summary>
    /// Refuses a takeover only when the hook reports held input that the system does not confirm as
    /// released. The reason is stored so it can be reported.
    /// </summary>
    private bool HasBlockingLocalHeldInput()
    {
        if (!hook.HasHeldInput) return false;
        if (!hook.ReconcileReleasedHeldInput(out string reason))
        {
            lastHeldInputBlockReason = reason;
            return true;
        }

        // Release events can be missed while holding a lock/resume transition.
        // Reconcile against user32 before failing ownership-required takeover.
        TraversalDiagnostics.Record("held-state-reconciled", "reason=physical-release-confirmed");
        return false;
    }

    /// <summary>
    /// The timestamp is taken on the hook thread, so the metric measures only the time spent in the
    /// dispatcher queue. Input priority keeps these callbacks ahead of normal UI work.
    /// </summary>
    private void PostHookEvent(Action action)
    {
        // Hook callbacks return immediately in ProcessHook; this stopwatch
        // isolates the cross-thread queue delay from the synchronous callback.
        long queuedAt = Stopwatch.GetTimestamp();
        uiDispatcher.BeginInvoke(() =>
        {
            InputPerformanceMetrics.Shared.RecordSince(
                InputLatencyStage.DispatcherQueueDelay,
                queuedAt);
            action();
        }, DispatcherPriority.Input);
    }

    /// <summary>
    /// Faults can come from hook or raw-input threads, so the public event is raised on the
    /// dispatcher.
    /// </summary>
    private void OnHookFaulted(Exception exception) =>
        uiDispatcher.BeginInvoke(() => InputFaulted?.Invoke(exception.Message));

    /// <summary>
    /// A physical key press reclaims incoming control first. Outgoing keys go only to the active
    /// peer, and a failed send ends the session without a release message, because the link is
    /// already failing.
    /// </summary>
    private void OnKeyCaptured(CapturedKey key)
    {
        if (key.IsPhysical && key.IsDown)
            TakeOverFromPhysicalInput();
        if (TryGetActiveOutgoingPeer(out Guid peerId))
        {
            if (!transport.TrySendReliable(
                    peerId,
                    InputMessage.Key(
                        transport.NextSequence(),
                        key.VirtualKey,
                        key.ScanCode,
                        key.Flags,
                        outgoingGeneration)))
            {
                keyboardSendFailures++;
                RecoverToLocal(sendRelease: false);
                return;
            }

            keyboardSendCount++;
            return;
        }

        // Broadcast keys use the broadcast generation. Peers whose send fails are dropped from the
        // set.
        if (BroadcastActive)
            SendReliableToBroadcast(
                (sequence, generation) => InputMessage.Key(
                    sequence,
                    key.VirtualKey,
                    key.ScanCode,
                    key.Flags,
                    generation));
    }

    /// <summary>
    /// Ends any broadcast and outgoing session and puts the pointer at the centre of the virtual
    /// screen. Example: left -1920 and width 3840 give x = -1920 + 1920 = 0.
    /// </summary>
    private void OnEmergencyReturnRequested()
    {
        StopBroadcast();
        RecoverToLocal(sendRelease: true, restorePointer: () =>
        {
            int left = NativeMethods.GetSystemMetrics(
                NativeMethods.SM_XVIRTUALSCREEN);
            int top = NativeMethods.GetSystemMetrics(
                NativeMethods.SM_YVIRTUALSCREEN);
            int width = Math.Max(
                1,
                NativeMethods.GetSystemMetrics(NativeMethods.SM_CXVIRTUALSCREEN));
            int height = Math.Max(
                1,
                NativeMethods.GetSystemMetrics(NativeMethods.SM_CYVIRTUALSCREEN));
            edgeDetector.MoveLocalPointer(
                left + width / 2,
                top + height / 2);
        });
    }

    /// <summary>
    /// Sent only to a connected active peer. Each listed key goes out with flag value 2 and the
    /// current outgoing generation.
    /// </summary>
    private void SendPhysicalReleaseSnapshot()
    {
        if (!TryGetActiveOutgoingPeer(out Guid peerId) || !transport.IsConnected(peerId))
            return;

        // Virtual keys of Shift, Ctrl and Alt with their left/right variants.
        int[] releaseKeys = [
            0x10,
            0xA0,
            0xA1,
            0x11,
            0xA2,
            0xA3,
            0x12,
            0xA4,
            0xA5
        ];

        foreach (int key in releaseKeys)
            transport.TrySendReliable(
                peerId,
                InputMessage.Key(
                    transport.NextSequence(),
                    key,
                    0,
                    2,
                    outgoingGeneration));
    }

    /// <summary>
    /// There are three ways to forward movement. An anchored shortcut session sends normalized
    /// deltas. Normalized mode without a shortcut sends an absolute position and may hand control
    /// back at the remote edge. Any other case sends raw deltas, but the local absolute estimate is
    /// still advanced.
    /// </summary>
    private void OnMouseMoved(CapturedMouseMove move)
    {
        if (TryGetActiveOutgoingPeer(out Guid peerId))
        {
            // Counts distance only while button 1 is held, which later decides whether a reverse
            // file drag may start.
            if (hook.IsLeftButtonHeld)
                remoteLeftDragDistance = Math.Min(
                    100_000,
                    remoteLeftDragDistance + Math.Abs(move.DeltaX) + Math.Abs(move.DeltaY));
            if (settings.MouseMovementMode == MouseMovementMode.NormalizedPosition &&
                anchoredShortcutPointerSession)
            {
                // When local movement is suppressed, the delta is the desired
                // per-sample remote displacement. Do not convert it to an
                // absolute position.
                (int deltaX, int deltaY) =
                    edgeDetector.NormalizePointerDelta(
                        move.DeltaX,
                        move.DeltaY);
                transport.SendMouseMoveLatest(
                    peerId,
                    PointerDeltaContract.Create(
                        transport.NextSequence(),
                        deltaX,
                        deltaY,
                        outgoingGeneration));
            }
            else if (settings.MouseMovementMode == MouseMovementMode.NormalizedPosition &&
                !shortcutPointerSession)
            {
                (absolutePointerX, absolutePointerY) = edgeDetector.AdvanceNormalizedPointer(
                    absolutePointerX,
                    absolutePointerY,
                    move.DeltaX,
                    move.DeltaY);

                // The edge check runs after the position has been advanced and before the send, so
                // the move that leaves the remote screen is never forwarded.
                if (TryReturnToLocalAtRemoteEdge(move))
                    return;

                transport.SendMouseMoveLatest(
                    peerId,
                    InputMessage.MouseMoveAbsolute(
                        transport.NextSequence(),
                        absolutePointerX,
                        absolutePointerY,
                        outgoingGeneration));
            }
            else
            {
                (absolutePointerX, absolutePointerY) = edgeDetector.AdvanceNormalizedPointer(
                    absolutePointerX,
                    absolutePointerY,
                    move.DeltaX,
                    move.DeltaY);
                transport.SendMouseMoveLatest(
                    peerId,
                    InputMessage.MouseMove(
                        transport.NextSequence(),
                        move.DeltaX,
                        move.DeltaY,
                        outgoingGeneration));
            }
            return;
        }

        // In normalized mode every broadcast peer gets the real local pointer position, because
        // local movement is not suppressed while broadcasting. Disconnected peers are removed
        // during the loop, which iterates over a copy.
        if (BroadcastActive)
        {
            foreach (Guid broadcastPeerId in broadcastPeerIds.ToArray())
            {
                if (!transport.IsConnected(broadcastPeerId))
                {
                    RemoveBroadcastPeer(broadcastPeerId);
                    continue;
                }

                InputMessage message;
                if (settings.MouseMovementMode == MouseMovementMode.NormalizedPosition)
                {
                    (int pointerX, int pointerY) = edgeDetector.GetNormalizedPointer();
                    message = InputMessage.MouseMoveAbsolute(
                        transport.NextSequence(),
                        pointerX,
                        pointerY,
                        broadcastGeneration);
                }
                else
                {
                    message = InputMessage.MouseMove(
                        transport.NextSequence(),
                        move.DeltaX,
                        move.DeltaY,
                        broadcastGeneration);
                }
                transport.SendMouseMoveLatest(broadcastPeerId, message);
            }
        }
    }

    /// <summary>
    /// Raw movement is forwarded as outgoing input whenever the state machine reports remote.
    /// Otherwise it is used only to judge whether the hook has gone silent.
    /// </summary>
    private void OnRawMouseMoved(CapturedMouseMove move)
    {
        if (move.DeltaX != 0 || move.DeltaY != 0)
            TakeOverFromPhysicalInput();
        if (state.IsRemote)
        {
            OnMouseMoved(move);
            return;
        }

        if (running && state.State == ControlState.Local && !remotelyControlled)
        {
            lastRawMouseActivityAt = Environment.TickCount64;
            // Example: the last hook callback was at 10_000. Raw movement at 11_600 (1600 ms
            // later) increments the count, up to 100. Raw movement at 11_000 (600 ms later) resets
            // it to 0.
            rawMouseActivityCount = Environment.TickCount64 - hook.LastPhysicalMouseCallbackAt >=
                HookSilentMilliseconds
                    ? Math.Min(100, rawMouseActivityCount + 1)
                    : 0;
        }
    }

    /// <summary>
    /// CanRestartHook is passed to the restart so the conditions are checked again when the restart
    /// actually runs, not only when it is scheduled. The backoff is set before any early return, so
    /// a skipped restart is also throttled.
    /// </summary>
    private void ScheduleHookRestart(long now, string reason)
    {
        bool CanRestartHook() =>
            running &&
            state.State == ControlState.Local &&
            !remotelyControlled &&
            !BroadcastActive &&
            !recoveringLocalPointer &&
            !hook.HasHeldInput;

        // Coalesce duplicate detections and back off between restarts.
        hookRestartNotBefore = now + HookRestartBackoffMilliseconds;
        rawMouseActivityCount = 0;
        // Restarting while keys or buttons are held could lose their releases, so the restart is
        // skipped unless the held input reconciles as released.
        if (hook.HasHeldInput && !hook.ReconcileReleasedHeldInput())
        {
            TraversalDiagnostics.Record("hook-restart-skip", "reason=held-input");
            return;
        }
        hookRestartInProgress = true;
        TraversalDiagnostics.Record("hook-restart", $"reason={reason}");
        Task restart;
        try
        {
            // HookRestartOverride can replace the restart task. Without it the restart runs on the
            // thread pool, and a synchronous failure here clears hookRestartInProgress at once.
            restart = HookRestartOverride?.Invoke(CanRestartHook) ?? Task.Run(() =>
                hook.RestartIf(CanRestartHook));
        }
        catch (Exception exception)
        {
            hookRestartInProgress = false;
            TraversalDiagnostics.Record("hook-restart-fail", $"error={exception.GetType().Name}");
            return;
        }
        // The continuation returns to the dispatcher to clear hookRestartInProgress. It does
        // nothing once dispatcher shutdown has started.
        restart.ContinueWith(task =>
        {
            if (uiDispatcher.HasShutdownStarted || uiDispatcher.HasShutdownFinished)
                return;
            try
            {
                uiDispatcher.BeginInvoke(() =>
                {
                    hookRestartInProgress = false;
                    if (task.IsFaulted)
                    {
                        TraversalDiagnostics.Record(
                            "hook-restart-fail",
                            $"error={task.Exception?.GetBaseException().GetType().Name}");
                        return;
                    }
                    if (CanRestartHook() && hook.IsRunning)
                        TraversalDiagnostics.Record("hook-restart-ok", $"reason={reason}");
                }, DispatcherPriority.Input);
            }
            catch (InvalidOperationException)
            {
                // Shutdown can finish between the check above and dispatch.
            }
        }, TaskScheduler.Default);
    }

    /// <summary>
    /// Order of choices at the remote edge: keep control while a probe is pending, start a reverse
    /// file drag, return to a previously controlled peer, and otherwise come back here at the
    /// portal.
    /// </summary>
    private bool TryReturnToLocalAtRemoteEdge(CapturedMouseMove move)
    {
        // With edge switching disabled, the remote cursor stays clamped at
        // the remote edge. Corner positions never return control.
        if (edgeSwitchMode == EdgeSwitchMode.Disabled) return false;

        if (activeOutgoingPortal is not { } portal ||
            !IsMovingOutsideTarget(portal.TargetEdge, move))
            return false;

        // The position along the crossed edge is the perpendicular axis. For a Left or Right
        // target edge the Y value is used, for Top or Bottom the X value.
        int edgePosition = portal.TargetEdge is EdgeSide.Left or EdgeSide.Right
            ? absolutePointerY
            : absolutePointerX;
        if (ScreenCornerSwitchPolicy.IsBlocked(
                settings.BlockScreenCorners,
                edgePosition))
            return false;
        int localPosition = PortalCoordinateMapper.ToLocal(edgePosition, portal);
        if (reverseFileDragProbePending)
        {
            // Keep the pointer on the remote machine while the dragged-file
            // capability is still in flight.
            return true;
        }
        if (TryBeginReverseFileDragProbe(portal, localPosition))
            return true;
        if (TryRestorePreviousTarget())
            return true;
        RecoverToLocalAtPortal(portal, localPosition, true);
        return true;
    }

    /// <summary>
    /// Leaving requires both being at the normalized boundary and a delta pointing outward.
    /// Example: for a Right edge, X equal to 65535 with DeltaX 3 leaves, while X 65534 or DeltaX 0
    /// does not.
    /// </summary>
    private bool IsMovingOutsideTarget(EdgeSide edge, CapturedMouseMove move) => edge switch
    {
        EdgeSide.Left => absolutePointerX == 0 && move.DeltaX < 0,
        EdgeSide.Right => absolutePointerX == 65535 && move.DeltaX > 0,
        EdgeSide.Top => absolutePointerY == 0 && move.DeltaY < 0,
        EdgeSide.Bottom => absolutePointerY == 65535 && move.DeltaY > 0,
        _ => false
    };

    /// <summary>
    /// Called for incoming motion while this machine is controlled. A move to an edge other than
    /// the entry edge may ask the route to pass control on to another peer.
    /// </summary>
    private void TryRequestContinuousTransfer(InputMessage message)
    {
        if (edgeSwitchMode == EdgeSwitchMode.Disabled) return;
        // On the secure desktop only the relative stream is trusted for a
        // peer switch.
        bool secureDesktop = injector.IsSecureDesktop;
        if (secureDesktop && message.Kind != MessageKind.RemoteRelativeMove)
        {
            TracePeerSwitchBlocked(
                "req-skip",
                $"reason=secure-desktop-relative kind={message.Kind} g={incomingGeneration}");
            ClearPeerSwitchRequestGuard();
            return;
        }
        // The entry edge itself never triggers a transfer, since control returns through it by a
        // switch-back instead.
        if (!edgeDetector.TryResolveIncomingEdge(
                message,
                secureDesktop,
                normalizedEdgeThickness,
                settings.EdgeThickness,
                out string? displayId,
                out bool primaryDisplay,
                out EdgeSide edge,
                out int position) ||
            edge == incomingTargetEdge)
        {
            // No edge, or the edge control entered through: drop any stale
            // request so the next valid switch is not blocked.
            ClearPeerSwitchRequestGuard();
            return;
        }
        if (ScreenCornerSwitchPolicy.IsBlocked(
                EffectiveIncomingCornerProtection,
                position))
        {
            TracePeerSwitchBlocked(
                "req-skip",
                $"reason=corner-blocked edge={edge} pos={position} g={incomingGeneration}");
            ClearPeerSwitchRequestGuard();
            return;
        }
        // A request for this edge is already out in this generation, so a repeat is suppressed
        // until the guard is cleared.
        if (peerSwitchRequestedEdge == edge &&
            peerSwitchRequestedGeneration == incomingGeneration)
            return;
        TryRouteContinuousTransfer(displayId, primaryDisplay, edge, position);
    }

    /// <summary>
    /// Logs at most once per incoming generation, whatever the event or details.
    /// </summary>
    private void TracePeerSwitchBlocked(string @event, string details)
    {
        if (peerSwitchBlockedTraceGeneration == incomingGeneration)
            return;
        peerSwitchBlockedTraceGeneration = incomingGeneration;
        TraversalDiagnostics.Record(@event, details);
    }

    /// <summary>
    /// Logs at most once per edge in each generation. A different edge logs again.
    /// </summary>
    private void TracePeerSwitchRejected(
        string @event,
        EdgeSide edge,
        string details)
    {
        if (peerSwitchRejectedTraceEdge == edge &&
            peerSwitchRejectedTraceGeneration == incomingGeneration)
            return;
        peerSwitchRejectedTraceEdge = edge;
        peerSwitchRejectedTraceGeneration = incomingGeneration;
        TraversalDiagnostics.Record(@event, details);
    }

    /// <summary>
    /// Unknown peers are shown only by the short form of their id.
    /// </summary>
    private string PeerLabel(Guid peerId) =>
        peers.TryGetValue(peerId, out PeerSettings? peer)
            ? $"{TraversalDiagnostics.Label(peer.DisplayName)}#{TraversalDiagnostics.Short(peer.Id)}"
            : TraversalDiagnostics.Short(peerId);

    private void ClearPeerSwitchRequestGuard()
    {
        peerSwitchRequestedEdge = null;
        peerSwitchRequestedGeneration = 0;
    }

    /// <summary>
    /// Uses the enabled portal matching both peer and edge. If none exists, it builds an unsaved
    /// portal covering the whole edge, with the local side opposite the target edge.
    /// </summary>
    private PortalSettings ResolveTransferPortal(
        Guid targetPeerId,
        EdgeSide targetEdge) =>
        settings.Portals.FirstOrDefault(candidate =>
            candidate.Enabled &&
            candidate.TargetPeerId == targetPeerId &&
            candidate.TargetEdge == targetEdge)
        ?? new PortalSettings
        {
            TargetPeerId = targetPeerId,
            LocalEdge = targetEdge.Opposite(),
            TargetEdge = targetEdge,
            StartRatio = 0,
            EndRatio = 1,
            Enabled = true
        };

    /// <summary>
    /// Pops entries until one can be restored. Entries for the current peer, unreachable peers or
    /// peers without ControlRemote are discarded. The new receiver is started before the old one is
    /// stopped, so input always has a destination.
    /// </summary>
    private bool TryRestorePreviousTarget()
    {
        while (outgoingReturnStack.Count > 0)
        {
            OutgoingReturnEntry entry = outgoingReturnStack[^1];
            outgoingReturnStack.RemoveAt(outgoingReturnStack.Count - 1);
            if (entry.PeerId == activeOutgoingPeerId ||
                !transport.CanSendInputToPeer(entry.PeerId) ||
                !peers.TryGetValue(entry.PeerId, out PeerSettings? peer) ||
                !peer.Enabled ||
                !peer.Permissions.HasFlag(PeerPermissions.ControlRemote))
            {
                TraversalDiagnostics.Record(
                    "switchback-restore-skip",
                    $"peer={PeerLabel(entry.PeerId)} reason=unavailable");
                continue;
            }

            // The generation is computed here but committed only after both sends succeed.
            int nextGeneration = NextGeneration(outgoingGeneration);
            if (!transport.TrySendReliable(
                    entry.PeerId,
                    CreateRemoteStart(
                        transport.NextSequence(),
                        (int)entry.Portal.TargetEdge,
                        entry.EntryPosition,
                        nextGeneration,
                        EdgeDetector.DisplayIndex(entry.Portal.TargetDisplayId),
                        shortcut: false)))
            {
                TraversalDiagnostics.Record(
                    "switchback-restore-skip",
                    $"peer={PeerLabel(entry.PeerId)} reason=remote-start-send");
                continue;
            }

            Guid? previousPeer = activeOutgoingPeerId;
            // If the current peer cannot be stopped, the new peer is stopped again and the entry
            // is pushed back, so the stack and the active peer stay as they were.
            if (previousPeer is { } currentPeerId &&
                transport.IsConnected(currentPeerId) &&
                !transport.TrySendReliable(
                    currentPeerId,
                    InputMessage.RemoteStop(
                        transport.NextSequence(),
                        outgoingGeneration)))
            {
                // Stop the newly started receiver again when the old receiver
                // cannot be stopped.
                transport.TrySendReliable(
                    entry.PeerId,
                    InputMessage.RemoteStop(transport.NextSequence(), nextGeneration));
                outgoingReturnStack.Add(entry);
                TraversalDiagnostics.Record(
                    "switchback-restore-fail",
                    $"from={PeerLabel(currentPeerId)} to={PeerLabel(entry.PeerId)} stage=remote-stop rolled-back=1 g={outgoingGeneration}");
                return false;
            }

            // The clipboard is carried from the peer being left, with its old generation, to the
            // restored peer with the new generation.
            Guid? previousClipboardTarget = activeOutgoingPeerId;
            int previousClipboardGeneration = outgoingGeneration;
            outgoingGeneration = nextGeneration;
            activeOutgoingPeerId = entry.PeerId;
            activeOutgoingPortal = entry.Portal;
            activeOutgoingTargetPosition = entry.EntryPosition;
            remoteLeftDragDistance = 0;
            (absolutePointerX, absolutePointerY) =
                edgeDetector.GetNormalizedEntry(
                    entry.Portal.TargetEdge,
                    entry.EntryPosition);
            CommitClipboardTraversal(
                previousClipboardTarget,
                previousClipboardGeneration,
                entry.PeerId,
                nextGeneration);
            TraversalDiagnostics.Record(
                "switchback-restore",
                $"to={PeerLabel(entry.PeerId)} edge={entry.Portal.TargetEdge} pos={entry.EntryPosition} stack={outgoingReturnStack.Count} g={nextGeneration}");
            return true;
        }
        return false;
    }

    /// <summary>
    /// One stacked return point: the peer, the portal it was entered through and the normalized
    /// entry position.
    /// </summary>
    private readonly record struct OutgoingReturnEntry(Guid PeerId, PortalSettings Portal, int EntryPosition);

    /// <summary>
    /// Button 1 drives the file-drag logic. A physical press reclaims local control, reports the
    /// source window as a drag candidate, and resets the remote drag distance. A release settles
    /// any drag in progress before the button is forwarded.
    /// </summary>
    private void OnMouseButtonCaptured(CapturedMouseButton button)
    {
        if (button.IsPhysical && button.IsDown)
            TakeOverFromPhysicalInput();
        if (button.IsPhysical && button.Button == 1 && button.IsDown &&
            state.State == ControlState.Local && !BroadcastActive)
        {
            FileDragSourceCandidateStarted?.Invoke(hook.LeftButtonSourceWindow);
        }
        if (button.Button == 1 && button.IsDown)
            remoteLeftDragDistance = 0;
        // Any button 1 release ends the edge attempt and clears the retry throttle.
        if (button.Button == 1 && !button.IsDown)
        {
            fileDragEdgeLatched = false;
            pendingFileDragRoute = null;
            fileDragEdgeAttemptStartedAt = 0;
            fileDragEdgeRetryNotBefore = 0;
            // Dropping an outgoing file drag. The position and generation are captured now, and
            // the awaiting fields are reserved before the worker sends, so a reply that arrives
            // early finds them.
            if (outgoingFileDrag &&
                TryGetActiveOutgoingPeer(out Guid dropPeerId))
            {
                int dragGeneration = outgoingGeneration;
                outgoingFileDrag = false;
                int dropX = absolutePointerX;
                int dropY = absolutePointerY;
                // The receiver commits only after its local drag operation
                // returns; the source stays owned through that handshake.
                awaitingFileDragPeerId = dropPeerId;
                awaitingFileDragGeneration = dragGeneration;
                awaitingFileDragStartedAt = Environment.TickCount64;
                inputWorker.Post(() =>
                {
                    try
                    {
                        // The local drag source is cancelled here only if TryStartFileDrag's
                        // worker step has not already done so.
                        if (!outgoingSourceDragCancelled)
                        {
                            // Completing this on the worker keeps drop/cancel
                            // work off the hook callback.
                            injector.CancelDragOperationAndReleaseLeftButton();
                            Application.Current.Dispatcher.BeginInvoke(
                                hook.ForgetLeftButtonGesture);
                        }
                        outgoingSourceDragCancelled = false;

                        if (transport.TrySendReliable(
                                dropPeerId,
                                InputMessage.FileDragDrop(
                                    transport.NextSequence(),
                                    dropX,
                                    dropY,
                                    dragGeneration)))
                        {
                            return;
                        }
                    }
                    catch (Exception exception)
                    {
                        InputFaulted?.Invoke(exception.Message);
                    }

                    // Reached when the drop could not be sent. The handshake is rolled back only
                    // if it still belongs to this drop, so a newer drag is not disturbed.
                    if (awaitingFileDragPeerId == dropPeerId &&
                        awaitingFileDragGeneration == dragGeneration)
                    {
                        awaitingFileDragPeerId = null;
                        awaitingFileDragStartedAt = 0;
                        if (transport.IsConnected(dropPeerId))
                        {
                            transport.TrySendReliable(
                                dropPeerId,
                                InputMessage.FileDragCancel(
                                    transport.NextSequence(),
                                    dragGeneration));
                        }
                        FileDragReady?.Invoke(dropPeerId, dragGeneration, false);
                    }
                });
                return;
            }
            // Releasing during a reverse probe abandons it and returns control at the recorded
            // portal position.
            if (reverseFileDragProbePending)
            {
                CancelReverseFileDragProbe(recoverToLocal: true);
                return;
            }
            // Releasing during a reverse incoming drag drops here. The local pointer is normalized
            // over the virtual screen and passed to FileDragDropRequested.
            if (reverseIncomingFileDrag)
            {
                if (reverseFileDragPeerId is { } reversePeerId)
                {
                    int reverseDragGeneration = reverseFileDragGeneration;
                    reverseIncomingFileDrag = false;
                    IncomingFileDragStateChanged?.Invoke(false, 0);
                    (int localDropX, int localDropY) =
                        GetNormalizedLocalPointer();
                    FileDragDropRequested?.Invoke(
                        reversePeerId,
                        reverseDragGeneration,
                        localDropX,
                        localDropY);
                    ClearReverseFileDragState();
                    return;
                }
            }
        }

        // The button event itself, release included, is still forwarded after the drag handling. A
        // failed send ends the session without a release message.
        if (TryGetActiveOutgoingPeer(out Guid peerId))
        {
            if (!transport.TrySendReliable(
                    peerId,
                    InputMessage.MouseButton(
                        transport.NextSequence(),
                        button.Button,
                        button.IsDown,
                        button.MouseData,
                        outgoingGeneration)))
            {
                RecoverToLocal(sendRelease: false);
                return;
            }
            return;
        }

        if (BroadcastActive)
            SendReliableToBroadcast(
                (sequence, generation) => InputMessage.MouseButton(
                    sequence,
                    button.Button,
                    button.IsDown,
                    button.MouseData,
                    generation));
    }

    /// <summary>
    /// Wheel input follows the same rules as buttons: reclaim on physical input, the active peer
    /// first, then broadcast.
    /// </summary>
    private void OnMouseWheelCaptured(CapturedMouseWheel wheel)
    {
        if (wheel.IsPhysical)
            TakeOverFromPhysicalInput();
        if (TryGetActiveOutgoingPeer(out Guid peerId))
        {
            if (!transport.TrySendReliable(
                    peerId,
                    InputMessage.MouseWheel(
                        transport.NextSequence(),
                        wheel.Delta,
                        wheel.Horizontal,
                        outgoingGeneration)))
            {
                RecoverToLocal(sendRelease: false);
                return;
            }
            return;
        }

        if (BroadcastActive)
            SendReliableToBroadcast(
                (sequence, generation) => InputMessage.MouseWheel(
                    sequence,
                    wheel.Delta,
                    wheel.Horizontal,
                    generation));
    }

    /// <summary>
    /// Runs on the transport's thread. Capability updates go to the dispatcher before any other
    /// check. A SwitchBack is accepted even while stopped. Everything else must pass the permission
    /// check and the current license session before it is routed.
    /// </summary>
    private void OnMessageReceived(Guid peerId, InputMessage message)
    {
        if (message.Kind == MessageKind.PeerCapabilities &&
            message.TryGetPeerCapabilities(out PeerPermissions granted))
        {
            uiDispatcher.BeginInvoke(() =>
                ApplyRemoteCapabilities(peerId, granted), DispatcherPriority.Input);
            return;
        }

        if (!running && message.Kind != MessageKind.SwitchBack) return;
        if (!AllowsIncomingMessage(peerId, message)) return;
        Guid licenseSession = transport.GetPaidSessionToken(peerId);
        if (!transport.CanReceiveLicensedMessage(peerId, message, licenseSession))
            return;

        long now = Environment.TickCount64;
        // An incoming button press (Data2 non-zero) opens a 3 s trace window. Inside it, every
        // 15th relative move or probe received is logged with its sequence.
        if (message.Kind == MessageKind.MouseButton && message.Data2 != 0)
        {
            inputFlowTraceStartedAt = now;
            inputFlowTraceUntil = now + 3000;
            Interlocked.Exchange(ref inputFlowReceived, 0);
            Interlocked.Exchange(ref inputFlowProcessed, 0);
            TraversalDiagnostics.Record(
                "input-flow-start",
                $"peer={PeerLabel(peerId)} g={message.Data4}");
        }
        else if ((message.Kind == MessageKind.RemoteProbe ||
                  message.Kind == MessageKind.RemoteRelativeMove) &&
                 now <= inputFlowTraceUntil)
        {
            int received = Interlocked.Increment(ref inputFlowReceived);
            if (received % 15 == 0)
            {
                TraversalDiagnostics.Record(
                    "input-flow-recv",
                    $"n={received} elapsed={now - inputFlowTraceStartedAt} seq={message.Sequence} g={message.Data4}");
            }
        }

        // Topology updates are raised directly on the transport thread and are never queued to the
        // worker.
        if (message.TryGetTopologyUpdate(
                out EdgeSide edge,
                out long revision))
        {
            TopologyUpdateReceived?.Invoke(peerId, edge, revision);
            return;
        }

        // These messages are handled on the UI thread instead of the input queue.
        if (message.Kind == MessageKind.ClipboardAnnouncement ||
            message.Kind == MessageKind.LockWorkstation ||
            message.Kind == MessageKind.ClipboardBytes ||
            message.Kind == MessageKind.ClipboardRelease)
        {
            // The license session captured above travels with the message, so
            // ProcessLicensedMessage rejects it if the session changed meanwhile.
            Application.Current.Dispatcher.BeginInvoke(() =>
                ProcessLicensedMessage(peerId, message, licenseSession));
            return;
        }

        // Input goes to the bounded worker, which keeps the messages from each peer in order.
        inputWorker.Enqueue(
            peerId,
            message,
            licenseSession);
    }

    /// <summary>
    /// Monitor locks are re-entrant, so taking the lock again here while ProcessLicensedMessage
    /// holds it is allowed. The finally step applies a physical takeover that arrived while the
    /// message was being handled.
    /// </summary>
    private void ProcessMessage(Guid peerId, InputMessage message)
    {
        // Serialize state classification, peer-ownership checks, and SendInput
        // for every worker. Hook-side teardown also acquires this boundary.
        lock (controlOwnershipSync)
        {
            try
            {
                ProcessMessageCore(peerId, message);
            }
            finally
            {
                ApplyPendingPhysicalTakeover();
            }
        }
    }

    /// <summary>
    /// Logs only messages that took at least 20 ms in total, and at most one report every 250 ms.
    /// </summary>
    private void TraceSlowInput(
        bool enabled,
        MessageKind kind,
        long startedAt,
        long mappedAt,
        long injectedAt,
        long exitCheckedAt,
        long completedAt)
    {
        if (!enabled ||
            completedAt - startedAt < 20 ||
            completedAt - lastSlowInputTraceAt < 250)
            return;
        lastSlowInputTraceAt = completedAt;
        TraversalDiagnostics.Record(
            "input-slow",
            $"kind={kind} total={completedAt - startedAt} map={mappedAt - startedAt} " +
            $"inject={injectedAt - mappedAt} exit={exitCheckedAt - injectedAt} " +
            $"transfer={completedAt - exitCheckedAt} g={incomingGeneration}");
    }

    /// <summary>
    /// On the secure desktop the exit is read from the absolute coordinates of the message.
    /// Example: entry edge Left with Data1 -5 and Data2 70000 gives (true, Left, 65535). Any case
    /// that is not at the edge returns default, whose Exit is false.
    /// </summary>
    private (bool Exit, EdgeSide Edge, int Position) DetectSecureDesktopExit(InputMessage message)
    {
        bool atEdge = incomingTargetEdge switch
        {
            EdgeSide.Left => message.Data1 <= 0,
            EdgeSide.Right => message.Data1 >= 65535,
            EdgeSide.Top => message.Data2 <= 0,
            EdgeSide.Bottom => message.Data2 >= 65535,
            _ => false
        };
        int position = incomingTargetEdge is EdgeSide.Left or EdgeSide.Right
            ? message.Data2
            : message.Data1;
        if (!atEdge)
            return default;
        return (true, incomingTargetEdge, Math.Clamp(position, 0, 65535));
    }

    /// <summary>
    /// The incoming identity is read on the transport thread before the dispatcher hop. The worker
    /// releases incoming control only if that same identity is still current, so a new session from
    /// the reconnected peer survives.
    /// </summary>
    private void OnPeerDisconnected(Guid peerId)
    {
        IncomingControlIdentity? disconnectedIncoming =
            Volatile.Read(ref incomingControlIdentity);
        hook.SwitchShortcutAvailable = false;
        Application.Current.Dispatcher.BeginInvoke(() =>
        {
            if (activeOutgoingPeerId == peerId)
            {
                PortalSettings? portal = activeOutgoingPortal;
                // A reconnect position is kept only for a plain normalized-position session with
                // no drag, probe, held input or shortcut pointer.
                ReconnectPointerPosition? reconnect =
                    state.IsRemote &&
                    portal is not null &&
                    !outgoingFileDrag &&
                    !reverseFileDragProbePending &&
                    !hook.HasHeldInput &&
                    settings.MouseMovementMode == MouseMovementMode.NormalizedPosition &&
                    !shortcutPointerSession
                        ? new ReconnectPointerPosition(
                            peerId,
                            portal.LocalDisplayId,
                            portal.LocalEdge,
                            portal.TargetDisplayId,
                            absolutePointerX,
                            absolutePointerY,
                            Environment.TickCount64)
                        : null;
                TraversalDiagnostics.Record(
                    "out-disconnect",
                    $"peer={PeerLabel(peerId)} g={outgoingGeneration}");
                RecoverToLocal(sendRelease: false);
                // Assigned after RecoverToLocal, because RecoverToLocal clears this field.
                reconnectPointerPosition = reconnect;
            }
            else
            {
                // A disconnected peer that is not the active one is only removed from the return
                // stack.
                outgoingReturnStack.RemoveAll(entry => entry.PeerId == peerId);
            }
            if (pendingPeerSwitchPeerId == peerId)
            {
                pendingPeerSwitchTarget = null;
                pendingPeerSwitchPeerId = null;
            }
            if (awaitingFileDragPeerId == peerId)
            {
                awaitingFileDragPeerId = null;
                awaitingFileDragStartedAt = 0;
                FileDragReady?.Invoke(peerId, awaitingFileDragGeneration, false);
            }
            if (pendingFileDragRoute is { } route && route.PeerId == peerId)
                ReleaseFileDragEdgeAttempt(retry: true);
            if (reverseFileDragPeerId == peerId)
            {
                bool hadIncomingDrag = reverseIncomingFileDrag;
                ClearReverseFileDragState();
                if (hadIncomingDrag)
                    IncomingFileDragStateChanged?.Invoke(false, 0);
            }
            inputWorker.Post(() =>
            {
                if (incomingPeerId == peerId &&
                    ReferenceEquals(
                        disconnectedIncoming,
                        Volatile.Read(ref incomingControlIdentity)))
                    ReleaseIncomingControl();
            });
            if (broadcastPeerIds.Contains(peerId))
                RemoveBroadcastPeer(peerId);
        });
    }

    /// <summary>
    /// Both entry points take the ownership lock for at most 50 ms and report failure instead of
    /// blocking the UI or hook thread.
    /// </summary>
    private bool BeginRemoteControl(InputRoute route) =>
        BeginRemoteControlWithPreferences(route, shortcut: false);

    private bool BeginRemoteControlWithPreferences(InputRoute route, bool shortcut)
    {
        if (!Monitor.TryEnter(controlOwnershipSync, TimeSpan.FromMilliseconds(50)))
            return false;
        try
        {
            return BeginRemoteControlCoreWithPreferences(route, shortcut);
        }
        finally
        {
            Monitor.Exit(controlOwnershipSync);
        }
    }

    private bool BeginRemoteControlCore(InputRoute route) =>
        BeginRemoteControlCoreWithPreferences(route, shortcut: false);

    /// <summary>
    /// State moves to remote-pending before the start is sent and is confirmed only after the peer
    /// fields are set. A failed send runs the recovery transition straight back to local. The
    /// outgoing generation advances even when the send fails.
    /// </summary>
    private bool BeginRemoteControlCoreWithPreferences(InputRoute route, bool shortcut)
    {
        if (!running ||
            state.State != ControlState.Local ||
            recoveringLocalPointer ||
            hookRestartInProgress ||
            !transport.CanSendInputToPeer(route.PeerId))
            return false;
        // A machine that is itself being controlled never starts controlling another peer.
        if (remotelyControlled)
        {
            TraversalDiagnostics.Record(
                "out-start-skip",
                $"peer={PeerLabel(route.PeerId)} reason=remotely-controlled g={outgoingGeneration}");
            return false;
        }

        shortcutPointerSession = shortcut;
        anchoredShortcutPointerSession =
            shortcut && transport.SupportsAnchoredPointer(route.PeerId);
        state.BeginRemote();
        outgoingGeneration = NextGeneration(outgoingGeneration);
        if (!transport.TrySendReliable(
                route.PeerId,
                CreateRemoteStart(
                    transport.NextSequence(),
                    (int)route.Portal.TargetEdge,
                    route.TargetNormalizedPosition,
                    outgoingGeneration,
                    EdgeDetector.DisplayIndex(route.Portal.TargetDisplayId),
                    anchoredShortcutPointerSession)))
        {
            TraversalDiagnostics.Record(
                "out-start-fail",
                $"peer={PeerLabel(route.PeerId)} targetEdge={route.Portal.TargetEdge} g={outgoingGeneration}");
            state.BeginRecovery();
            state.CompleteRecovery();
            shortcutPointerSession = false;
            anchoredShortcutPointerSession = false;
            return false;
        }

        activeOutgoingPeerId = route.PeerId;
        activeOutgoingPortal = route.Portal;
        activeOutgoingTargetPosition = route.TargetNormalizedPosition;
        // A fresh session discards the return stack and any pending peer switch from the previous
        // session.
        outgoingReturnStack.Clear();
        pendingPeerSwitchTarget = null;
        pendingPeerSwitchPeerId = null;
        ReconnectPointerPosition? reconnect = reconnectPointerPosition;
        // The saved pointer is reused only when it matches this route at this time. Otherwise the
        // pointer enters at the portal position. Either way the saved value is used once.
        bool resumedPointer = reconnect is not null &&
            reconnect.Matches(route, Environment.TickCount64);
        if (!resumedPointer)
        {
            (absolutePointerX, absolutePointerY) = edgeDetector.GetNormalizedEntry(
                route.Portal.TargetEdge,
                route.TargetNormalizedPosition);
        }
        else
        {
            absolutePointerX = reconnect!.X;
            absolutePointerY = reconnect.Y;
        }
        reconnectPointerPosition = null;
        if (settings.HideLocalCursorWhileControllingRemote)
            cursorVisibility.Hide();
        // Local physical input is suppressed only after the peer accepted the start, so a failed
        // start never leaves the local desktop frozen.
        hook.SuppressPhysicalInput = true;
        state.ConfirmRemote();
        CommitClipboardTraversal(null, 0, route.PeerId, outgoingGeneration);
        TraversalDiagnostics.Record(
            "out-start",
            $"peer={PeerLabel(route.PeerId)} localEdge={route.Portal.LocalEdge} targetEdge={route.Portal.TargetEdge} pos={route.TargetNormalizedPosition} resumedPointer={(resumedPointer ? 1 : 0)} g={outgoingGeneration}");
        RecordKeyboardCaptureState(Environment.TickCount64, force: true);
        return true;
    }

    /// <summary>
    /// Sends to a copy of the set, so peers can be removed when they are disconnected or a send
    /// fails.
    /// </summary>
    private void SendReliableToBroadcast(Func<long, int, InputMessage> createMessage)
    {
        foreach (Guid peerId in broadcastPeerIds.ToArray())
        {
            if (!transport.IsConnected(peerId) ||
                !transport.TrySendReliable(
                    peerId,
                    createMessage(transport.NextSequence(), broadcastGeneration)))
                RemoveBroadcastPeer(peerId);
        }
    }

    /// <summary>
    /// Does nothing for a peer that is not in the set. The broadcast ends only when the last peer
    /// leaves.
    /// </summary>
    private void RemoveBroadcastPeer(Guid peerId)
    {
        if (!broadcastPeerIds.Remove(peerId) || BroadcastActive)
            return;
        hook.CaptureUnsuppressedMouseMovement = false;
        BroadcastStateChanged?.Invoke(false);
    }

    /// <summary>
    /// Both helpers return control with the clipboard carried back and the pointer placed at the
    /// matching local edge position.
    /// </summary>
    private void RecoverToLocalAtEdge(EdgeSide edge, int normalizedPosition, bool sendRelease) =>
        RecoverToLocal(
            sendRelease,
            restorePointer: () => edgeDetector.RestorePointerFromRemote(edge, normalizedPosition),
            carryClipboard: true);

    private void RecoverToLocalAtPortal(PortalSettings portal, int normalizedPosition, bool sendRelease) =>
        RecoverToLocal(
            sendRelease,
            restorePointer: () => edgeDetector.RestorePointerFromRemote(
                portal.LocalDisplayId,
                portal.LocalEdge,
                normalizedPosition),
            carryClipboard: true);

    /// <summary>
    /// Safe to call repeatedly. A nested call during recovery returns at once, but still clears the
    /// reconnect position. The clipboard destination is cleared before teardown, and the inner
    /// finally blocks clear the outgoing fields and unsuppress input even if the pointer relocation
    /// throws.
    /// </summary>
    private void RecoverToLocal(
        bool sendRelease,
        bool showCursor = true,
        Action? restorePointer = null,
        bool carryClipboard = false)
    {
        reconnectPointerPosition = null;
        if (recoveringLocalPointer) return;
        recoveringLocalPointer = true;
        Guid? previousPeer = activeOutgoingPeerId;
        int previousGeneration = outgoingGeneration;
        Volatile.Write(ref clipboardDestination, null);
        lastLocalPointerActivityAt = 0;
        edgeDetector.Reset();
        try
        {
            RecoverToLocalCore(sendRelease);
            if (restorePointer is not null)
                hook.RelocateLocalPointer(restorePointer);
        }
        finally
        {
            try
            {
                activeOutgoingPeerId = null;
                activeOutgoingPortal = null;
                activeOutgoingTargetPosition = 32_768;
                hook.CompleteLocalPointerRecovery();
                hook.SuppressPhysicalInput = false;
                if (showCursor) cursorVisibility.Show();
                // Completes the recovery transition only if RecoverToLocalCore started it. A call
                // made while already local leaves the state alone.
                if (state.State == ControlState.Recovering)
                    state.CompleteRecovery();
            }
            finally
            {
                lastLocalPointerActivityAt = 0;
                recoveringLocalPointer = false;
            }
        }

        NativeMethods.GetCursorPos(out NativeMethods.POINT cursor);
        // With carryClipboard, the last peer and its generation hand the clipboard back to local.
        if (carryClipboard && previousPeer.HasValue)
            CommitClipboardTraversal(previousPeer, previousGeneration, null, 0);
        TraversalDiagnostics.Record(
            "local-recovery-commit",
            $"state={state.State} x={cursor.X} y={cursor.Y} suppressed={(hook.SuppressPhysicalInput ? 1 : 0)}");
    }

    /// <summary>
    /// Clears all outgoing drag and switch state whether or not a session is active. The release
    /// message and the state transition happen only in remote-pending or remote state.
    /// </summary>
    private void RecoverToLocalCore(bool sendRelease)
    {
        shortcutPointerSession = false;
        anchoredShortcutPointerSession = false;
        Guid? peer = activeOutgoingPeerId;
        if (peer is { } recoveringPeerId)
            TraversalDiagnostics.Record(
                "out-recover-local",
                $"peer={PeerLabel(recoveringPeerId)} release={(sendRelease ? 1 : 0)} g={outgoingGeneration}");
        outgoingReturnStack.Clear();
        pendingPeerSwitchTarget = null;
        pendingPeerSwitchPeerId = null;
        if (reverseFileDragProbePending)
            CancelReverseFileDragProbe(recoverToLocal: false);
        if (reverseIncomingFileDrag && reverseFileDragPeerId is { } reversePeerId)
        {
            reverseIncomingFileDrag = false;
            if (transport.IsConnected(reversePeerId))
                transport.TrySendReliable(
                    reversePeerId,
                    InputMessage.FileDragCancel(
                        transport.NextSequence(),
                        reverseFileDragGeneration));
            IncomingFileDragStateChanged?.Invoke(false, 0);
            ClearReverseFileDragState();
        }
        if (outgoingFileDrag)
        {
            int dragGeneration = outgoingGeneration;
            outgoingFileDrag = false;
            outgoingSourceDragCancelled = false;
            if (peer is { } dragPeerId)
            {
                if (transport.IsConnected(dragPeerId))
                    transport.TrySendReliable(
                        dragPeerId,
                        InputMessage.FileDragCancel(
                            transport.NextSequence(),
                            dragGeneration));
                FileDragReady?.Invoke(dragPeerId, dragGeneration, false);
            }
        }
        pendingFileDragRoute = null;
        fileDragEdgeLatched = false;
        fileDragEdgeAttemptStartedAt = 0;
        fileDragEdgeRetryNotBefore = 0;
        if (state.State is not (ControlState.RemotePending or ControlState.Remote))
            return;

        state.BeginRecovery();
        if (sendRelease &&
            peer is { } releasePeerId &&
            transport.IsConnected(releasePeerId))
            transport.TrySendReliable(
                releasePeerId,
                InputMessage.RemoteStop(transport.NextSequence(), outgoingGeneration));
    }

    /// <summary>
    /// The probe fields are read before they are cleared, because the cancel message and the
    /// optional return both need them.
    /// </summary>
    private void CancelReverseFileDragProbe(bool recoverToLocal)
    {
        PortalSettings? portal = reverseFileDragPortal;
        int localPosition = reverseFileDragLocalPosition;
        Guid? peerId = reverseFileDragPeerId;
        int generation = reverseFileDragGeneration;
        if (peerId is { } probePeerId && transport.IsConnected(probePeerId))
            transport.TrySendReliable(
                probePeerId,
                InputMessage.FileDragCancel(transport.NextSequence(), generation));
        ClearReverseFileDragState();
        if (recoverToLocal && portal is not null && state.IsRemote)
            RecoverToLocalAtPortal(portal, localPosition, true);
    }

    /// <summary>
    /// Also zeroes the incoming drag lease start and the drag distance, which affects a plain
    /// incoming drag lease as well.
    /// </summary>
    private void ClearReverseFileDragState()
    {
        reverseFileDragProbePending = false;
        reverseIncomingFileDrag = false;
        reverseFileDragPortal = null;
        reverseFileDragPeerId = null;
        reverseFileDragGeneration = 0;
        reverseFileDragProbeStartedAt = 0;
        incomingFileDragStartedAt = 0;
        remoteLeftDragDistance = 0;
    }

    private void ReleaseFileDragEdgeAttempt(bool retry)
    {
        pendingFileDragRoute = null;
        fileDragEdgeLatched = false;
        fileDragEdgeAttemptStartedAt = 0;
        fileDragEdgeRetryNotBefore = retry
            ? Environment.TickCount64 + FileDragEdgeRetryDelayMilliseconds
            : 0;
    }

    /// <summary>
    /// Maps the cursor onto 0..65535 across the virtual screen. With left 0 and width 1920, pixel 0
    /// maps to 0 and pixel 1919 to 65535. The centre, 32768, is returned if the cursor cannot be
    /// read.
    /// </summary>
    private static (int X, int Y) GetNormalizedLocalPointer()
    {
        if (!NativeMethods.GetCursorPos(out NativeMethods.POINT cursor))
            return (32_768, 32_768);
        int left = NativeMethods.GetSystemMetrics(NativeMethods.SM_XVIRTUALSCREEN);
        int top = NativeMethods.GetSystemMetrics(NativeMethods.SM_YVIRTUALSCREEN);
        int width = Math.Max(
            1,
            NativeMethods.GetSystemMetrics(NativeMethods.SM_CXVIRTUALSCREEN));
        int height = Math.Max(
            1,
            NativeMethods.GetSystemMetrics(NativeMethods.SM_CYVIRTUALSCREEN));
        int x = (int)Math.Round(Math.Clamp(
            (double)(cursor.X - left) / Math.Max(1, width - 1), 0, 1) * 65_535);
        int y = (int)Math.Round(Math.Clamp(
            (double)(cursor.Y - top) / Math.Max(1, height - 1), 0, 1) * 65_535);
        return (x, y);
    }

    /// <summary>
    /// Clears every piece of incoming session state and releases all injected input. The state
    /// change is announced only if this machine actually was controlled.
    /// </summary>
    private void ReleaseIncomingControl()
    {
        ResetIncomingReverseFileDrag();
        incomingPasteShortcut.Reset();
        if (incomingFileDrag)
        {
            incomingFileDrag = false;
            incomingFileDragStartedAt = 0;
            IncomingFileDragStateChanged?.Invoke(false, 0);
        }
        bool wasControlled = remotelyControlled;
        if (wasControlled)
        {
            TraversalDiagnostics.Record(
                "in-release",
                $"peer={(incomingPeerId is { } releasedPeerId ? PeerLabel(releasedPeerId) : "-")} exitArmed={(incomingExitArmed ? 1 : 0)} g={incomingGeneration}");
        }
        remotelyControlled = false;
        incomingBroadcast = false;
        incomingBlockScreenCorners = false;
        incomingShortcutPointerSession = false;
        incomingTargetDisplayIndex = 0;
        lastLocalPointerActivityAt = 0;
        incomingExitArmed = false;
        incomingPeerId = null;
        Volatile.Write(ref incomingControlIdentity, null);
        ClearPeerSwitchRequestGuard();
        injector.ReleaseAll();
        if (wasControlled)
            IncomingControlStateChanged?.Invoke(false);
    }

    private void PreemptOutgoingControl() => PreemptOutgoingControlCore();

    /// <summary>
    /// Needs both a remote state and an active peer, so no outgoing input is sent during recovery
    /// or before a peer is set.
    /// </summary>
    private bool TryGetActiveOutgoingPeer(out Guid peerId)
    {
        if (state.IsRemote && activeOutgoingPeerId is { } activePeerId)
        {
            peerId = activePeerId;
            return true;
        }
        peerId = Guid.Empty;
        return false;
    }

    /// <summary>
    /// Skips 0 when the value wraps. Example: -1 would become 0 and yields 1 instead. int.MaxValue
    /// overflows to int.MinValue, which is kept.
    /// </summary>
    private static int NextGeneration(int generation)
    {
        int next = generation + 1;
        return next != 0 ? next : 1;
    }

    /// <summary>
    /// Unless forced, writes at most every 2 s and only when the raw or hook keyboard counters
    /// changed since the last report.
    /// </summary>
    private void RecordKeyboardCaptureState(long now, bool force = false)
    {
        long rawCount = rawMouse.KeyboardState.ActivityCount;
        long callbackCount = hook.KeyboardCallbackCount;
        if (!force &&
            (now < keyboardDiagnosticAfter ||
             (rawCount == keyboardDiagnosticRawCount &&
              callbackCount == keyboardDiagnosticCallbackCount)))
            return;
        keyboardDiagnosticAfter = now + 2000;
        keyboardDiagnosticRawCount = rawCount;
        keyboardDiagnosticCallbackCount = callbackCount;
        TraversalDiagnostics.Record(
            "keyboard-capture",
            $"state={state.State} incoming={(remotelyControlled ? 1 : 0)} " +
            $"running={(hook.IsRunning ? 1 : 0)} suppress={(hook.SuppressPhysicalInput ? 1 : 0)} " +
            $"rawEnabled={(rawMouse.KeyboardObservationEnabled ? 1 : 0)} raw={rawCount} hookAgeMs={now - hook.LastPhysicalKeyboardCallbackAt} " +
            $"sent={keyboardSendCount} failed={keyboardSendFailures} " +
            hook.KeyboardDiagnosticSnapshot);
    }

    /// <summary>
    /// Restarts the keyboard hook when raw keyboard activity shows the hook has stopped reporting.
    /// Incoming control, recovery and held keys block it. Broadcast and outgoing control are
    /// released first so the restart happens from a local state.
    /// </summary>
    private void TryRecoverSilentKeyboardHook()
    {
        long now = Environment.TickCount64;
        RecordKeyboardCaptureState(now);
        if (!keyboardHookHealth.ShouldRecover(
                rawMouse.KeyboardState.ActivityCount,
                rawMouse.KeyboardState.LastActivityAt,
                hook.LastPhysicalKeyboardCallbackAt,
                now) ||
            !running ||
            hookRestartInProgress ||
            now < hookRestartNotBefore ||
            remotelyControlled ||
            recoveringLocalPointer ||
            rawMouse.KeyboardState.HasHeldKeys)
            return;
        if (BroadcastActive)
            StopBroadcast(sendRelease: true);
        if (state.IsRemote)
            RecoverToLocal(sendRelease: true);
        if (state.State != ControlState.Local)
            return;
        ScheduleHookRestart(now, "raw-keyboard-ll-silent");
    }

    /// <summary>
    /// Pins a peer's remote id and certificate fingerprint on first contact and rejects any later
    /// change. The fingerprint must be exactly 64 hex characters, is compared case-insensitively
    /// and is stored in upper case.
    /// </summary>
    internal bool UpdatePeerIdentity(Guid peerId, Guid remoteId, string fingerprint)
    {
        uiDispatcher.VerifyAccess();
        if (remoteId == Guid.Empty ||
            string.IsNullOrWhiteSpace(fingerprint) ||
            fingerprint.Length != 64 ||
            !fingerprint.All(Uri.IsHexDigit) ||
            !peers.TryGetValue(peerId, out PeerSettings? peer))
            return false;
        if (peer.RemoteDeviceId is { } knownRemoteId && knownRemoteId != remoteId)
            return false;
        string? knownFingerprint = peer.RemoteCertificateFingerprint;
        if (knownFingerprint is not null &&
            !string.Equals(knownFingerprint, fingerprint, StringComparison.OrdinalIgnoreCase))
            return false;
        peer.RemoteDeviceId = remoteId;
        peer.RemoteCertificateFingerprint = fingerprint.ToUpperInvariant();
        return true;
    }

    /// <summary>
    /// The license is checked again under the lock because the session can change between enqueue
    /// and dequeue. A message from a replaced session is dropped here.
    /// </summary>
    private void ProcessLicensedMessage(
        Guid peerId,
        InputMessage message,
        Guid licenseSession)
    {
        lock (controlOwnershipSync)
        {
            if (!transport.CanReceiveLicensedMessage(
                    peerId,
                    message,
                    licenseSession))
                return;
            ProcessMessage(peerId, message);
        }
    }

    /// <summary>
    /// Only a local, running machine that is being controlled can take over. The request is
    /// published before the lock is tried, so if the lock cannot be taken within 50 ms the worker
    /// applies it when its current message finishes.
    /// </summary>
    private void TakeOverFromPhysicalInput()
    {
        if (!running || state.State != ControlState.Local || !remotelyControlled)
            return;
        IncomingControlIdentity? active = Volatile.Read(ref incomingControlIdentity);
        if (active is null)
            return;

        // Publish the request before taking the ownership lock, so a busy
        // worker applies it when its current message completes.
        Interlocked.Exchange(ref physicalTakeoverRequested, active);
        if (!Monitor.TryEnter(
                controlOwnershipSync,
                TimeSpan.FromMilliseconds(50)))
            return;
        try
        {
            ApplyPendingPhysicalTakeover();
        }
        finally
        {
            Monitor.Exit(controlOwnershipSync);
        }
    }

    /// <summary>
    /// The session is revoked as soon as the request is taken, even if later checks skip the
    /// release. Control is released only if the same peer, session and generation are still active.
    /// </summary>
    private void ApplyPendingPhysicalTakeover()
    {
        IncomingControlIdentity? authorized =
            Interlocked.Exchange(ref physicalTakeoverRequested, null);
        if (authorized is null)
            return;

        revokedControlSessions.Revoke(
            authorized.PeerId,
            authorized.Session,
            authorized.Generation,
            authorized.StartSequence);
        IncomingControlIdentity? active = Volatile.Read(ref incomingControlIdentity);
        if (!running ||
            recoveringLocalPointer ||
            state.State != ControlState.Local ||
            !remotelyControlled ||
            incomingPeerId is not { } peerId ||
            active is null ||
            active.PeerId != authorized.PeerId ||
            active.Session != authorized.Session ||
            active.Generation != authorized.Generation)
            return;

        int generation = incomingGeneration;
        // If the peer is still connected, it gets a drag cancel when a drag is in progress, then a
        // SwitchBack at the current pointer position on the entry edge.
        if (transport.IsConnected(peerId))
        {
            if (incomingFileDrag)
            {
                transport.TrySendReliable(
                    peerId,
                    InputMessage.FileDragCancel(
                        transport.NextSequence(),
                        generation));
            }
            transport.TrySendReliable(
                peerId,
                InputMessage.SwitchBack(
                    transport.NextSequence(),
                    (int)incomingTargetEdge,
                    edgeDetector.GetNormalizedPointerPosition(incomingTargetEdge),
                    generation));
        }
        ReleaseIncomingControl();
        edgeDetector.Reset();
        TraversalDiagnostics.Record("physical-takeover", $"peer={PeerLabel(peerId)} g={generation}");
    }

    /// <summary>
    /// Builds complete snapshot tables, applies permission revocations against the old table while
    /// it is still installed, and then swaps in the new peers and planner. A barrier timeout in
    /// UpdatePeerPermissions propagates before the new tables are installed.
    /// </summary>
    internal void ApplyPeerConfiguration(
        IReadOnlyList<PeerSettings> peerSettings,
        IReadOnlyList<PortalSettings> portals)
    {
        uiDispatcher.VerifyAccess();
        ArgumentNullException.ThrowIfNull(peerSettings);
        ArgumentNullException.ThrowIfNull(portals);

        // Work on snapshots so later edits of the caller's instances do not
        // change the security state seen by the input threads.
        PeerSettings[] peerSnapshot = [
            .. peerSettings.Select(SettingsSnapshot.Capture)
        ];
        PortalSettings[] portalSnapshot = [.. portals.Select(SettingsSnapshot.Capture)];
        Dictionary<Guid, PeerSettings> replacementPeers = peerSnapshot
            .ToDictionary(peer => peer.Id);
        InputRoutePlanner replacementPlanner = new(
            new TopologyGraph(peerSnapshot, portalSnapshot));

        // Peers that were removed or disabled lose their permissions and
        // pending state.
        foreach (PeerSettings oldPeer in peers.Values)
        {
            // Removed or newly disabled peers have all grants revoked (only if they were enabled)
            // and lose any pending state.
            if (!replacementPeers.TryGetValue(oldPeer.Id, out PeerSettings? next) ||
                !next.Enabled)
            {
                if (oldPeer.Enabled) UpdatePeerPermissions(oldPeer.Id, PeerPermissions.None);
                ForgetPeerState(oldPeer.Id);
            }
        }

        // Permission reductions must be synchronously visible to the input
        // worker before accepting the new peer table.
        foreach (PeerSettings candidate in peerSnapshot)
        {
            // Only peers already known with changed permissions go through UpdatePeerPermissions.
            // New peers simply take their permissions from the swap below.
            if (peers.ContainsKey(candidate.Id) &&
                appliedPeerPermissions.TryGetValue(candidate.Id, out PeerPermissions applied) &&
                applied != candidate.Permissions)
                UpdatePeerPermissions(candidate.Id, candidate.Permissions);
        }

        settings.Peers = [.. peerSnapshot];
        settings.Portals = [.. portalSnapshot];
        peers = replacementPeers;
        foreach (PeerSettings peer in peerSnapshot)
            appliedPeerPermissions[peer.Id] = peer.Permissions;
        routePlanner = replacementPlanner;
        RefreshSwitchShortcutAvailability();
    }

    /// <summary>
    /// Forgets every per-peer reservation. An awaited drop is reported as failed, a reverse drag is
    /// reported as ended, and the worker discards the peer's queue.
    /// </summary>
    private void ForgetPeerState(Guid peerId)
    {
        broadcastPeerIds.Remove(peerId);
        outgoingReturnStack.RemoveAll(entry => entry.PeerId == peerId);
        if (pendingPeerSwitchPeerId == peerId)
        {
            pendingPeerSwitchTarget = null;
            pendingPeerSwitchPeerId = null;
        }
        if (pendingFileDragRoute?.PeerId == peerId)
        {
            pendingFileDragRoute = null;
            fileDragEdgeAttemptStartedAt = 0;
            fileDragEdgeLatched = false;
        }
        if (awaitingFileDragPeerId == peerId)
        {
            awaitingFileDragPeerId = null;
            awaitingFileDragStartedAt = 0;
            FileDragReady?.Invoke(peerId, awaitingFileDragGeneration, false);
        }
        if (reverseFileDragPeerId == peerId)
        {
            bool hadIncomingDrag = reverseIncomingFileDrag;
            ClearReverseFileDragState();
            if (hadIncomingDrag)
                IncomingFileDragStateChanged?.Invoke(false, 0);
        }
        if (reconnectPointerPosition?.PeerId == peerId)
            reconnectPointerPosition = null;
        inputWorker.ForgetPeer(peerId);
        appliedPeerPermissions.Remove(peerId);
    }

    /// <summary>
    /// The transport aborts the session first, so no further input arrives for it. Control is
    /// revoked and released only if the overloaded session is the one currently controlling this
    /// machine.
    /// </summary>
    private void OnInputQueueOverloaded(Guid peerId, Guid session)
    {
        // Abort the overloaded session before releasing its control state.
        transport.AbortInputSession(peerId, session);
        lock (controlOwnershipSync)
        {
            IncomingControlIdentity? identity =
                Volatile.Read(ref incomingControlIdentity);
            if (identity?.PeerId == peerId && identity.Session == session)
            {
                revokedControlSessions.Revoke(
                    peerId,
                    session,
                    identity.Generation,
                    identity.StartSequence);
                ReleaseIncomingControl();
            }
        }
        InputFaulted?.Invoke(
            "远端输入积压，已释放旧控制状态并要求重新连接。");
    }

    // Called on the UI thread when one peer's grants change. Revoked grants
    // release the affected control and file operations without a full reload.
    internal bool UpdatePeerPermissions(Guid peerId, PeerPermissions permissions)
    {
        uiDispatcher.VerifyAccess();
        // Any bit outside the low nine bits throws.
        if (((int)permissions & ~0x1FF) != 0)
            throw new ArgumentOutOfRangeException(nameof(permissions));
        if (!peers.TryGetValue(peerId, out PeerSettings? peer))
            return false;

        PeerPermissions previous = appliedPeerPermissions.TryGetValue(
                peerId,
                out PeerPermissions knownPrevious)
            ? knownPrevious
            : peer.Permissions;
        // Example: a previous set of ControlRemote and ReceiveControl with a new set of
        // ControlRemote gives revoked = ReceiveControl, so only incoming control is released.
        PeerPermissions revoked = previous & ~permissions;
        peer.Permissions = permissions;
        if (revoked == PeerPermissions.None)
        {
            appliedPeerPermissions[peerId] = permissions;
            inputWorker.ResumePeer(peerId);
            return true;
        }

        // Drain the peer's queued input before revoking receive control.
        bool paused = (revoked & PeerPermissions.ReceiveControl) != 0;
        if (paused &&
            !inputWorker.PausePeer(
                peerId,
                TimeSpan.FromMilliseconds(InputStopBarrierTimeoutMilliseconds)))
        {
            throw new TimeoutException(
                "即时权限输入屏障超时，尚未完成安全释放。");
        }

        try
        {
            if ((revoked & PeerPermissions.ControlRemote) != 0)
            {
                if (broadcastPeerIds.Contains(peerId))
                {
                    transport.TrySendReliable(
                        peerId,
                        InputMessage.RemoteStop(
                            transport.NextSequence(),
                            broadcastGeneration));
                    RemoveBroadcastPeer(peerId);
                }
                if (activeOutgoingPeerId == peerId)
                    RecoverToLocal(sendRelease: true);
                reconnectPointerPosition = null;
            }

            // Return the session while the old permission is still applied.
            if ((revoked & PeerPermissions.ReceiveControl) != 0 &&
                incomingPeerId == peerId)
            {
                transport.TrySendReliable(
                    peerId,
                    InputMessage.SwitchBack(
                        transport.NextSequence(),
                        (int)incomingTargetEdge,
                        edgeDetector.GetNormalizedPointerPosition(incomingTargetEdge),
                        incomingGeneration));
                ReleaseIncomingControl();
            }

            if ((revoked & (PeerPermissions.FileSend |
                            PeerPermissions.FileReceive)) != 0)
            {
                if (reverseFileDragPeerId == peerId)
                    CancelReverseFileDragProbe(recoverToLocal: false);
                if (activeOutgoingPeerId == peerId && outgoingFileDrag)
                    RecoverToLocal(sendRelease: true);
                if (incomingPeerId == peerId && incomingFileDrag)
                {
                    incomingFileDrag = false;
                    incomingFileDragStartedAt = 0;
                    IncomingFileDragStateChanged?.Invoke(false, 0);
                }
                if (awaitingFileDragPeerId == peerId)
                {
                    transport.TrySendReliable(
                        peerId,
                        InputMessage.FileDragCancel(
                            transport.NextSequence(),
                            awaitingFileDragGeneration));
                    awaitingFileDragPeerId = null;
                    awaitingFileDragStartedAt = 0;
                    FileDragReady?.Invoke(peerId, awaitingFileDragGeneration, false);
                }
            }
            // The permissions are recorded as applied only after all releases succeed.
            appliedPeerPermissions[peerId] = permissions;
        }
        finally
        {
            // The peer is resumed in the finally block, so an exception during release does not
            // leave the peer's queue paused.
            if (paused && revoked != PeerPermissions.None)
                inputWorker.ResumePeer(peerId);
        }
        return true;
    }

    /// <summary>
    /// Maps each message kind to the local permission it requires. Clipboard announcements,
    /// heartbeats, topology updates and switch-backs need none, and unlisted kinds need
    /// ReceiveControl. An unknown or disabled peer is always refused.
    /// </summary>
    private bool AllowsIncomingMessage(Guid peerId, InputMessage message)
    {
        // The message must come from an accepted session of a paired peer.
        if (!transport.CanReceiveLicensedMessage(peerId, message, default))
            return false;

        PeerPermissions required = message.Kind switch
        {
            MessageKind.ClipboardAnnouncement or MessageKind.Heartbeat or
            MessageKind.TopologyUpdate or MessageKind.SwitchBack => PeerPermissions.None,
            MessageKind.LockWorkstation => PeerPermissions.LockRemote,
            MessageKind.FileDragProbe or MessageKind.FileDragReady => PeerPermissions.FileSend,
            MessageKind.FileDragStart or MessageKind.FileDragDrop => PeerPermissions.FileReceive,
            MessageKind.ClipboardBytes or MessageKind.ClipboardRelease => PeerPermissions.ControlRemote,
            _ => PeerPermissions.ReceiveControl
        };
        return peers.TryGetValue(peerId, out PeerSettings? peer) &&
               peer.Enabled &&
               (peer.Permissions & required) == required;
    }

    /// <summary>
    /// If the active anchored shortcut session loses anchored-pointer support, control returns at
    /// once. When the peer no longer grants ReceiveControl, every outgoing path to it is torn down.
    /// </summary>
    private void ApplyRemoteCapabilities(Guid peerId, PeerPermissions permissions)
    {
        uiDispatcher.VerifyAccess();
        if (anchoredShortcutPointerSession &&
            activeOutgoingPeerId == peerId &&
            !transport.SupportsAnchoredPointer(peerId))
            RecoverToLocal(sendRelease: true);
        if (!peers.TryGetValue(peerId, out PeerSettings? peer) ||
            permissions.HasFlag(PeerPermissions.ReceiveControl))
            return;

        outgoingReturnStack.RemoveAll(entry => entry.PeerId == peerId);
        // A pending switch message names its target by remote device id, so it is compared with
        // the peer's RemoteDeviceId rather than the local key.
        if (pendingPeerSwitchPeerId == peerId ||
            (pendingPeerSwitchTarget?.TryGetPeerSwitchTarget(
                 out Guid prepareRequestPeerId) == true &&
             prepareRequestPeerId == peer.RemoteDeviceId))
        {
            pendingPeerSwitchTarget = null;
            pendingPeerSwitchPeerId = null;
        }

        if (pendingFileDragRoute?.PeerId == peerId)
            pendingFileDragRoute = null;

        if (reverseFileDragPeerId == peerId)
            CancelReverseFileDragProbe(recoverToLocal: false);

        if (broadcastPeerIds.Contains(peerId))
        {
            transport.TrySendReliable(
                peerId,
                InputMessage.RemoteStop(transport.NextSequence(), broadcastGeneration));
            RemoveBroadcastPeer(peerId);
        }
        if (activeOutgoingPeerId == peerId)
            RecoverToLocal(sendRelease: true);
        reconnectPointerPosition = null;
    }

    /// <summary>
    /// Returns true while a probe is already pending. A new probe needs button 1 held past the
    /// larger system drag threshold, FileReceive granted locally and FileSend granted by the peer,
    /// and a probe that the current paid session accepts and the transport sends.
    /// </summary>
    private bool TryBeginReverseFileDragProbe(PortalSettings portal, int localPosition)
    {
        if (reverseFileDragProbePending)
            return true;

        // Only a drag that has moved past the system drag threshold starts a
        // reverse file drag.
        int threshold = Math.Max(
            NativeMethods.GetSystemMetrics(NativeMethods.SM_CXDRAG),
            NativeMethods.GetSystemMetrics(NativeMethods.SM_CYDRAG));
        if (!hook.IsLeftButtonHeld || remoteLeftDragDistance < threshold ||
            activeOutgoingPeerId is not { } peerId ||
            !transport.CanSendInputToPeer(peerId) ||
            !peers.TryGetValue(peerId, out PeerSettings? peer) ||
            !peer.Enabled ||
            !peer.Permissions.HasFlag(PeerPermissions.FileReceive) ||
            !transport.HasRemotePermission(peerId, PeerPermissions.FileSend))
            return false;

        InputMessage probe = InputMessage.FileDragProbe(
            transport.NextSequence(),
            outgoingGeneration);
        Guid licenseSession = transport.GetPaidSessionToken(peerId);
        if (licenseSession == Guid.Empty ||
            !transport.CanReceiveLicensedMessage(peerId, probe, licenseSession) ||
            !transport.TrySendReliable(peerId, probe))
            return false;

        reverseFileDragProbePending = true;
        reverseFileDragPortal = portal;
        reverseFileDragLocalPosition = localPosition;
        reverseFileDragPeerId = peerId;
        reverseFileDragGeneration = outgoingGeneration;
        reverseFileDragProbeStartedAt = Environment.TickCount64;
        return true;
    }

    /// <summary>
    /// Accepts a proposal only from the peer of the active portal, naming its target edge, with a
    /// position inside 0..65535. With edge switching disabled, the proposal is consumed without a
    /// transfer.
    /// </summary>
    private bool TryHandleDragExitProposal(Guid peerId, InputMessage message)
    {
        PortalSettings? portal = activeOutgoingPortal;
        if (message.Data3 != DragExitProposal || portal is null ||
            portal.TargetPeerId != peerId ||
            message.Data1 != (int)portal.TargetEdge ||
            message.Data2 is < 0 or > 65535)
            return false;

        // With edge switching disabled the proposal is consumed without a transfer.
        if (edgeSwitchMode == EdgeSwitchMode.Disabled)
            return true;

        return TryBeginReverseFileDragProbe(
            portal,
            PortalCoordinateMapper.ToLocal(message.Data2, portal));
    }

    /// <summary>
    /// Tracks the controller's button 1 state from the injected stream. Releasing it, or a drag
    /// cancel, drops any deferred exit and reverse-drag request.
    /// </summary>
    private void ObserveIncomingDragButton(InputMessage message)
    {
        if (message.Kind == MessageKind.FileDragCancel)
        {
            ResetIncomingReverseFileDrag();
            return;
        }
        if (message.Kind != MessageKind.MouseButton || message.Data1 != 1) return;
        incomingLeftButtonHeld = message.Data2 != 0;
        if (!incomingLeftButtonHeld)
            ResetIncomingReverseFileDrag();
    }

    /// <summary>
    /// While the controller holds button 1, an exit here is first proposed to the controller
    /// instead of being taken. Returns true when a proposal is pending or was just sent, and false
    /// to let the normal exit proceed. The probe message is built only to check the FileSend
    /// requirement.
    /// </summary>
    private bool TryDeferIncomingDragExit(
        Guid peerId,
        EdgeSide edge,
        int position)
    {
        if (!incomingLeftButtonHeld)
            return false;
        if (incomingDragExit is not null)
            return true;

        Guid session = transport.GetPaidSessionToken(peerId);
        if (session == Guid.Empty ||
            !transport.IsConnected(peerId) ||
            !AllowsIncomingMessage(
                peerId,
                InputMessage.FileDragProbe(0, incomingGeneration)) ||
            !transport.HasRemotePermission(peerId, PeerPermissions.FileReceive))
            return false;
        InputMessage proposal = InputMessage.SwitchBack(
            transport.NextSequence(),
            (int)edge,
            position,
            incomingGeneration);
        proposal.Data3 = DragExitProposal;
        if (!transport.TrySendReliable(peerId, proposal))
            return false;

        Volatile.Write(
            ref incomingDragExit,
            new IncomingDragExit(
                peerId,
                incomingGeneration,
                session,
                edge,
                position,
                Environment.TickCount64));
        return true;
    }

    /// <summary>
    /// Replays a proposal that got no answer within 10 s as a real switch-back. The flag keeps at
    /// most one work item queued, and the work item checks again under the lock that the same
    /// session and proposal are still current.
    /// </summary>
    private void CheckIncomingDragExitTimeout()
    {
        IncomingDragExit? pending = Volatile.Read(ref incomingDragExit);
        if (pending is null ||
            unchecked(Environment.TickCount64 - pending.StartedAt) <
                FileDragHandshakeTimeoutMilliseconds ||
            Interlocked.Exchange(ref incomingDragTimeoutQueued, 1) != 0)
            return;
        inputWorker.Post(() =>
        {
            try
            {
                lock (controlOwnershipSync)
                {
                    if (!ReferenceEquals(pending, incomingDragExit) ||
                        !remotelyControlled ||
                        incomingPeerId != pending.PeerId ||
                        incomingGeneration != pending.Generation)
                    {
                        return;
                    }

                    transport.TrySendReliable(
                        pending.PeerId,
                        InputMessage.SwitchBack(
                            transport.NextSequence(),
                            (int)pending.Edge,
                            pending.Position,
                            pending.Generation));
                    ReleaseIncomingControl();
                }
            }
            finally
            {
                Interlocked.Exchange(ref incomingDragTimeoutQueued, 0);
            }
        });
    }

    /// <summary>
    /// Starts at most one reverse drag request per session, and only while the controller's button
    /// is held. The request records the session's identity so later calls can confirm it is still
    /// current.
    /// </summary>
    private void BeginIncomingReverseFileDragProbe(Guid peerId, int generation)
    {
        IncomingControlIdentity? active = Volatile.Read(ref incomingControlIdentity);
        if (!incomingLeftButtonHeld ||
            active is null ||
            active.PeerId != peerId ||
            active.Generation != generation ||
            active.Session == Guid.Empty ||
            incomingReverseDragRequest is not null)
            return;

        ReverseFileDragRequest request = new(
            peerId,
            generation,
            active.Session,
            active.StartSequence);
        incomingReverseDragRequest = request;
        ReverseFileDragRequested?.Invoke(request);
    }

    /// <summary>
    /// Public check under the lock. The core version requires the exact same request object, the
    /// live identity and both sides' file permissions.
    /// </summary>
    internal bool IsCurrentReverseFileDragRequest(ReverseFileDragRequest request)
    {
        lock (controlOwnershipSync)
            return IsCurrentReverseFileDragRequestCore(request);
    }

    private bool IsCurrentReverseFileDragRequestCore(ReverseFileDragRequest request)
    {
        IncomingControlIdentity? active = Volatile.Read(ref incomingControlIdentity);
        return running &&
            remotelyControlled &&
            ReferenceEquals(request, incomingReverseDragRequest) &&
            active is not null &&
            active.PeerId == request.PeerId &&
            active.Generation == request.Generation &&
            active.Session == request.Session &&
            active.StartSequence == request.StartSequence &&
            peers.TryGetValue(request.PeerId, out PeerSettings? peer) &&
            peer.Enabled &&
            peer.Permissions.HasFlag(PeerPermissions.FileSend) &&
            transport.HasRemotePermission(
                request.PeerId,
                PeerPermissions.FileReceive) &&
            transport.CanReceiveLicensedMessage(
                request.PeerId,
                InputMessage.FileDragProbe(0, request.Generation),
                request.Session);
    }

    /// <summary>
    /// Reserves the drop handshake under the lock and marks the request as queued, so it completes
    /// only once. The worker checks it again before and after applying a pending takeover, because
    /// the takeover may release control in between.
    /// </summary>
    internal bool CompleteReverseFileDragProbe(
        ReverseFileDragRequest request,
        int itemCount)
    {
        lock (controlOwnershipSync)
        {
            if (itemCount <= 0 ||
                request.CompletionQueued ||
                !IsCurrentReverseFileDragRequestCore(request))
                return false;

            // Reserve the handshake before the worker sends the drag start.
            request.CompletionQueued = true;
            awaitingFileDragPeerId = request.PeerId;
            awaitingFileDragGeneration = request.Generation;
            awaitingFileDragStartedAt = Environment.TickCount64;
        }

        inputWorker.Post(() =>
        {
            lock (controlOwnershipSync)
            {
                if (!IsCurrentReverseFileDragRequestCore(request))
                    return;

                ApplyPendingPhysicalTakeover();
                if (!IsCurrentReverseFileDragRequestCore(request))
                    return;

                try
                {
                    // Release the injected left button; this machine becomes
                    // the drag source for the reverse transfer.
                    injector.CancelDragOperationAndReleaseLeftButton();
                    incomingLeftButtonHeld = false;
                    if (transport.TrySendReliable(
                            request.PeerId,
                            InputMessage.FileDragStart(
                                transport.NextSequence(),
                                itemCount,
                                request.Generation)))
                        return;
                }
                catch (Exception exception)
                {
                    InputFaulted?.Invoke(exception.Message);
                }

                // Reached when sending failed or threw. The reservation is undone and the
                // controller is sent a cancel.
                awaitingFileDragPeerId = null;
                awaitingFileDragStartedAt = 0;
                FileDragReady?.Invoke(request.PeerId, request.Generation, false);
                RejectReverseFileDragProbe(request);
            }
        });
        return true;
    }

    /// <summary>
    /// Ignored for a request that is no longer current. Otherwise the request is cleared and the
    /// controller gets a cancel for its generation.
    /// </summary>
    internal void RejectReverseFileDragProbe(ReverseFileDragRequest request)
    {
        lock (controlOwnershipSync)
        {
            if (!IsCurrentReverseFileDragRequestCore(request))
                return;

            incomingReverseDragRequest = null;
            transport.TrySendReliable(
                request.PeerId,
                InputMessage.FileDragCancel(
                    transport.NextSequence(),
                    request.Generation));
        }
    }

    private void ResetIncomingReverseFileDrag()
    {
        incomingLeftButtonHeld = false;
        Volatile.Write(ref incomingDragExit, null);
        incomingReverseDragRequest = null;
    }

    /// <summary>
    /// Pauses the worker and briefly takes the lock to capture the incoming session and revoke it,
    /// then calls Stop. The controller is told afterwards with values captured before Stop cleared
    /// them. Throws if either barrier cannot be passed.
    /// </summary>
    internal IDisposable SuspendForShortcutRecording()
    {
        uiDispatcher.VerifyAccess();
        bool resume = running;
        if (resume && !inputWorker.Pause(
                TimeSpan.FromMilliseconds(InputStopBarrierTimeoutMilliseconds)))
        {
            inputWorker.Resume();
            throw new InvalidOperationException(
                "输入释放屏障尚未完成，请稍后重试录制。");
        }
        if (!Monitor.TryEnter(controlOwnershipSync, TimeSpan.FromMilliseconds(50)))
        {
            if (resume) inputWorker.Resume();
            throw new InvalidOperationException(
                "输入仍在处理中，请松开按键后重试录制。");
        }

        Guid? incomingTarget;
        int incomingPeerGeneration;
        int targetEdge;
        bool incomingDrag;
        try
        {
            incomingTarget = incomingPeerId;
            incomingPeerGeneration = incomingGeneration;
            targetEdge = (int)incomingTargetEdge;
            incomingDrag = incomingFileDrag;
            if (incomingControlIdentity is { } identity)
                revokedControlSessions.Revoke(
                    identity.PeerId,
                    identity.Session,
                    identity.Generation,
                    identity.StartSequence);
        }
        finally
        {
            Monitor.Exit(controlOwnershipSync);
        }

        Stop();
        if (incomingTarget is { } peerId && transport.IsConnected(peerId))
        {
            if (incomingDrag)
                transport.TrySendReliable(
                    peerId,
                    InputMessage.FileDragCancel(
                        transport.NextSequence(),
                        incomingPeerGeneration));
            // Returns the controller at the centre position, 32_768, of the captured entry edge,
            // since the local pointer position is not used here.
            transport.TrySendReliable(
                peerId,
                InputMessage.SwitchBack(
                    transport.NextSequence(),
                    targetEdge,
                    32_768,
                    incomingPeerGeneration));
        }
        // The revision captured after Stop's increment lets disposal detect whether anyone started
        // or stopped the coordinator in the meantime.
        return new ShortcutRecordingSuspension(this, runtimeRevision, resume);
    }

    /// <summary>
    /// Available only in a settled state with no drag, probe, restart or broadcast in progress,
    /// exactly one enabled peer, and a portal to it. While remote, that peer must be the active
    /// one.
    /// </summary>
    private bool CanUseDualComputerShortcut(out Guid peerId)
    {
        peerId = Guid.Empty;
        if (!settings.Hotkeys.DualComputerSwitch.Enabled || !running ||
            recoveringLocalPointer || hookRestartInProgress || BroadcastActive ||
            outgoingFileDrag || incomingFileDrag || reverseIncomingFileDrag ||
            reverseFileDragProbePending ||
            awaitingFileDragPeerId is not null || fileDragEdgeLatched ||
            state.State is not (ControlState.Local or ControlState.Remote))
            return false;

        // The shortcut applies only to a two-computer setup: exactly one
        // enabled peer.
        PeerSettings[] enabledPeers =
            [.. peers.Values.Where(peer => peer.Enabled).Take(2)];
        if (enabledPeers.Length != 1)
            return false;

        PeerSettings target = enabledPeers[0];
        if (!target.Enabled ||
            !target.Permissions.HasFlag(PeerPermissions.ControlRemote) ||
            !transport.CanSendInputToPeer(target.Id) ||
            !settings.Portals.Any(portal =>
                portal.Enabled && portal.TargetPeerId == target.Id) ||
            (state.IsRemote && activeOutgoingPeerId != target.Id))
            return false;

        peerId = target.Id;
        return true;
    }

    /// <summary>
    /// The hook consumes the shortcut only while it is marked available, so this runs on every
    /// timer tick and after each configuration change.
    /// </summary>
    private void RefreshSwitchShortcutAvailability() =>
        hook.SwitchShortcutAvailable = CanUseDualComputerShortcut(out _);

    /// <summary>
    /// Toggles between local and the single peer. When the shortcut resets the pointer, the local
    /// pointer is centred on return, or the remote pointer is sent to 32_768 unless the session is
    /// anchored. A failed centring send returns control.
    /// </summary>
    private void OnSwitchShortcutRequested()
    {
        // Delivered after the physical shortcut was consumed.
        if (!Monitor.TryEnter(controlOwnershipSync, TimeSpan.FromMilliseconds(50)))
            return;
        try
        {
            // Held input is refused because the physical releases of the captured chord must reach
            // the hook.
            if (!CanUseDualComputerShortcut(out Guid peerId) ||
                hook.HasHeldInput)
                return;  // The captured chord's physical releases still own.

            if (state.IsRemote)
            {
                RecoverToLocal(
                    sendRelease: true,
                    restorePointer: settings.ResetPointerOnDualComputerSwitch
                        ? edgeDetector.CenterLocalPointer
                        : null);
            }
            else
            {
                TakeOverFromPhysicalInput();
                if (TrySwitchToPeerWithPreferences(peerId, shortcut: true) &&
                    !anchoredShortcutPointerSession &&
                    settings.ResetPointerOnDualComputerSwitch)
                {
                    absolutePointerX = 32_768;
                    absolutePointerY = 32_768;
                    if (!transport.TrySendReliable(
                            peerId,
                            InputMessage.MouseMoveAbsolute(
                                transport.NextSequence(),
                                absolutePointerX,
                                absolutePointerY,
                                outgoingGeneration)))
                        RecoverToLocal(sendRelease: true);
                }
            }
            RefreshSwitchShortcutAvailability();
        }
        finally
        {
            Monitor.Exit(controlOwnershipSync);
        }
    }

    /// <summary>
    /// Restarts the coordinator on disposal only if it was running before, nothing has started or
    /// stopped it since, and it is still stopped. A second Dispose does nothing.
    /// </summary>
    private sealed class ShortcutRecordingSuspension : IDisposable
    {
        private InputCoordinator owner;
        private long revision;
        private bool resume;
        private bool disposed;

        public ShortcutRecordingSuspension(
            InputCoordinator owner,
            long revision,
            bool resume)
        {
            this.owner = owner;
            this.revision = revision;
            this.resume = resume;
        }

        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            owner.uiDispatcher.VerifyAccess();
            if (resume && owner.runtimeRevision == revision && !owner.running)
                owner.Start();
        }
    }
}
