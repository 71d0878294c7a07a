/*
 * Implements the main window's user and system actions: locking this and authorized remote
 * computers, forcing reconnects, exporting diagnostics, capturing a screen region and sending it
 * as an image or a file, auto-saving device edits, tray and window visibility, and reacting to
 * power, session, display and network events. Device edits run as a gated transaction that builds
 * a candidate, persists it, applies it at runtime, and rolls back both the file and the runtime if
 * any step throws. Power resume and network changes feed a debounced reconnect that can restart
 * discovery and reconnects both the transport hub and the data hub.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Threading;
using ZalroLia.Core.Configuration;
using ZalroLia.Core.DataTransfer;
using ZalroLia.Core.Networking;
using ZalroLia.Core.Protocol;
using ZalroLia.Core.Transport;
using ZalroLia.Windows.ClipboardSync;
using ZalroLia.Windows.Configuration;
using ZalroLia.Windows.Input;
using ZalroLia.Windows.Interop;
using ZalroLia.Windows.Networking;
using ZalroLia.Windows.SystemIntegration;

namespace ZalroLia.Windows;

public partial class MainWindow
{
    /// <summary>
    /// LockScope yields two flags: Local locks only this machine, Remote only peers, and
    /// LocalAndRemote both. The confirmation defaults to No, so dismissing it locks nothing.
    /// </summary>
    private void LockAuthorizedPeers() {
        var lockLocal = loadedSettings.LockScope is LockScope.Local or LockScope.LocalAndRemote;
        var lockRemote = loadedSettings.LockScope is LockScope.Remote or LockScope.LocalAndRemote;
        // The default arm covers Remote and any other enum value, so the wording names remote
        // computers only.
        var scope = loadedSettings.LockScope switch {
            LockScope.Local => "本机",
            LockScope.LocalAndRemote => "本机及所有已连接且授权的远端电脑",
            _ => "所有已连接且授予“远程锁定”权限的电脑"
        };
        var confirm = MessageBox.Show(this,
            $"确定锁定{scope}吗？",
            "锁定电脑", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
        if (confirm != MessageBoxResult.Yes) {
            return;
        }
        // Only the coordinator can reach peers and it returns how many lock requests it sent.
        // Without a coordinator the count is 0, so the status reports that no eligible computer
        // exists.
        var remoteCount = lockRemote && coordinator is not null
            ? coordinator.LockAuthorizedPeers()
            : 0;
        TransportStatusTextBlock.Text = remoteCount > 0
            ? $"控制：已向 {remoteCount} 台电脑发送锁定请求"
            : lockRemote ? "控制：没有已连接且允许远程锁定的电脑" : "控制：正在锁定本机";
        // LockWorkStation returns false on failure; the Win32 error code is put in the message
        // sent through Coordinator_InputFaulted.
        if (lockLocal && !NativeMethods.LockWorkStation()) {
            Coordinator_InputFaulted($"无法锁定本机（Win32 {Marshal.GetLastWin32Error()}）。");
        }
    }

    private async void CaptureScreenButton_Click(object sender, RoutedEventArgs e) {
        await CaptureAndSendScreenAsync();
    }

    private async void ReconnectButton_Click(object sender, RoutedEventArgs e) {
        await ForceReconnectAsync();
    }

    /// <summary>
    /// Returns at once when no transport hub exists. Control goes back to the local machine before
    /// links drop, then both hubs reconnect concurrently.
    /// </summary>
    private async Task ForceReconnectAsync() {
        var hub = transportHub;
        if (hub is null) {
            return;
        }
        coordinator?.ReturnToLocal();
        TransportStatusTextBlock.Text = "网络：正在强制重连全部设备……";
        // A missing data hub is replaced by a completed task so WhenAll still waits only on the
        // transport hub.
        await Task.WhenAll(hub.ReconnectAllAsync(), dataHub?.ReconnectAllAsync() ?? Task.CompletedTask);
        diagnostics.RecordAction("Reconnect", success: true);
    }

    /// <summary>
    /// The default file name carries the local time to the second. Export errors are caught and
    /// shown here because this async void handler has no caller to pass them to.
    /// </summary>
    private async void ExportDiagnosticsButton_Click(object sender, RoutedEventArgs e) {
        var dialog = new Microsoft.Win32.SaveFileDialog {
            Title = "导出 桌跃 · ZalroLia 诊断",
            Filter = "JSON 诊断文件 (*.json)|*.json",
            DefaultExt = ".json",
            AddExtension = true,
            FileName = $"ZalroLia-Diagnostics-{DateTime.Now:yyyyMMdd-HHmmss}.json"
        };
        if (dialog.ShowDialog(this) != true) {
            return;
        }
        try {
            await diagnostics.ExportAsync(dialog.FileName, loadedSettings);
            TransportStatusTextBlock.Text = "诊断：已导出（不含按键、剪贴板正文和配对码）";
        } catch (Exception exc) {
            MessageBox.Show(this, exc.Message, "导出诊断失败",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Sends a capture as a clipboard image when a clipboard controller and an image-capable peer
    /// exist, or as a file when a file target exists. The selection window gets both flags and
    /// returns the chosen output kind. The window is moved off-screen and hidden during capture and
    /// restored in finally, whatever the outcome.
    /// </summary>
    private async Task CaptureAndSendScreenAsync() {
        var clipboard = clipboardController;
        var canSendImage = clipboard is not null && ResolveScreenshotImageTarget() is not null;
        var canSendFile = ResolveFileTarget(dataHub) is not null;
        // For example, with no image-capable peer but a file target, canSendImage is false and
        // canSendFile true, so capture goes ahead offering only file output. The capturingScreen
        // check drops a second request while one is running.
        if ((!canSendImage && !canSendFile) || capturingScreen) {
            return;
        }
        // The flag is set before the first await so a repeated click during selection hits the
        // guard above.
        capturingScreen = true;
        UpdateCommandActionState();
        TransportStatusTextBlock.Text = "截图：框选区域或单击自动识别窗口，按 Esc 取消";
        // Records whether the window was visible; a window already hidden to the tray is neither
        // moved nor shown afterwards.
        var restoreWindow = IsVisible;
        var captureWindowHandle = IntPtr.Zero;
        var captureWindowBounds = default(NativeMethods.RECT);
        try {
            if (restoreWindow) {
                captureWindowHandle = new WindowInteropHelper(this).Handle;
                // The bounds are read before moving so the window can return to the same spot.
                NativeMethods.GetWindowRect(captureWindowHandle, out captureWindowBounds);
                await HideForScreenCaptureAsync(captureWindowHandle);
            }
            var source = await ScreenCaptureService.CaptureVirtualDesktopImageAsync();
            var edit = ScreenshotRegionSelectionWindow.Edit(
                source, canSendImage, canSendFile);
            // A null edit is treated as the user cancelling the selection.
            if (edit is null) {
                TransportStatusTextBlock.Text = "截图：已取消";
                return;
            }
            var capture = edit.Capture;
            PeerSettings? target;
            if (edit.Output == ScreenshotOutputKind.File) {
                // The window comes back before the target chooser opens, because that choice is
                // interactive. Clearing restoreWindow stops finally from restoring it a second
                // time.
                if (restoreWindow) {
                    RestoreScreenCaptureWindowPosition(captureWindowHandle, captureWindowBounds);
                    Show();
                    Activate();
                    restoreWindow = false;
                }
                target = await ChooseFileTargetAsync(dataHub);
                if (target is null) {
                    TransportStatusTextBlock.Text = "截图：已取消发送";
                    return;
                }
                var screenshotDirectory = Path.Combine(UserDataStorage.DirectoryPath, "Screenshots");
                Directory.CreateDirectory(screenshotDirectory);
                var path = Path.Combine(
                    screenshotDirectory,
                    $"ZalroLia-{DateTime.Now:yyyyMMdd-HHmmss-fff}.png");
                await File.WriteAllBytesAsync(path, capture.PngBytes);
                var batchId = Guid.NewGuid();
                // Each screenshot is sent as a one-path batch under a new batch id. The status
                // changes only when the send reports success.
                if (await SendSelectedPathsAsync(new[] { path }, target.Id, batchId, path)) {
                    TransportStatusTextBlock.Text = $"截图：正以文件形式发送到 {target.DisplayName}";
                }
            } else {
                // The image target is resolved again because peers may have disconnected while the
                // user was selecting. Any failure becomes an exception so it reaches the shared
                // error dialog.
                target = ResolveScreenshotImageTarget();
                if (target is null || clipboard is null ||
                    !await clipboard.SendClipboardContentAsync(
                        target.Id, capture.ToClipboardContent())) {
                    throw new InvalidOperationException("目标设备已断开或撤销图片接收权限。");
                }
                TransportStatusTextBlock.Text = $"截图：已作为图片发送到 {target.DisplayName}";
            }
        } catch (Exception exc) {
            MessageBox.Show(this, exc.Message, "截图发送失败",
                MessageBoxButton.OK, MessageBoxImage.Error);
        } finally {
            if (restoreWindow) {
                RestoreScreenCaptureWindowPosition(captureWindowHandle, captureWindowBounds);
                Show();
                Activate();
            }
            capturingScreen = false;
            UpdateCommandActionState();
        }
    }

    /// <summary>
    /// Moves the window 64 px past the bottom-right corner of the virtual screen, without resizing,
    /// activating or changing z-order, then hides it. For a virtual screen with right 3840 and
    /// bottom 1080 it lands at (3904, 1144). A Render-priority dispatcher pass plus DwmFlush calls
    /// around an 80 ms delay let the hidden window leave the composed desktop before capture.
    /// </summary>
    private async Task HideForScreenCaptureAsync(
        IntPtr windowHandle = default) {
        if (windowHandle == IntPtr.Zero) {
            windowHandle = new WindowInteropHelper(this).Handle;
        }
        var screen = System.Windows.Forms.SystemInformation.VirtualScreen;
        NativeMethods.SetWindowPos(windowHandle, IntPtr.Zero,
            screen.Right + 64, screen.Bottom + 64,
            0, 0, NativeMethods.SwpNoSize | NativeMethods.SwpNoZOrder |
            NativeMethods.SwpNoActivate);
        Hide();
        await Dispatcher.InvokeAsync(static () => { }, DispatcherPriority.Render);
        NativeMethods.DwmFlush();
        await Task.Delay(80);
        NativeMethods.DwmFlush();
    }

    /// <summary>
    /// Only the position is restored, because SwpNoSize keeps the current size. A zero handle means
    /// the window was not visible and is left alone.
    /// </summary>
    private static void RestoreScreenCaptureWindowPosition(
        IntPtr windowHandle,
        NativeMethods.RECT bounds) {
        if (windowHandle == IntPtr.Zero) {
            return;
        }
        NativeMethods.SetWindowPos(windowHandle, IntPtr.Zero,
            bounds.Left, bounds.Top, 0, 0,
            NativeMethods.SwpNoSize | NativeMethods.SwpNoZOrder |
            NativeMethods.SwpNoActivate);
    }

    /// <summary>
    /// Eligible peers are enabled, hold SendClipboardImage and are connected on the data hub. With
    /// no data hub the comparison to true fails, so the result is null.
    /// </summary>
    private PeerSettings? ResolveScreenshotImageTarget() {
        var hub = dataHub;
        var connected = loadedSettings.Peers.Where(peer =>
            peer.Enabled && peer.Permissions.HasFlag(PeerPermissions.SendClipboardImage) &&
            hub?.IsConnected(peer.Id) == true).ToArray();
        // Preference order is the active outgoing peer, then the last hotkey peer, then the first
        // eligible peer. For example, if the active peer lacks image permission, the first
        // eligible peer is chosen.
        var preferredId = coordinator?.ActiveOutgoingPeerId ?? lastHotkeyPeerId;
        return connected.FirstOrDefault(peer => peer.Id == preferredId) ??
            connected.FirstOrDefault();
    }

    /// <summary>
    /// Works synchronously and returns a completed task to fit a Task-returning signature.
    /// </summary>
    private Task OpenDeviceManagerAsync() {
        ShowMainWindow();
        DeviceWorkspaceHost.BringIntoView();
        return Task.CompletedTask;
    }

    /// <summary>
    /// The applyingDeviceSettings flag drops requests that arrive while an apply runs. Failures,
    /// including aggregated rollback failures, are reported to the editor and status bar rather
    /// than rethrown from this async void handler.
    /// </summary>
    private async void DeviceWorkspace_ApplyRequested(object? sender, EventArgs e) {
        if (sender is not DeviceWorkspaceControl editor || applyingDeviceSettings) {
            return;
        }
        applyingDeviceSettings = true;
        try {
            await ApplyDeviceWorkspaceAsync(editor);
        } catch (Exception exc) {
            editor.FailApply("自动保存失败，编辑内容已保留");
            TransportStatusTextBlock.Text = $"设备自动保存失败：{exc.Message}";
            diagnostics.RecordAction("DeviceAutoApply", success: false);
        } finally {
            applyingDeviceSettings = false;
        }
    }

    /// <summary>
    /// Builds a candidate from the editor, normalizes it, stops the session if the change needs a
    /// restart, persists the candidate, then applies it at runtime. On failure it restores the
    /// previous settings in memory, on disk and at runtime, according to how far the apply got.
    /// </summary>
    private async Task ApplyDeviceWorkspaceAsync(DeviceWorkspaceControl editor) {
        // The generation is read before awaiting so CompleteApply can match this result to the
        // request that started it.
        var applyGeneration = editor.AutoApplyRequestedGeneration;
        var editedPeers = editor.AutoApplyPeers
            .Select(SettingsSnapshot.Capture).ToList();
        var editedPortals = editor.AutoApplyPortals
            .Select(SettingsSnapshot.Capture).ToList();
        var revokedIds = editor.RevokedIdentityPeerIds.ToHashSet();
        // The gate serializes settings mutations and is released in finally on every path.
        await settingsMutationGate.WaitAsync();
        var previous = SettingsSnapshot.Capture(loadedSettings);
        // These flags record how far the apply progressed; the catch block uses them to choose the
        // rollback.
        var restartSharing = transportHub is not null;
        var candidatePersisted = false;
        var requiresRestart = false;
        var sharingStopped = false;
        var runtimeApplyAttempted = false;
        // Starts as an empty change set so the variable is assigned even if an exception occurs
        // before the real diff.
        var peerChanges = PeerChangeSet.Between(
            Array.Empty<PeerSettings>(), Array.Empty<PeerSettings>());
        try {
            var candidate = SettingsSnapshot.Capture(previous);
            // Revoked peers are dropped here so they cannot reconnect or keep exercising
            // their topology while the unrelated edits are saved.
            editedPeers.RemoveAll(peer => revokedIds.Contains(peer.Id));
            foreach (var editedPeer in editedPeers) {
                var oldPeer = previous.Peers.FirstOrDefault(peer => peer.Id == editedPeer.Id);
                if (oldPeer is not null) {
                    // Permissions are assigned separately; the device save must never overwrite them.
                    editedPeer.Permissions = oldPeer.Permissions;
                }
                // If an edit drops the remote device id of an existing peer, its pairing identity
                // is carried over: device id, certificate fingerprint and approval.
                if (oldPeer is not null &&
                    !revokedIds.Contains(editedPeer.Id) &&
                    oldPeer.RemoteDeviceId.HasValue &&
                    !editedPeer.RemoteDeviceId.HasValue) {
                    editedPeer.RemoteDeviceId = oldPeer.RemoteDeviceId;
                    editedPeer.RemoteCertificateFingerprint = oldPeer.RemoteCertificateFingerprint;
                    editedPeer.CertificatePairingApproved = oldPeer.CertificatePairingApproved;
                }
            }
            editedPortals.RemoveAll(portal => revokedIds.Contains(portal.TargetPeerId));
            // DefaultIfEmpty makes the base revision 0 when no portals exist.
            var nextRevision = NextTopologyRevision(
                previous.Portals.Select(portal => portal.Revision).DefaultIfEmpty().Max());
            foreach (var editedPortal in editedPortals) {
                var oldPortal = previous.Portals.FirstOrDefault(
                    portal => portal.TargetPeerId == editedPortal.TargetPeerId);
                // Portals are matched by target peer. One whose placement is unchanged keeps its
                // revision, while a moved or new one takes nextRevision.
                editedPortal.Revision = oldPortal is not null &&
                    HasSamePlacement(oldPortal, editedPortal)
                    ? oldPortal.Revision
                    : nextRevision;
            }
            candidate.Peers = editedPeers;
            candidate.Portals = editedPortals;
            // The legacy single host follows the first peer and becomes empty when no peers
            // remain.
            candidate.PeerHost = editedPeers.FirstOrDefault()?.Host ?? string.Empty;
            candidate = SettingsNormalizer.Normalize(candidate);
            requiresRestart = DeviceConfigurationChangePolicy.RequiresSessionRestart(previous, candidate);
            peerChanges = PeerChangeSet.Between(previous.Peers, candidate.Peers);
            // The session is stopped before saving only when it was running and the change
            // requires a restart.
            if (restartSharing && requiresRestart) {
                // Destroy the old network identity before publishing the new configuration.
                await StopSessionAsync();
                sharingStopped = true;
            }
            await SaveSettingsAsync(candidate);
            candidatePersisted = true;
            // Persistence precedes every runtime mutation, so a later exception cannot leave
            // split-brain state.
            loadedSettings = candidate;
            ApplyDeviceQuickSettings(candidate);
            RefreshPeerConnectionStatus();
            if (requiresRestart) {
                await RestartDiscoveryAsync();
                ConfigureHotkeys();
                if (restartSharing) {
                    await StartSessionAsync(true, candidate);
                }
            } else {
                // Marked only when peers actually changed, which later decides whether rollback
                // must restart the whole session.
                runtimeApplyAttempted = peerChanges.HasChanges;
                await ApplyPeerRuntimeConfigurationAsync(candidate, peerChanges);
                // Saving is another delivery opportunity after an acknowledgement timeout.
                foreach (var relation in candidate.Peers.Where(peer => peer.Enabled)) {
                    coordinator?.TrySynchronizeTopology(relation.Id);
                }
            }
            TransportStatusTextBlock.Text = $"设备：已保存 {loadedSettings.Peers.Count} 台电脑";
            editor.CompleteApply(loadedSettings, "设备与位置已自动保存并生效", applyGeneration);
        } catch (Exception applyFailure) {
            // In-memory settings are reverted first. The file is rewritten only if the candidate
            // was saved. A full stop and restart with the previous settings runs when sharing was
            // stopped, when a restart was needed, or when runtime changes were attempted;
            // otherwise only the coordinator is reconfigured.
            loadedSettings = previous;
            ApplyDeviceQuickSettings(previous);
            Exception? rollbackFailure = null;
            try {
                if (candidatePersisted) {
                    await SaveSettingsAsync(previous);
                }
                if (sharingStopped ||
                    (candidatePersisted && requiresRestart) ||
                    (candidatePersisted && runtimeApplyAttempted)) {
                    if (transportHub is not null) {
                        await StopSessionAsync();
                    }
                    await RestartDiscoveryAsync();
                    ConfigureHotkeys();
                    if (restartSharing) {
                        await StartSessionAsync(true, previous);
                    }
                } else if (candidatePersisted) {
                    coordinator?.ApplyPeerConfiguration(previous.Peers, previous.Portals);
                    foreach (var relation in previous.Peers.Where(peer => peer.Enabled)) {
                        coordinator?.TrySynchronizeTopology(relation.Id);
                    }
                }
            } catch (Exception rollbackException) {
                rollbackFailure = rollbackException;
            }
            // The editor keeps its edits in both failure cases. A rollback failure is combined
            // with the original error; otherwise the original is rethrown.
            editor.FailApply("自动保存失败，原配置已恢复；编辑内容保留，请修正后重试");
            if (rollbackFailure is not null) {
                throw new AggregateException("应用失败且原运行状态恢复失败。",
                    applyFailure, rollbackFailure);
            }
            throw;
        } finally {
            settingsMutationGate.Release();
        }
    }

    /// <summary>
    /// Creates the tray once. Its events are raised outside this method, so handlers go through the
    /// Dispatcher. The initial indicator is on when the transport hub reports any connected peer.
    /// </summary>
    private void ConfigureTray() {
        if (trayController is not null) {
            return;
        }
        trayController = new TrayController(true);
        trayController.ShowRequested += () => Dispatcher.BeginInvoke(ShowMainWindow);
        trayController.ExitRequested += () => Dispatcher.BeginInvoke(() => {
            exitRequested = true;
            ShowMainWindow();
            Close();
        });
        trayController.UpdateConnection((transportHub?.ConnectedPeerIds.Count ?? 0) > 0);
    }

    /// <summary>
    /// The pending alert is cleared before the dialog opens, so it is shown at most once.
    /// </summary>
    private void ShowMainWindow() {
        Show();
        if (WindowState == WindowState.Minimized) {
            WindowState = WindowState.Normal;
        }
        Activate();
        if (pendingSettingsAlert is { } alert) {
            pendingSettingsAlert = null;
            MessageBox.Show(this, alert, "配置加载", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Hiding is queued with BeginInvoke rather than done inside the state-change notification.
    /// </summary>
    private void MainWindow_StateChanged(object? sender, EventArgs e) {
        if (WindowState == WindowState.Minimized && loadedSettings.MinimizeToTray) {
            Dispatcher.BeginInvoke(Hide);
        }
    }

    /// <summary>
    /// The flag makes repeat calls harmless; DisposeSystemIntegration detaches the same handlers.
    /// </summary>
    private void SubscribeSystemEvents() {
        if (systemEventsSubscribed) {
            return;
        }
        Microsoft.Win32.SystemEvents.PowerModeChanged += SystemEvents_PowerModeChanged;
        Microsoft.Win32.SystemEvents.SessionSwitch += SystemEvents_SessionSwitch;
        Microsoft.Win32.SystemEvents.DisplaySettingsChanged += SystemEvents_DisplaySettingsChanged;
        NetworkChange.NetworkAddressChanged += NetworkChange_NetworkAddressChanged;
        systemEventsSubscribed = true;
    }

    /// <summary>
    /// Disconnect, logoff and lock count as locked; connect, logon and unlock as unlocked. Any
    /// other reason leaves the state unchanged.
    /// </summary>
    private void SystemEvents_SessionSwitch(
        object sender,
        Microsoft.Win32.SessionSwitchEventArgs e) {
        switch (e.Reason) {
            case Microsoft.Win32.SessionSwitchReason.ConsoleDisconnect:
            case Microsoft.Win32.SessionSwitchReason.RemoteDisconnect:
            case Microsoft.Win32.SessionSwitchReason.SessionLogoff:
            case Microsoft.Win32.SessionSwitchReason.SessionLock:
                DesktopContext.SetSessionLocked(true);
                diagnostics.RecordAction("SecureDesktopEntered");
                break;
            case Microsoft.Win32.SessionSwitchReason.ConsoleConnect:
            case Microsoft.Win32.SessionSwitchReason.RemoteConnect:
            case Microsoft.Win32.SessionSwitchReason.SessionLogon:
            case Microsoft.Win32.SessionSwitchReason.SessionUnlock:
                DesktopContext.SetSessionLocked(false);
                diagnostics.RecordAction("SecureDesktopExited");
                break;
        }
    }

    /// <summary>
    /// Before suspend, control returns to the local machine on the UI thread. Resume schedules a
    /// reconnect, and other power modes are ignored.
    /// </summary>
    private void SystemEvents_PowerModeChanged(
        object? sender,
        Microsoft.Win32.PowerModeChangedEventArgs e) {
        if (e.Mode == Microsoft.Win32.PowerModes.Suspend) {
            Dispatcher.BeginInvoke(() => {
                coordinator?.ReturnToLocal();
                diagnostics.RecordAction("SystemSuspendRecovery");
            });
            return;
        }
        if (e.Mode == Microsoft.Win32.PowerModes.Resume) {
            ScheduleSystemReconnect("系统唤醒");
        }
    }

    private void NetworkChange_NetworkAddressChanged(object? sender, EventArgs e) {
        ScheduleSystemReconnect("网络地址变化");
    }

    private void SystemEvents_DisplaySettingsChanged(object? sender, EventArgs e) {
        Dispatcher.BeginInvoke(() => coordinator?.RefreshDisplays());
    }

    /// <summary>
    /// Returns if a service already exists. Pairing and handlers are attached before Start, so no
    /// event is missed.
    /// </summary>
    private void StartDiscovery(AppSettings settings) {
        if (discoveryService is not null) {
            return;
        }
        var service = new ZalroLiaDiscoveryService(settings);
        StartInteractivePairing(settings, service);
        service.DeviceDiscovered += Discovery_DeviceDiscovered;
        service.StatusChanged += Discovery_StatusChanged;
        discoveryService = service;
        service.Start();
    }

    /// <summary>
    /// The field is cleared before StartDiscovery so its existing-service check does not skip
    /// creation. Handlers are detached before disposal so the old service cannot reach the window.
    /// </summary>
    private async Task RestartDiscoveryAsync() {
        await StopInteractivePairingAsync();
        var old = discoveryService;
        discoveryService = null;
        if (old is not null) {
            old.DeviceDiscovered -= Discovery_DeviceDiscovered;
            old.StatusChanged -= Discovery_StatusChanged;
            await old.DisposeAsync();
        }
        StartDiscovery(loadedSettings);
    }

    /// <summary>
    /// The discovered device first updates peer endpoints, then may complete pairing with a peer
    /// that shares the code.
    /// </summary>
    private void Discovery_DeviceDiscovered(DiscoveredZalroLiaDevice device) {
        diagnostics.RecordAction("DiscoveryDevice");
        DispatchGuarded("发现同码设备", () => {
            peerEndpoints?.ObserveDiscoveredDevice(loadedSettings.Peers, device);
            TryPairDiscoveredSharedCodePeer(device);
            return Task.CompletedTask;
        });
    }

    private void Discovery_StatusChanged(string description) {
        diagnostics.RecordAction("DiscoveryStatus");
        Dispatcher.BeginInvoke(
            () => ShowConnectionActivity($"发现：{description}"));
    }

    /// <summary>
    /// Debounces reconnects. Each call swaps in a new token source and cancels the previous one.
    /// For example, an address change at 0 s and a resume at 1 s cancel the first delay, so one
    /// reconnect runs at 2.5 s. A cancelled delay throws OperationCanceledException, which is
    /// swallowed.
    /// </summary>
    private void ScheduleSystemReconnect(string reason) {
        var next = new CancellationTokenSource();
        Interlocked.Exchange(ref systemReconnectDelay, next)?.Cancel();
        _ = Task.Run(async () => {
            try {
                await Task.Delay(1500, next.Token);
                if (next.IsCancellationRequested) {
                    return;
                }
                // Discovery is started when none exists or when any enabled peer has no paired
                // remote device id yet.
                if (discoveryService is null || loadedSettings.Peers.Any(peer =>
                        peer.Enabled && peer.RemoteDeviceId is null)) {
                    await Dispatcher.InvokeAsync(() => {
                        var settings = SettingsSnapshot.Capture(loadedSettings);
                        StartDiscovery(settings);
                        StartInteractivePairing(settings, discoveryService!);
                    });
                }
                // Reconnects are not awaited; each hub is skipped if a newer request cancelled
                // this one meanwhile.
                if (!next.IsCancellationRequested && transportHub is not null) {
                    _ = transportHub.ReconnectAllAsync();
                }
                if (!next.IsCancellationRequested && dataHub is not null) {
                    _ = dataHub.ReconnectAllAsync();
                }
                diagnostics.RecordAction($"{nameof(ScheduleSystemReconnect)}:{reason}");
            } catch (OperationCanceledException) {
            }
        });
    }

    /// <summary>
    /// Cancels any pending reconnect, detaches static system event handlers that would otherwise
    /// keep referencing this window, and disposes the tray. Passing only Continuous to
    /// SetThreadExecutionState clears keep-awake requests made earlier on this thread.
    /// </summary>
    private void DisposeSystemIntegration() {
        Interlocked.Exchange(ref systemReconnectDelay, null)?.Cancel();
        if (systemEventsSubscribed) {
            Microsoft.Win32.SystemEvents.PowerModeChanged -= SystemEvents_PowerModeChanged;
            Microsoft.Win32.SystemEvents.SessionSwitch -= SystemEvents_SessionSwitch;
            Microsoft.Win32.SystemEvents.DisplaySettingsChanged -= SystemEvents_DisplaySettingsChanged;
            NetworkChange.NetworkAddressChanged -= NetworkChange_NetworkAddressChanged;
            systemEventsSubscribed = false;
        }
        var tray = trayController;
        trayController = null;
        tray?.Dispose();
        NativeMethods.SetThreadExecutionState(ExecutionState.Continuous);
    }
}
