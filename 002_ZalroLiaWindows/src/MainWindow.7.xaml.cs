using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Shapes;
using System.Windows.Threading;
using ZalroLia.Core.Configuration;
using ZalroLia.Core.DataTransfer;
using ZalroLia.Core.Session;
using ZalroLia.Core.Transport;
using ZalroLia.Windows.Diagnostics;
using ZalroLia.Windows.FileTransfer;
using ZalroLia.Windows.Input;
using ZalroLia.Windows.Interop;

namespace ZalroLia.Windows;

public partial class MainWindow
{
    private static string GeneratePairingCode() =>
        RandomNumberGenerator.GetString(PairingAlphabet, MinimumPairingCodeLength);

    /// <summary>The code is trimmed; it must then be 12 to 128 characters.</summary>
    private static bool TryValidatePairingCode(string input, out string normalized, out string reason)
    {
        normalized = (input ?? string.Empty).Trim();
        if (normalized.Length is < MinimumPairingCodeLength or > MaximumPairingCodeLength)
        {
            reason = $"配对码长度必须为 {MinimumPairingCodeLength}–{MaximumPairingCodeLength} 个字符。";
            return false;
        }
        reason = string.Empty;
        return true;
    }

    private string ReadPairingCodeFromActiveField() =>
        showingPairingCode ? PairingCodeTextBox.Text : PairingCodeBox.Password;

    private void SetPairingCode(string code) => SynchronizePairingCodeFields(code);

    /// <summary>
    /// Both boxes get the code while the flag is set, so their change handlers neither echo nor
    /// schedule a save. The box being typed in already holds it and keeps its caret.
    /// </summary>
    private void SynchronizePairingCodeFields(string code)
    {
        synchronizingPairingCode = true;
        try
        {
            if (PairingCodeBox.Password != code) PairingCodeBox.Password = code;
            if (PairingCodeTextBox.Text != code) PairingCodeTextBox.Text = code;
        }
        finally
        {
            synchronizingPairingCode = false;
        }
    }

    /// <summary>Top and bottom edges check neither box; the saved portal then keeps its edge.</summary>
    private void SelectRemoteEdge(EdgeSide edge)
    {
        suppressQuickEdgeSelection = true;
        try
        {
            LeftEdgeRadioButton.IsChecked = edge == EdgeSide.Left;
            RightEdgeRadioButton.IsChecked = edge == EdgeSide.Right;
        }
        finally
        {
            suppressQuickEdgeSelection = false;
        }
        quickEdgeSelectionDirty = false;
    }

    /// <summary>Only a choice the user makes marks the quick edge as edited.</summary>
    private void RemoteEdgeRadioButton_Checked(object sender, RoutedEventArgs e)
    {
        if (suppressQuickEdgeSelection) return;
        quickEdgeSelectionDirty = true;
        UpdateRoleHint();
    }

    private void UpdateRoleHint()
    {
        string? side = LeftEdgeRadioButton.IsChecked == true ? "左" : RightEdgeRadioButton.IsChecked == true ? "右" : null;
        RoleHintTextBlock.Text = loadedSettings.Peers.Count == 0 && string.IsNullOrWhiteSpace(PeerHostTextBox.Text)
            ? "尚未添加远端电脑：可在下方设备页扫描并请求配对，或填写远端主机后启动共享。"
            : side is null
                ? "远端电脑的位置由设备页的布局决定。"
                : $"远端电脑位于本机{side}侧：指针移出本机{side}边缘即切换过去；两台电脑都需启动共享。";
    }

    /// <summary>The local fields are read when sharing starts, so they are locked while it runs.</summary>
    private void SetConfigurationEnabled(bool enabled)
    {
        DeviceNameTextBox.IsEnabled = PortTextBox.IsEnabled = PeerHostTextBox.IsEnabled = enabled;
        PairingCodeBox.IsEnabled = PairingCodeTextBox.IsEnabled = GenerateCodeButton.IsEnabled = enabled;
        LeftEdgeRadioButton.IsEnabled = RightEdgeRadioButton.IsEnabled = enabled;
    }

    private void UpdateVisualStatus(TransportStatus status, string title)
    {
        StatusTitleTextBlock.Text = title;
        StatusIndicator.SetResourceReference(Shape.FillProperty, status switch
        {
            TransportStatus.Connected => "SuccessBrush",
            TransportStatus.Failed or TransportStatus.Reconnecting or TransportStatus.Disconnected => "WarningBrush",
            TransportStatus.Listening or TransportStatus.Connecting => "AccentBrush",
            _ => "MutedBrush"
        });
    }

