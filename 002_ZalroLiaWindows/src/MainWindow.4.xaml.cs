/*
 * Handles the main window's startup and its user-driven session, pairing-code, file-sending,
 * broadcast and lock actions. The Loaded handler reads settings and decides whether the
 * configuration can be trusted. It then builds the device workspace, tray and hotkeys, starts
 * discovery, and may start sharing or run one of the utility command-line modes. StartSessionAsync
 * wires the identity, transport hub and input coordinator in a fixed order, and tears everything
 * down again if any step throws. Start and stop clicks are serialized through settingsMutationGate
 * and read shared fields such as transportHub, coordinator, dataHub and loadedSettings. Those
 * fields are null whenever no session is running.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using ZalroLia.Core.Configuration;
using ZalroLia.Core.FileTransfer;
using ZalroLia.Core.Licensing;
using ZalroLia.Core.Networking;
using ZalroLia.Core.Session;
using ZalroLia.Core.Transport;
using ZalroLia.Windows.ClipboardSync;
using ZalroLia.Windows.Configuration;
using ZalroLia.Windows.FileTransfer;
using ZalroLia.Windows.Input;
using ZalroLia.Windows.Interop;
using ZalroLia.Windows.SystemIntegration;
using Drawing = System.Drawing;
using Forms = System.Windows.Forms;
using MessageBox = System.Windows.MessageBox;

namespace ZalroLia.Windows;

public partial class MainWindow : Window
{
    private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        InitializeOfflineLicensing();
        string[] commandLineArguments = Environment.GetCommandLineArgs();
        // The match ignores case, so "--BACKGROUND" also starts the window hidden.
        bool background = commandLineArguments.Any(
            argument => string.Equals(argument, "--background", StringComparison.OrdinalIgnoreCase));
        SettingsLoadResult loadResult = await SettingsStore.LoadAsync();
        AppSettings settings = loadResult.Settings;
        // Trust decides two things: whether sharing may start by itself and whether settings are
        // saved automatically. Only loads that are corrupted or have a failed snapshot are
        // distrusted.
        bool configurationTrusted = IsConfigurationTrustedForAutoStart(loadResult);
        bool automaticPersistence = ShouldAutoPersistSettings(configurationTrusted, commandLineArguments);
        loadedSettings = settings;
        DeviceNameTextBox.Text = settings.DeviceName;
        pairingConfigurationTrusted = IsConfigurationTrustedForAutoStart(loadResult);
        PeerHostTextBox.Text = settings.PeerHost;
        PortTextBox.Text = settings.Port.ToString(CultureInfo.InvariantCulture);
        SelectRemoteEdge(settings.RemoteEdge);
        try
        {
            // An existing encrypted pairing code is reused; a new one is generated only when none
            // is stored.
            SetPairingCode(SecureIdentityStore.LoadPairingCode() ?? GeneratePairingCode());
        }
        catch (Exception exception)
        {
            // If the stored code can't be decrypted, a fresh code replaces it. Peers that still
            // hold the old code will no longer match until they are updated.
            SetPairingCode(GeneratePairingCode());
            MessageBox.Show(
                this,
                "无法读取 Windows 加密保存的配对码，已生成新码；其他电脑也需要更新。" +
                "\n\n" + exception.Message,
                "配对码恢复失败",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
        UpdateRoleHint();
        deviceWorkspace = new DeviceWorkspaceControl(loadedSettings)
        {
            AutomaticApplyEnabled = automaticPersistence
        };
        deviceWorkspace.ApplyRequested += DeviceWorkspace_ApplyRequested;
        deviceWorkspace.PermissionsChanged += DeviceWorkspace_PermissionsChanged;
        deviceWorkspace.PairingRequested += DeviceWorkspace_PairingRequested;
        // Both delegates use null-conditional calls compared with true. Before any session exists
        // they answer false instead of throwing.
        deviceWorkspace.CanLockPeer = peerId =>
            coordinator?.CanLockPeer(peerId) == true;
        deviceWorkspace.IsPeerConnected = peerId =>
            transportHub?.IsConnected(peerId) == true;
        deviceWorkspace.LockRequested += DeviceWorkspace_LockRequested;
        DeviceWorkspaceHost.Content = deviceWorkspace;
        RefreshPeerConnectionStatus();
        ConfigureHotkeys();
        ConfigureTray();
        if (loadResult.RequiresUserAlert)
        {
            string alertMessage = SettingsStore.DescribeLoadAlert(loadResult);
            // A distrusted configuration adds the warning that neither auto-start nor auto-save
            // will happen this run, which matches automaticPersistence being false.
            if (!configurationTrusted)
            {
                alertMessage +=
                    "\n\n为避免自动覆盖现有配置，本次启动不会自动开始共享，也不会自动保存设置；请人工检查配置文件后重新保存。";
            }
            TransportStatusTextBlock.Text = loadResult.Status == SettingsLoadStatus.RecoveredFromBackup
                ? "系统：配置已从备份恢复，请检查设置"
                : "系统：配置无法读取，正在使用默认设置";
            // In background mode no dialog is shown over a hidden window. The message is kept in
            // pendingSettingsAlert, and the tray may show a hint.
            if (background)
            {
                pendingSettingsAlert = alertMessage;
                if (TrayController.ShouldShowSettingsAlertHint(background, loadResult)) { trayController?.ShowSettingsAlertHint(); }
            }
            else
            {
                MessageBox.Show(this, alertMessage, "配置加载", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
        DesktopContext.InitializeSessionState();
        SubscribeSystemEvents();
        try
        {
            // Installing and starting the secure input service runs on a worker thread so the UI
            // thread stays responsive. A failure only changes the status text and diagnostics.
            var inputService = await Task.Run(SecureInputServiceRegistration.EnsureInstalledAndRunning);
            diagnostics.RecordSecureInput(inputService);
            TransportStatusTextBlock.Text = "系统：" + inputService.Description;
        }
        catch (Exception ex)
        {
            diagnostics.RecordAction("SecureInputService", false);
            diagnostics.RecordSecureInputFailure();
            TransportStatusTextBlock.Text = "系统：登录界面输入服务不可用 — " + ex.Message;
        }
        StartDiscovery(settings);
        // Startup registration is synced with the saved setting on every launch. A failure is
        // reported in the status line and does not stop startup.
        try { StartupRegistration.SetEnabled(settings.StartWithWindows); }
        catch (Exception error) { TransportStatusTextBlock.Text = "系统：无法同步开机启动 — " + error.Message; }
        if (background)
        {
            Hide();
        }
        // This flag forces sharing on even when AutoStartSharing is off. Trust and the absence of
        // utility arguments are still required.
        bool resumeSharingAfterIdentityReload = commandLineArguments.Contains("--resume-sharing-after-identity-reload");
        // This is an else-if chain, so at most one of auto-start or the utility modes runs. Any
        // utility argument makes ShouldAutoStartSharing return false, which is what lets the later
        // branches be reached.
        if (ShouldAutoStartSharing(
            settings.AutoStartSharing || resumeSharingAfterIdentityReload,
            commandLineArguments,
            configurationTrusted))
        {
            await StartSessionAsync();
        }
        else if ((!background &&
                commandLineArguments.Any(argument => string.Equals(
                    argument,
                    "--capture-device-manager",
                    StringComparison.OrdinalIgnoreCase))))
        {
            // The device manager is opened only in foreground runs. BeginInvoke queues it to run
            // after this handler has yielded.
            Dispatcher.BeginInvoke(async () => await OpenDeviceManagerAsync());
        }
        else if (commandLineArguments.Any(argument => string.Equals(
            argument,
            "--capture-transfer-progress",
            StringComparison.OrdinalIgnoreCase)))
        {
            // Guid.Empty is used as the peer id when no peers are configured.
            Guid peerId = loadedSettings.Peers.FirstOrDefault()?.Id ?? Guid.Empty;
            Guid transferId = Guid.NewGuid();
            Dispatcher.BeginInvoke(async () =>
            {
                // The progress view is shown at 32,000,000 of 100,000,000 bytes (32%) and, 350 ms
                // later, at 42,000,000 (42%), so an update to an existing transfer id can be
                // observed.
                ShowTransferProgress(new FileTransferStatus(
                    transferId, peerId, FileTransferPhase.Sending, 32_000_000L,
                    100_000_000L, "正在发送文件与文件夹…", FileTransferPurpose.Direct));
                await Task.Delay(350);
                ShowTransferProgress(new FileTransferStatus(
                    transferId, peerId, FileTransferPhase.Sending, 42_000_000L,
                    100_000_000L, "正在发送文件与文件夹…", FileTransferPurpose.Direct));
            });
        }
        else if (commandLineArguments.Any(argument => string.Equals(
            argument,
            "--capture-screenshot-editor",
            StringComparison.OrdinalIgnoreCase)))
        {
            Dispatcher.BeginInvoke(async () =>
            {
                // The window is hidden before the virtual desktop is captured. The editor then
                // opens in preview-only mode with a sample image, and the application shuts down
                // once Edit returns.
                await HideForScreenCaptureAsync(0);
                ScreenshotRegionSelectionWindow.Edit(await ScreenCaptureService.CaptureVirtualDesktopImageAsync(),
                    previewOnly: true, useSampleImage: true);
                Application.Current.Shutdown();
            });
        }
        else if (commandLineArguments.Any(argument => string.Equals(
            argument,
            "--validate-transfer-progress-close",
            StringComparison.OrdinalIgnoreCase)))
        {
            Guid peerId = loadedSettings.Peers.FirstOrDefault()?.Id ?? Guid.Empty;
            // A transfer that is already complete (100 of 100) is shown so its progress window can
            // be exercised.
            Dispatcher.BeginInvoke(() => ShowTransferProgress(new FileTransferStatus(
                Guid.NewGuid(), peerId, FileTransferPhase.Completed,
                100, 100, "文件已安全保存。", FileTransferPurpose.Direct)));
        }
        // Auto-save is enabled only under the same conditions as automatic sharing, with the
        // enabled flag forced true.
        if (automaticPersistence)
        {
            EnableLocalSettingsAutoSave();
        }
        InitializeUpdateChecks(automaticPersistence);
        await OfferFirstRunDiscoveryAsync(configurationTrusted, commandLineArguments);
    }

    /// <summary>
    /// Example: a RecoveredFromBackup load with a successful snapshot is trusted. A
    /// DefaultsAfterCorruption load, or any load with SnapshotFailed set, is not. Throws on a null
    /// result.
    /// </summary>
    internal static bool IsConfigurationTrustedForAutoStart(SettingsLoadResult result)
    {
        ArgumentNullException.ThrowIfNull(result);
        return !result.SnapshotFailed &&
            result.Status != SettingsLoadStatus.DefaultsAfterCorruption;
    }

    /// <summary>
    /// Reuses the auto-start rule with enabled fixed to true. Persistence is therefore allowed
    /// exactly when the configuration is trusted and no utility argument is present.
    /// </summary>
    internal static bool ShouldAutoPersistSettings(
        bool configurationTrusted,
        IEnumerable<string> arguments) =>
        ShouldAutoStartSharing(true, arguments, configurationTrusted);

    internal static bool ShouldAutoStartSharing(
        bool enabled,
        IEnumerable<string> arguments,
        bool configurationTrusted)
    {
        ArgumentNullException.ThrowIfNull(arguments);
        string[] utilityArguments =
        {
            "--capture-device-manager",
            "--capture-transfer-progress",
            "--capture-screenshot-editor",
            "--validate-transfer-progress-close"
        };
        // Example: enabled true, trusted true, with "--Capture-Screenshot-Editor" on the command
        // line gives false, because the comparison ignores case.
        return enabled && configurationTrusted &&
            !arguments.Any(argument => utilityArguments.Contains(
                argument, StringComparer.OrdinalIgnoreCase));
    }

    private async void StartButton_Click(object sender, RoutedEventArgs e)
    {
        // Holding the gate keeps start from interleaving with stop or other settings changes. The
        // checks inside run only after the gate is acquired.
        await settingsMutationGate.WaitAsync();
        try
        {
            // A non-null transportHub means a session is already running, so a second click does
            // nothing.
            if (exitRequested || restartingForIdentity || transportHub is not null) { return; }
            await StartSessionAsync();
        }
        finally
        {
            settingsMutationGate.Release();
        }
    }

    private void MainContentScrollViewer_PreviewMouseWheel(
        object sender,
        MouseWheelEventArgs e)
    {
        // Values below one are raised to one line per notch.
        double linesPerNotch = Math.Max(1, SystemParameters.WheelScrollLines);
        const double verticalDeviceUnitsPerWpfLine = 42;
        // Delta is in multiples of 120 per wheel notch. Example: Delta 120 with 3 lines per notch
        // gives 120/120 × 3 × 42 = 126 units, and subtracting that scrolls the content up.
        double pixelsPerNotch = e.Delta / 120d * linesPerNotch * verticalDeviceUnitsPerWpfLine;
        MainContentScrollViewer.ScrollToVerticalOffset(
            MainContentScrollViewer.VerticalOffset - pixelsPerNotch);
        // Marking the event handled stops the ScrollViewer's default wheel scrolling from running
        // as well.
        e.Handled = true;
    }

    private async Task<bool> StartSessionAsync(
        bool throwOnFailure = false,
        AppSettings? settingsOverride = null)
    {
        try
        {
            // A session kept alive only for revocation handling is shut down before a new one is
            // built.
            if (managementRetainedForRevocation) { await StopSessionAsync(); }
            // Starting is refused while another input-sharing program is detected. The message
            // states that other programs are not terminated.
            if (InputSharingConflictDetector.HasConflict())
            {
                throw new InvalidOperationException(
                    "检测到当前桌面仍运行 MouseWithoutBorders，可能截获键盘/鼠标输入；" +
                    "请先退出它再启动 ZalroLia 共享。不会自动终止其他程序。");
            }
            // An override is snapshotted instead of being read from the form, so later changes to
            // the caller's object don't affect this session.
            AppSettings settings = settingsOverride is null
                ? ReadAndValidateSettings()
                : SettingsSnapshot.Capture(settingsOverride);
            SetConfigurationEnabled(false);
            TransportStatusTextBlock.Text = "正在建立本机身份……";
            // The pairing code is saved before the identity is loaded. Settings are saved only
            // after the fingerprint check has passed.
            SecureIdentityStore.SavePairingCode(settings.PairingCode);
            identity = SecureIdentityStore.LoadOrCreateIdentity(
                settings.DeviceName,
                settings.PairingCode);
            // When the loaded fingerprint differs from the persisted one, the process restarts
            // instead of continuing. False is returned without building the transport.
            if (IdentityRestartPlan.RequiresReload(
                identity.Fingerprint,
                SecureIdentityStore.ReadPersistentFingerprint()))
            {
                await RestartForPersistentIdentityAsync();
                return false;
            }
            FingerprintTextBlock.Text = FormatFingerprint(identity.Fingerprint);
            await SaveSettingsAsync(settings);
            loadedSettings = SettingsSnapshot.Capture(settings);
            // Per-peer transport status and both connection trackers are reset so that nothing
            // from a previous session carries over.
            peerTransportStatuses.Clear();
            connectionStatus.Reset();
            dataConnectionStatus.Reset();
            peerEndpoints = new PeerEndpointResolver();
            transportHub = new MultiPeerTransportHub(
                CreateRuntimeSettings(settings), identity, protectedTrustAuthority: true,
                license: licenseRuntime?.Engine is null ? null : licenseRuntime, endpointResolver: peerEndpoints);
            transportHub.StatusChanged += Transport_StatusChanged;
            transportHub.PeerLatencyMeasured += Transport_PeerLatencyMeasured;
            StartSharedCodePairing(transportHub);
            BindInputPeerEndpoints(transportHub, peerEndpoints);
            coordinator = new InputCoordinator(this, CreateRuntimeSettings(settings), transportHub);
            coordinator.StateChanged += Coordinator_StateChanged;
            coordinator.InputFaulted += Coordinator_InputFaulted;
            coordinator.BroadcastStateChanged += Coordinator_BroadcastStateChanged;
            coordinator.FileDragEdgeRequested += Coordinator_FileDragEdgeRequested;
            coordinator.FileDragSourceCandidateStarted += Coordinator_FileDragSourceCandidateStarted;
            // The lambda captures this specific coordinator instead of the field, so drop requests
            // always go to the instance that raised them. Keeping the delegate in
            // fileDropRequested keeps the exact subscribed instance available.
            InputCoordinator dropSource = coordinator;
            fileDropRequested = (peerId, generation, x, y) =>
                Coordinator_FileDragDropRequested(dropSource, peerId, generation, x, y);
            coordinator.FileDragDropRequested += fileDropRequested;
            coordinator.FileDragReady += Coordinator_FileDragReady;
            coordinator.IncomingFileDragStateChanged += Coordinator_IncomingFileDragStateChanged;
            coordinator.ReverseFileDragRequested += Coordinator_ReverseFileDragRequested;
            coordinator.RemoteLockRequested += Coordinator_RemoteLockRequested;
            coordinator.IncomingControlStateChanged +=
                Coordinator_IncomingControlStateChanged;
            coordinator.TopologyUpdateReceived += Coordinator_PortalRevisionReceived;
            // Event handlers are attached before Start, so no early status or state events are
            // missed. The transport starts, discovery restarts, and only then does the coordinator
            // begin capturing input.
            transportHub.Start();
            await RestartDiscoveryAsync();
            coordinator.Start();
            await StartDataFeaturesIfReadyAsync();
            StartButton.IsEnabled = false;
            StopButton.IsEnabled = true;
            UpdateCommandActionState();
            return true;
        }
        catch (Exception ex)
        {
            // Any failure tears down whatever was built. Discovery is restarted from the last good
            // settings, and configuration is re-enabled before the error is rethrown or shown.
            await StopSessionAsync();
            StartDiscovery(loadedSettings);
            SetConfigurationEnabled(true);
            if (throwOnFailure) { throw; }
            MessageBox.Show(ex.Message, "启动失败", MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }
    }

    private async void StopButton_Click(object sender, RoutedEventArgs e)
    {
        await settingsMutationGate.WaitAsync();
        try
        {
            // Stopping is skipped while the app is exiting or restarting for its identity.
            // Otherwise it runs even with no active session.
            if (exitRequested || restartingForIdentity) { return; }
            await StopSessionAsync();
            StartDiscovery(loadedSettings);
            SetConfigurationEnabled(true);
        }
        finally
        {
            settingsMutationGate.Release();
        }
    }

    private void GenerateCodeButton_Click(object sender, RoutedEventArgs e)
    {
        SetPairingCode(GeneratePairingCode());
        TransportStatusTextBlock.Text = "配对码：已生成新的随机配对码；请在另一台电脑同步更新。";
        // A generated code is persisted right away instead of going through the delayed
        // persistence used for typed edits.
        FlushPairingCodePersistence();
    }

    private void PairingCodeBox_PasswordChanged(object sender, RoutedEventArgs e)
    {
        // Changes raised while the two fields are being mirrored are ignored, so copying one field
        // into the other does not echo back.
        if (synchronizingPairingCode) { return; }
        SynchronizePairingCodeFields(PairingCodeBox.Password);
        SchedulePairingCodePersistence();
    }

    private void PairingCodeTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (synchronizingPairingCode) { return; }
        SynchronizePairingCodeFields(PairingCodeTextBox.Text);
        SchedulePairingCodePersistence();
    }

    private void PairingCodeVisibilityButton_Click(object sender, RoutedEventArgs e)
    {
        // The code is read from the field that is visible before the toggle. SetPairingCode then
        // writes it back so the newly visible field shows the same value.
        string code = ReadPairingCodeFromActiveField();
        showingPairingCode = !showingPairingCode;
        PairingCodeBox.Visibility = showingPairingCode
            ? Visibility.Collapsed : Visibility.Visible;
        PairingCodeTextBox.Visibility = showingPairingCode
            ? Visibility.Visible : Visibility.Collapsed;
        PairingCodeVisibilityButton.Content = showingPairingCode ? "\uE8F5" : "\uE890";
        PairingCodeVisibilityButton.ToolTip = showingPairingCode ? "隐藏配对码" : "显示配对码";
        SetPairingCode(code);
        if (showingPairingCode)
        {
            PairingCodeTextBox.Focus();
            // The caret is placed at the end so typing continues after the existing code.
            PairingCodeTextBox.CaretIndex = PairingCodeTextBox.Text.Length;
        }
    }

    private void CopyPairingCodeButton_Click(object sender, RoutedEventArgs e)
    {
        string code = ReadPairingCodeFromActiveField();
        // Only a validated, normalized code is copied. An invalid code just reports the failure
        // reason in the status line.
        if (!TryValidatePairingCode(code, out string normalizedCode, out string failure))
        {
            TransportStatusTextBlock.Text = "配对码：" + failure;
            return;
        }
        try
        {
            Clipboard.SetText(normalizedCode);
            TransportStatusTextBlock.Text = "配对码：已复制到剪贴板（不会写入日志）。";
        }
        catch (ExternalException)
        {
            TransportStatusTextBlock.Text = "配对码：复制失败，请重试。";
        }
        catch (InvalidOperationException)
        {
            TransportStatusTextBlock.Text = "配对码：复制失败，请重试。";
        }
    }

    private async void SendFilesButton_Click(object sender, RoutedEventArgs e)
    {
        PeerSettings[]? targets = await ChooseButtonFileTargetsAsync(SendFilesButton);
        // Null means no target was chosen, so no file dialog opens.
        if (targets is null) { return; }
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "选择要发送的文件",
            CheckFileExists = true,
            Multiselect = true
        };
        if (dialog.ShowDialog(this) == true)
        {
            // A single target goes through the per-peer send. Several targets use the send-to-all
            // path with the same selection.
            if (targets.Length == 1)
            {
                await SendSelectedPathsAsync(dialog.FileNames, targets[0].Id);
            }
            else
            {
                await SendSelectedPathsToAllAsync(dialog.FileNames, targets);
            }
        }
    }

    private async void SendFolderButton_Click(object sender, RoutedEventArgs e)
    {
        PeerSettings[]? targets = await ChooseButtonFileTargetsAsync(SendFolderButton);
        if (targets is null) { return; }
        var dialog = new Microsoft.Win32.OpenFolderDialog { Title = "选择要发送的文件夹" };
        if (dialog.ShowDialog(this) == true)
        {
            if (targets.Length == 1)
            {
                // The one selected folder is wrapped in a one-element collection so it can use the
                // same send paths as files.
                await SendSelectedPathsAsync([dialog.FolderName], targets[0].Id);
            }
            else
            {
                await SendSelectedPathsToAllAsync([dialog.FolderName], targets);
            }
        }
    }

    private void Window_DragEnter(object sender, DragEventArgs e)
    {
        // A copy effect is offered only for file-drop data when at least one connected peer can
        // receive files. Otherwise the overlay stays hidden.
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) && CanSendDroppedFiles()
            ? DragDropEffects.Copy : DragDropEffects.None;
        FileDropOverlay.Visibility = e.Effects == DragDropEffects.Copy
            ? Visibility.Visible : Visibility.Collapsed;
        if (e.Effects == DragDropEffects.Copy)
        {
            PeerSettings[] targets = GetFileTargets(dataHub);
            // With exactly one target its name is shown. With several, the user chooses the
            // receiving computer after dropping.
            FileDropTargetTextBlock.Text = targets.Length == 1
                ? "发送到 " + targets[0].DisplayName : "投放后选择接收电脑";
        }
        e.Handled = true;
    }

    private void Window_DragLeave(object sender, DragEventArgs e)
    {
        FileDropOverlay.Visibility = Visibility.Collapsed;
        e.Handled = true;
    }

    private async void Window_Drop(object sender, DragEventArgs e)
    {
        FileDropOverlay.Visibility = Visibility.Collapsed;
        // A drop is consumed even when it is rejected: when sending is not possible, the data is
        // not a file list, or the list is empty.
        if (!CanSendDroppedFiles() || e.Data.GetData(DataFormats.FileDrop) is not string[] paths ||
            paths.Length == 0)
        {
            e.Handled = true;
            return;
        }
        e.Handled = true;
        await SendSelectedPathsAsync(paths);
    }

    /// <summary>
    /// Requires the file-transfer controller and the data hub to exist, plus at least one peer that
    /// is enabled, has FileSend permission and is connected on the data hub.
    /// </summary>
    private bool CanSendDroppedFiles() =>
        fileTransferController is not null &&
        dataHub is not null &&
        loadedSettings.Peers.Any(peer => peer.Enabled &&
            peer.Permissions.HasFlag(PeerPermissions.FileSend) &&
            dataHub.IsConnected(peer.Id));

    private async Task HandleNativeFileDropAsync(IReadOnlyList<string> paths)
    {
        if (!CanSendDroppedFiles())
        {
            TransportStatusTextBlock.Text = "文件：请先连接具有文件发送权限的电脑";
            return;
        }
        await SendSelectedPathsAsync(paths);
    }

    private async void CancelTransferButton_Click(object sender, RoutedEventArgs e)
    {
        // Cancelling a transfer that is still being prepared takes priority, and transfers already
        // under way are left running.
        if (preparingFileTransfer is not null)
        {
            preparingFileTransfer.Cancel();
            TransportStatusTextBlock.Text = "文件：正在取消准备任务……";
            return;
        }
        try
        {
            if (fileTransferController is not null)
            {
                await CancelStartedFileTransfersAsync(fileTransferController);
                UpdateFileActionState();
            }
        }
        catch (Exception ex)
        {
            TransportStatusTextBlock.Text = "文件：取消失败：" + ex.Message;
        }
    }

    private void BroadcastButton_Click(object sender, RoutedEventArgs e)
    {
        ToggleBroadcast();
    }

    private void ToggleBroadcast()
    {
        // Does nothing when no session is running.
        if (coordinator is null || transportHub is null) { return; }
        if (coordinator.BroadcastActive)
        {
            coordinator.StopBroadcast(true);
        }
        else
        {
            // Broadcast targets are enabled peers with ControlRemote permission that are currently
            // connected on the transport hub.
            Guid[] targets = loadedSettings.Peers
                .Where(peer => peer.Enabled &&
                    peer.Permissions.HasFlag(PeerPermissions.ControlRemote) &&
                    transportHub.IsConnected(peer.Id))
                .Select(peer => peer.Id)
                .ToArray();
            // A false result means the broadcast did not start. The dialog asks for at least one
            // input-enabled device and for all keys and mouse buttons to be released.
            if (!coordinator.StartBroadcast(targets))
            {
                MessageBox.Show(this,
                    "请先连接至少一台允许输入的设备，并松开全部按键与鼠标按钮。",
                    "无法开始广播", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }
        UpdateCommandActionState();
    }

    private void DeviceWorkspace_LockRequested(Guid? peerId)
    {
        InputCoordinator? current = coordinator;
        if (peerId != null)
        {
            Guid targetId = peerId.Value;
            PeerSettings? settings = loadedSettings.Peers.FirstOrDefault(peer => peer.Id == targetId);
            // A single-peer lock needs both a known peer and coordinator approval. The
            // confirmation defaults to No.
            if (settings is null || current?.CanLockPeer(targetId) != true) { return; }
            if (MessageBox.Show(this, "确定锁定 " + settings.DisplayName + " 吗？",
                    "远程锁定", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) !=
                MessageBoxResult.Yes)
            {
                return;
            }
            TransportStatusTextBlock.Text = current.LockPeer(targetId)
                ? "控制：已向 " + settings.DisplayName + " 发送锁定请求"
                : "控制：" + settings.DisplayName + " 已断开或撤销锁定授权";
            return;
        }

        // Locking everything skips the single-peer checks on enabled state or connection and
        // relies only on CanLockPeer.
        Guid[] lockTargets = loadedSettings.Peers
            .Where(peer => current?.CanLockPeer(peer.Id) == true)
            .Select(peer => peer.Id)
            .ToArray();
        string targetMessage = lockTargets.Length == 0
            ? "没有可锁定的远端电脑；"
            : $"{lockTargets.Length} 台已授权远端电脑及";
        if (MessageBox.Show(this, "将锁定" + targetMessage + "本机，确定继续吗？",
                "锁定全部电脑", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) !=
            MessageBoxResult.Yes)
        {
            return;
        }
        // Requests go to remote peers first, and only successful sends are counted. Example: three
        // targets with one disconnected report 2.
        int lockRequests = lockTargets.Count(id => current?.LockPeer(id) == true);
        TransportStatusTextBlock.Text = $"控制：已锁定本机并向 {lockRequests} 台远端电脑发送请求";
        // The local workstation is locked even when there are no remote targets. A failure is
        // reported as an input fault that includes the Win32 error code.
        if (!NativeMethods.LockWorkStation())
        {
            Coordinator_InputFaulted(
                $"无法锁定本机（Win32 {Marshal.GetLastWin32Error()}）。");
        }
    }
}