    /// <summary>Groups of four hex digits, easier to compare by eye.</summary>
    private static string FormatFingerprint(string fingerprint) =>
        string.Join(" ", fingerprint.ToUpperInvariant().Chunk(4).Select(group => new string(group)));

    private void RefreshPeerConnectionStatus()
    {
        deviceWorkspace?.RefreshConnectionStates();
        trayController?.UpdateConnection(transportHub is { } hub && hub.ConnectedPeerIds.Count > 0);
    }

    private void UpdateFileActionState()
    {
        bool canSend = fileTransferController is not null && preparingFileTransfer is null && GetFileTargets(dataHub).Length > 0;
        SendFilesButton.IsEnabled = SendFolderButton.IsEnabled = canSend;
        CancelTransferButton.IsEnabled = preparingFileTransfer is not null || activeOutgoingTransfers.Count > 0;
    }

    private void UpdateCommandActionState()
    {
        BroadcastButton.IsEnabled = coordinator is not null && transportHub is not null;
        BroadcastButton.Content = coordinator?.BroadcastActive == true ? "停止广播" : "广播输入";
        ReconnectButton.IsEnabled = transportHub is not null;
        CaptureScreenButton.IsEnabled = !capturingScreen
            && ((clipboardController is not null && ResolveScreenshotImageTarget() is not null) || ResolveFileTarget(dataHub) is not null);
    }

    /// <summary>Enabled peers allowed to receive files that are connected on the data channel.</summary>
    private PeerSettings[] GetFileTargets(MultiPeerDataHub? hub) =>
        hub is null
            ? []
            : loadedSettings.Peers
                .Where(peer => peer.Enabled && peer.Permissions.HasFlag(PeerPermissions.FileSend) && hub.IsConnected(peer.Id))
                .ToArray();

    /// <summary>The peer under control, then the last hotkey peer, then the first file target.</summary>
    private PeerSettings? ResolveFileTarget(MultiPeerDataHub? hub)
    {
        PeerSettings[] targets = GetFileTargets(hub);
        Guid? preferredId = coordinator?.ActiveOutgoingPeerId ?? lastHotkeyPeerId;
        return targets.FirstOrDefault(peer => peer.Id == preferredId) ?? targets.FirstOrDefault();
    }

    /// <summary>One target is taken as it is; several are offered on a menu at the pointer.</summary>
    private async Task<PeerSettings?> ChooseFileTargetAsync(MultiPeerDataHub? hub)
    {
        PeerSettings[] targets = GetFileTargets(hub);
        return targets.Length <= 1 ? targets.FirstOrDefault() : (await ChooseTargetsAsync(targets, null, allowAll: false))?[0];
    }

    /// <summary>Null when nothing can receive or the menu closes without a choice.</summary>
    private async Task<PeerSettings[]?> ChooseButtonFileTargetsAsync(Button anchor)
    {
        PeerSettings[] targets = fileTransferController is null ? [] : GetFileTargets(dataHub);
        if (targets.Length == 0)
        {
            TransportStatusTextBlock.Text = "文件：请先连接具有文件发送权限的电脑";
            return null;
        }
        return targets.Length == 1 ? targets : await ChooseTargetsAsync(targets, anchor, allowAll: true);
    }

    private Task<PeerSettings[]?> ChooseTargetsAsync(PeerSettings[] targets, UIElement? anchor, bool allowAll)
    {
        var choice = new TaskCompletionSource<PeerSettings[]?>();
        var menu = new ContextMenu
        {
            PlacementTarget = anchor ?? this,
            Placement = anchor is null ? PlacementMode.MousePoint : PlacementMode.Bottom
        };
        foreach (PeerSettings target in targets)
        {
            var item = new MenuItem { Header = "发送到 " + target.DisplayName };
            item.Click += (_, _) => choice.TrySetResult([target]);
            menu.Items.Add(item);
        }
        if (allowAll)
        {
            var all = new MenuItem { Header = $"发送到全部 {targets.Length} 台电脑" };
            all.Click += (_, _) => choice.TrySetResult(targets);
            menu.Items.Add(all);
        }
        // A menu item's click runs after the menu has closed, so the empty answer waits behind it.
        menu.Closed += (_, _) => Dispatcher.BeginInvoke(() => choice.TrySetResult(null), DispatcherPriority.Background);
        menu.IsOpen = true;
        return choice.Task;
    }

    /// <summary>
    /// One preparation runs at a time and can be cancelled. The transfer id is fixed first, so an
    /// ephemeral file (a screenshot) is registered under it and deleted on the transfer's terminal
    /// status, or here when the send does not start. False when nothing was sent.
    /// </summary>
    private async Task<bool> SendSelectedPathsAsync(IReadOnlyList<string> paths, Guid? peerId = null, Guid? batchId = null, string? ephemeralFile = null)
    {
        Guid transferId = batchId ?? Guid.NewGuid();
        if (ephemeralFile is not null) ephemeralTransferFiles[transferId] = ephemeralFile;
        PeerSettings? target = peerId is { } id
            ? loadedSettings.Peers.FirstOrDefault(peer => peer.Id == id)
            : await ChooseFileTargetAsync(dataHub);
        if (fileTransferController is not { } controller || target is null || preparingFileTransfer is not null)
        {
            TransportStatusTextBlock.Text = preparingFileTransfer is not null
                ? "文件：上一批文件仍在准备，请稍候"
                : "文件：未选择可接收文件的电脑";
            DeleteEphemeralTransferFile(transferId);
            return false;
        }
        using var preparation = new CancellationTokenSource();
        preparingFileTransfer = preparation;
        activeOutgoingTransfers[transferId] = target.Id;
        UpdateFileActionState();
        TransportStatusTextBlock.Text = $"文件：正在准备发送到 {target.DisplayName}……";
        try
        {
            await controller.SendAsync(target.Id, paths, preparation.Token, transferId);
            return true;
        }
        catch (Exception exception)
        {
            activeOutgoingTransfers.Remove(transferId);
            DeleteEphemeralTransferFile(transferId);
            TransportStatusTextBlock.Text = exception is OperationCanceledException
                ? "文件：已取消发送"
                : "文件：发送失败：" + exception.Message;
            return false;
        }
        finally
        {
            preparingFileTransfer = null;
            UpdateFileActionState();
        }
    }

    private async Task SendSelectedPathsToAllAsync(IReadOnlyList<string> paths, PeerSettings[] targets)
    {
        int started = 0;
        foreach (PeerSettings target in targets)
        {
            if (await SendSelectedPathsAsync(paths, target.Id)) started++;
        }
        TransportStatusTextBlock.Text = $"文件：已向 {started}/{targets.Length} 台电脑发起发送";
    }

    /// <summary>
    /// A cancelled transfer reports its terminal status, which frees its entry; one the controller
    /// no longer knows is freed here.
    /// </summary>
    private async Task CancelStartedFileTransfersAsync(FileTransferController controller)
    {
        int cancelled = 0;
        foreach ((Guid transferId, Guid peerId) in activeOutgoingTransfers.ToArray())
        {
            if (await controller.CancelAsync(peerId, transferId))
            {
                cancelled++;
                continue;
            }
            activeOutgoingTransfers.Remove(transferId);
            DeleteEphemeralTransferFile(transferId);
        }
        TransportStatusTextBlock.Text = cancelled == 0 ? "文件：没有正在进行的发送" : $"文件：已取消 {cancelled} 个发送";
    }

    private void DeleteEphemeralTransferFile(Guid transferId)
    {
        if (!ephemeralTransferFiles.Remove(transferId, out string? path)) return;
        try
        {
            File.Delete(path);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Left for the user; the screenshots folder is theirs to tidy.
        }
    }

    /// <summary>One window per transfer, updated in place; it leaves the table when it closes.</summary>
    private void ShowTransferProgress(FileTransferStatus status)
    {
        if (transferProgressWindows.TryGetValue(status.TransferId, out FileTransferProgressWindow? window))
        {
            window.Update(status);
            return;
        }
        window = new FileTransferProgressWindow(this, status);
        transferProgressWindows[status.TransferId] = window;
        window.Closed += (_, _) => transferProgressWindows.Remove(status.TransferId);
        window.Show();
    }

    private void CloseTransferProgressWindows()
    {
        foreach (FileTransferProgressWindow window in transferProgressWindows.Values.ToArray()) window.Close();
        transferProgressWindows.Clear();
    }

    /// <summary>
    /// Gives the coordinator and the device page the peers and portals now in loadedSettings. The
    /// page is rebuilt only when asked (a peer record was removed) and it holds no unsaved edits;
    /// otherwise it takes the new snapshot and peer names in place.
    /// </summary>
    private void RebuildPeerTopology(bool rebuildImmediately)
    {
        coordinator?.ApplyPeerConfiguration(loadedSettings.Peers, loadedSettings.Portals);
        if (rebuildImmediately && deviceWorkspace?.HasPendingChanges != true)
        {
            ReloadPairedWorkspace();
        }
        else
        {
            deviceWorkspace?.UpdateSettingsSnapshot(loadedSettings);
            foreach (PeerSettings peer in loadedSettings.Peers)
                deviceWorkspace?.ApplyPeerMetadata(peer.Id, peer.DisplayName, peer.Host);
        }
        RefreshPeerConnectionStatus();
    }

    /// <summary>
    /// Takes the peers that are gone from loadedSettings (such as a removed record of this device)
    /// out of the running session, so their pinned identities stop connecting. The hubs let go in
    /// the background.
    /// </summary>
    private void RetireUnavailableCatalogCredentials()
    {
        Guid[] retired = peerTransportStatuses.Keys
            .Where(id => loadedSettings.Peers.All(peer => peer.Id != id))
            .ToArray();
        foreach (Guid peerId in retired)
        {
            clipboardController?.RemovePeer(peerId);
            fileClipboardController?.RemovePeer(peerId);
            fileTransferController?.RemovePeer(peerId);
            peerTransportStatuses.Remove(peerId);
            connectionStatus.RemovePeer(peerId);
            dataConnectionStatus.RemovePeer(peerId);
            if (transportHub is { } hub) DispatchGuarded("移除失效设备", () => hub.RemovePeerAsync(peerId));
            if (dataHub is { } data) DispatchGuarded("移除失效设备", () => data.RemovePeerAsync(peerId));
        }
    }

    // The coordinator's topology updates go to the fuller of the two handlers, which takes the
    // settings gate and breaks ties by remote device id.
    private void Coordinator_PortalRevisionReceived(Guid peerId, EdgeSide localEdge, long revision) =>
        DispatchGuarded("拓扑自动保存", () => SynchronizeCurrentPortalRevisionAsync(peerId, revision, localEdge));

    private void Coordinator_StateChanged(ControlState state)
    {
        diagnostics.RecordControl(state);
        Dispatcher.BeginInvoke(() =>
        {
            string? peer = coordinator?.ActiveOutgoingPeerId is { } id
                ? loadedSettings.Peers.FirstOrDefault(candidate => candidate.Id == id)?.DisplayName
                : null;
            ControlStatusTextBlock.Text = state switch
            {
                ControlState.Local => "输入：本机",
                ControlState.RemotePending => "输入：正在切换到远端……",
                ControlState.Remote => "输入：正在控制 " + (peer ?? "远端电脑"),
                ControlState.Recovering => "输入：正在返回本机……",
                _ => "输入：已停止"
            };
            UpdateCommandActionState();
        });
    }

    private void Coordinator_InputFaulted(string description)
    {
        diagnostics.RecordAction("InputFault", false);
        Dispatcher.BeginInvoke(() => TransportStatusTextBlock.Text = "输入：" + description);
    }

    private void Coordinator_BroadcastStateChanged(bool active) =>
        Dispatcher.BeginInvoke(() =>
        {
            ControlStatusTextBlock.Text = active ? "输入：正在广播到已连接的电脑" : "输入：本机";
            UpdateCommandActionState();
        });

    /// <summary>
    /// The request passed the coordinator's LockRemote check; the lock queued here still runs only
    /// if that coordinator is the active one and the peer keeps the grant.
    /// </summary>
    private void Coordinator_RemoteLockRequested(Guid peerId)
    {
        diagnostics.RecordAction("RemoteLockRequested");
        InputCoordinator? origin = coordinator;
        Dispatcher.BeginInvoke(() =>
        {
            if (origin is null || !InputCoordinator.AllowsQueuedRemoteLock(coordinator, origin, peerId)) return;
            if (!NativeMethods.LockWorkStation())
                Coordinator_InputFaulted($"无法锁定本机（Win32 {Marshal.GetLastWin32Error()}）。");
        });
    }

    /// <summary>
    /// While a peer controls this computer the display and the system stay awake, if the settings
    /// ask for it; Continuous alone clears that when control ends. The request belongs to the
    /// calling thread, so it is made on the UI thread, where it is also cleared on stop.
    /// </summary>
    private void Coordinator_IncomingControlStateChanged(bool controlled) =>
        Dispatcher.BeginInvoke(() =>
        {
            NativeMethods.SetThreadExecutionState(controlled && loadedSettings.PreventDisplaySleepWhileControlled
                ? ExecutionState.Continuous | ExecutionState.DisplayRequired | ExecutionState.SystemRequired
                : ExecutionState.Continuous);
            ControlStatusTextBlock.Text = controlled ? "输入：远端电脑正在控制本机" : "输入：本机";
        });

    /// <summary>
    /// A left press may start a file drag, so the Explorer selection under it is read ahead; only
    /// while files can be sent.
    /// </summary>
    private void Coordinator_FileDragSourceCandidateStarted(nint sourceWindow) =>
        Dispatcher.BeginInvoke(() =>
        {
            if (fileTransferController is null) return;
            diagnostics.RecordFileDrag(FileDragDiagnosticStage.SourceCandidateStarted);
            prefetchedFileDragSourceWindow = sourceWindow;
            prefetchedFileDragPaths = ExplorerFileDragResolver.GetSelectedPathsAsync(sourceWindow);
        });

    /// <summary>
    /// A drag with files reached a peer's edge: the drag moves over with the number of items, or
    /// the attempt is turned down when there is nothing to send.
    /// </summary>
    private void Coordinator_FileDragEdgeRequested(Guid peerId, int attemptGeneration)
    {
        diagnostics.RecordFileDrag(FileDragDiagnosticStage.EdgeRequested, peerId);
        DispatchGuarded("跨屏拖放文件", async () =>
        {
            InputCoordinator? current = coordinator;
            if (current is null) return;
            IReadOnlyList<string> paths = [];
            try
            {
                paths = await DragDropMethods.DrainFileDragPathsAsync(this, prefetchedFileDragPaths, prefetchedFileDragSourceWindow);
            }
            catch (Exception exception)
            {
                TransportStatusTextBlock.Text = "文件：无法读取拖动的文件：" + exception.Message;
            }
            if (!ReferenceEquals(coordinator, current)) return;
            if (fileTransferController is null || paths.Count == 0
                || !current.TryStartFileDrag(peerId, attemptGeneration, paths.Count, out int generation))
            {
                current.RejectFileDragEdgeAttempt(peerId, attemptGeneration);
                return;
            }
            pendingFileDrag = new PendingFileDrag(peerId, generation, paths);
        });
    }

    /// <summary>
    /// The peer under a drag from this computer asks for its files: the selection is sent with the
    /// transfer id both sides derive from the drag, which the peer matches to its drop folder.
    /// </summary>
    private void Coordinator_ReverseFileDragRequested(ReverseFileDragRequest request) =>
        DispatchGuarded("反向拖放文件", async () =>
        {
            InputCoordinator? current = coordinator;
            if (current is null || !current.IsCurrentReverseFileDragRequest(request)) return;
            IReadOnlyList<string> paths = fileTransferController is null ? [] : await ExplorerFileDragResolver.GetSelectedPathsAsync();
            if (!ReferenceEquals(coordinator, current)) return;
            if (paths.Count == 0 || !current.CompleteReverseFileDragProbe(request, paths.Count))
            {
                current.RejectReverseFileDragProbe(request);
                return;
            }
            pendingFileDrag = new PendingFileDrag(request.PeerId, request.Generation, paths);
        });

    private void Coordinator_FileDragReady(Guid peerId, int generation, bool accepted)
    {
        diagnostics.RecordFileDrag(FileDragDiagnosticStage.Ready, peerId);
        DispatchGuarded("跨屏发送文件", async () =>
        {
            if (pendingFileDrag is not { } drag || drag.PeerId != peerId || drag.Generation != generation) return;
            pendingFileDrag = null;
            if (!accepted)
            {
                TransportStatusTextBlock.Text = "文件：对方电脑未接收拖放的文件";
                return;
            }
            if (fileTransferController is { } controller && controller.TryDeriveDragTransferId(generation, out Guid transferId))
                await SendSelectedPathsAsync(drag.Paths, peerId, transferId);
        });
    }

    /// <summary>A peer drags files over this screen: a badge with the count follows the pointer.</summary>
    private void Coordinator_IncomingFileDragStateChanged(bool active, int itemCount) =>
        Dispatcher.BeginInvoke(() =>
        {
            if (active)
            {
                fileDragIndicator?.Close();
                fileDragIndicator = new FileDragIndicatorWindow();
                fileDragIndicator.ShowForDrag(itemCount);
            }
            else if (fileDragIndicator is { IsVisible: true } indicator)
            {
                indicator.HideForDrag();
            }
        });
}
