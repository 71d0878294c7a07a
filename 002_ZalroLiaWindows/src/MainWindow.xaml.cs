/*
 * Part of the main window that keeps the connection status line current, saves peer addresses
 * learned during authentication, and handles incoming file drops and folder prompts. It also
 * checks the running identity against the stored one, runs a one-second offline licensing timer,
 * and auto-saves local settings and the pairing code through debounced queues. Settings changes go
 * through settingsMutationGate and work on a captured copy, so loadedSettings is replaced only
 * after a save succeeds. A non-null transportHub means a session is running; while it is set,
 * auto-save is suppressed and the pairing code is not persisted. Callbacks from hubs are checked
 * against the current hub and resolver by reference, so events from a replaced session are
 * dropped.
 */
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading.Channels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using ZalroLia.Core.Configuration;
using ZalroLia.Core.DataTransfer;
using ZalroLia.Core.Licensing;
using ZalroLia.Core.Networking;
using ZalroLia.Core.Protocol;
using ZalroLia.Core.Security;
using ZalroLia.Core.Transport;
using ZalroLia.Windows.ClipboardSync;
using ZalroLia.Windows.Configuration;
using ZalroLia.Windows.Diagnostics;
using ZalroLia.Windows.FileTransfer;
using ZalroLia.Windows.Hotkeys;
using ZalroLia.Windows.Input;
using ZalroLia.Windows.Licensing;
using ZalroLia.Windows.Networking;
using ZalroLia.Windows.SystemIntegration;
using ZalroLia.Windows.Updates;

namespace ZalroLia.Windows;

public partial class MainWindow
{
    /// <summary>
    /// Last license snapshot shown. UpdateLicenseVisual compares its Status and Generation to
    /// decide whether the status views need a refresh, and RefreshConnectionVisual passes it to the
    /// presentation.
    /// </summary>
    private LicenseSnapshot? displayedLicenseSnapshot;
    /// <summary>
    /// Resolver of the current session. IsCurrentPeerEndpointOrigin compares it by reference so
    /// that persistence started by an older resolver stops.
    /// </summary>
    private PeerEndpointResolver? peerEndpoints;
    /// <summary>
    /// The delegate instance subscribed in BindInputPeerEndpoints, kept so the same instance stays
    /// reachable after subscribing.
    /// </summary>
    private Action<AuthenticatedPeerEndpoint>? inputEndpointObserver;
    private Action<AuthenticatedPeerEndpoint>? dataEndpointObserver;
    private Action<Guid, string, string>? peerMetadataObserver;
    private Action<Guid, int, int, int>? fileDropRequested;
    /// <summary>
    /// Used as a 0/1 flag through Interlocked, so at most one save-folder dialog is open at a time.
    /// </summary>
    private int fileReceivePromptActive;
    private bool checkingPersistentIdentity;
    private bool restartingForIdentity;
    private WindowsLicenseRuntime? licenseRuntime;
    private DispatcherTimer? licenseTimer;
    private LicenseSnapshot? previousLicenseSnapshot;
    private bool licenseMaintenanceRunning;
    private RevocationCheckController? revocationChecks;
    private bool localSettingsAutoSaveReady;
    /// <summary>
    /// Counter rather than a flag, so nested Begin/EndLocalSettingsLoad pairs work; while it is
    /// above zero, field changes do not schedule saves.
    /// </summary>
    private int localSettingsLoadingDepth;
    private DebouncedConfigurationUpdateQueue<LocalSettingsDraft>? localSettingsUpdates;
    private DebouncedConfigurationUpdateQueue<string>? pairingCodeUpdates;
    private bool firstRunDiscoveryPromptActive;
    private InteractivePairingService? interactivePairing;
    private bool pairingConfigurationTrusted;
    private PreferencesWindow? preferencesWindow;
    private const int MaximumDiscoveredPairingDevices = 64;
    private const int MaximumConcurrentPairingProbes = 2;
    private const long PairingProbeRetryMilliseconds = 30_000;
    private CancellationTokenSource sharedCodePairingLifetime = new();
    private UpdateCheckController updateController = null!;
    private UpdateDownloadController updateDownloads = null!;
    private DispatcherTimer? updateTimer;
    private const string PairingAlphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
    private const int MinimumPairingCodeLength = 12;
    private const int MaximumPairingCodeLength = 128;
    private readonly ElevatedFileDropSupport elevatedFileDropSupport;
    private CertificateIdentity? identity;
    private MultiPeerTransportHub? transportHub;
    private MultiPeerDataHub? dataHub;
    private ClipboardSyncController? clipboardController;
    private FileClipboardController? fileClipboardController;
    private FileTransferController? fileTransferController;
    private GlobalHotkeyManager? hotkeyManager;
    private TrayController? trayController;
    private DeviceWorkspaceControl? deviceWorkspace;
    private InputCoordinator? coordinator;
    private ZalroLiaDiscoveryService? discoveryService;
    private CancellationTokenSource? preparingFileTransfer;
    private bool capturingScreen;
    private bool closingAfterStop;
    private bool exitRequested;
    private bool trayHintShown;
    private bool applyingDeviceSettings;
    private bool systemEventsSubscribed;
    private CancellationTokenSource? systemReconnectDelay;
    private Guid? lastHotkeyPeerId;
    private bool showingPairingCode;
    private bool synchronizingPairingCode;
    private bool suppressQuickEdgeSelection;
    private bool quickEdgeSelectionDirty;
    private PendingFileDrag? pendingFileDrag;
    private FileDragIndicatorWindow? fileDragIndicator;
    private string? pendingSettingsAlert;
    private Task<IReadOnlyList<string>>? prefetchedFileDragPaths;
    private nint prefetchedFileDragSourceWindow;
    private bool managementRetainedForRevocation;

    /// <summary>
    /// Builds the status line from the input transport's effective status. A data-channel failure
    /// takes its place only when input is neither failed nor holding its own failure. A peer name
    /// is then prefixed; for example, a data failure "timeout" for peer "Desk" becomes
    /// "Desk：数据通道：timeout".
    /// </summary>
    private void RefreshConnectionVisual()
    {
        PeerStatusUpdate effective = connectionStatus.GetEffective(transportHub?.ConnectedPeerIds.ToArray() ?? Array.Empty<Guid>());
        PeerStatusUpdate? dataFailure = dataConnectionStatus.GetFailure();
        if (dataFailure is { } failure && effective.Status != TransportStatus.Failed && !connectionStatus.HasFailure)
        {
            effective = failure with { Description = $"数据通道：{failure.Description}" };
        }

        if (effective.PeerId is { } peer)
        {
            // A peer id missing from settings falls back to a generic device label instead of
            // failing.
            string peerName = loadedSettings.Peers.FirstOrDefault(item => item.Id == peer)?.DisplayName ?? "远端设备";
            effective = effective with { Description = $"{peerName}：{effective.Description}" };
        }

        bool anyPaidSessionActive = transportHub is not null && transportHub.ConnectedPeerIds.Any(transportHub.IsPaidSessionActive);
        // Only when the overall status is Failed does the presentation get failure detail: the
        // data failure, prefixed, if there is one, otherwise the input failure.
        PeerStatusUpdate? dataFailureForPresentation = effective.Status == TransportStatus.Failed
            ? dataFailure is { } dataDetail ? dataDetail with { Description = $"数据通道：{dataDetail.Description}" } : connectionStatus.GetFailure()
            : null;
        var presentation = ConnectionStatusPresentation.Create(
            effective,
            displayedLicenseSnapshot,
            anyPaidSessionActive,
            dataFailureForPresentation);
        string details = presentation.Details;
        TransportStatusTextBlock.Text = details;
        TransportStatusTextBlock.ToolTip = details;
        UpdateVisualStatus(presentation.VisualStatus, presentation.Title);
    }

    /// <summary>
    /// Shows a plain activity message only when nothing more important is pending. Any failure, or
    /// connected peers none of which has a paid session, forces a full refresh so the message
    /// cannot hide the warning.
    /// </summary>
    private void ShowConnectionActivity(string description)
    {
        // False with zero connected peers; true only when at least one peer is connected and none
        // has an active paid session.
        bool premiumMayBeUnavailable = transportHub is not null
            && transportHub.ConnectedPeerIds.Count > 0
            && !transportHub.ConnectedPeerIds.Any(transportHub.IsPaidSessionActive);
        if (connectionStatus.HasFailure || dataConnectionStatus.HasFailure || premiumMayBeUnavailable)
        {
            RefreshConnectionVisual();
            return;
        }
        TransportStatusTextBlock.Text = description;
    }

    /// <summary>
    /// Each authenticated input endpoint is saved through DispatchGuarded with a label. The hub and
    /// resolver are captured in the closures so a late event from a replaced session can be
    /// recognised and ignored.
    /// </summary>
    private void BindInputPeerEndpoints(MultiPeerTransportHub hub, PeerEndpointResolver endpoints)
    {
        inputEndpointObserver = endpoint => DispatchGuarded(
            "保存认证设备地址",
            () => PersistPeerEndpointAsync(hub, endpoints, endpoint));
        peerMetadataObserver = (id, name, host) =>
            Transport_PeerMetadataReceived(hub, endpoints, id, name, host);
        hub.PeerEndpointAuthenticated += inputEndpointObserver;
        hub.PeerMetadataReceived += peerMetadataObserver;
    }

    private void BindDataPeerEndpoints(MultiPeerDataHub hub, PeerEndpointResolver endpoints)
    {
        dataEndpointObserver = endpoint => DispatchGuarded(
            "保存认证数据通道地址",
            () => PersistPeerEndpointAsync(hub, endpoints, endpoint));
        hub.PeerEndpointAuthenticated += dataEndpointObserver;
    }

    /// <summary>
    /// True only while the resolver is still the current one and the origin is the current input or
    /// data hub. Events from a stopped or replaced session return false.
    /// </summary>
    private bool IsCurrentPeerEndpointOrigin(object origin, PeerEndpointResolver endpoints) =>
        ReferenceEquals(peerEndpoints, endpoints)
        && (ReferenceEquals(transportHub, origin) || ReferenceEquals(dataHub, origin));

    /// <summary>
    /// Currency is checked before waiting on the gate, again after entering it, and again after the
    /// save, because the session can be replaced during either await. The change is made on a
    /// captured copy. If SaveSettingsAsync throws, loadedSettings stays as it was and the gate is
    /// still released.
    /// </summary>
    internal async Task PersistPeerEndpointAsync(object origin, PeerEndpointResolver endpoints, AuthenticatedPeerEndpoint endpoint)
    {
        if (!IsCurrentPeerEndpointOrigin(origin, endpoints)) return;
        await settingsMutationGate.WaitAsync();
        try
        {
            if (!IsCurrentPeerEndpointOrigin(origin, endpoints)) return;
            AppSettings candidate = SettingsSnapshot.Capture(loadedSettings);
            if (!TryApplyAuthenticatedEndpoint(candidate, endpoint)) return;
            await SaveSettingsAsync(candidate);
            if (!IsCurrentPeerEndpointOrigin(origin, endpoints)) return;
            loadedSettings = candidate;
            diagnostics.RecordAction("AuthenticatedEndpointSaved", true);
            if (IsCurrentPeerEndpointOrigin(origin, endpoints))
            {
                // First cannot fail here: TryApplyAuthenticatedEndpoint returned true only after
                // finding a peer with this id.
                PeerSettings saved = candidate.Peers.First(p => p.Id == endpoint.PeerId);
                deviceWorkspace?.UpdateSettingsSnapshot(candidate);
                deviceWorkspace?.ApplyPeerMetadata(saved.Id, saved.DisplayName, saved.Host);
                // The first peer is mirrored in the host text box, matching the PeerHost rule in
                // TryApplyAuthenticatedEndpoint.
                if (candidate.Peers.FirstOrDefault()?.Id == saved.Id) PeerHostTextBox.Text = saved.Host;
            }
        }
        finally
        {
            settingsMutationGate.Release();
        }
    }

    /// <summary>
    /// Returns true only when the candidate was actually changed. It rejects endpoints for an
    /// unknown or disabled peer, a different device id, or a stored fingerprint that is not 64
    /// characters or differs ignoring case. It also rejects an address outside the local subnet
    /// when the peer is restricted to it.
    /// </summary>
    internal static bool TryApplyAuthenticatedEndpoint(AppSettings candidate, AuthenticatedPeerEndpoint endpoint)
    {
        PeerSettings? peer = candidate.Peers.FirstOrDefault(p => p.Id == endpoint.PeerId);
        if (peer is null || !peer.Enabled || peer.RemoteDeviceId != endpoint.DeviceId ||
            peer.RemoteCertificateFingerprint?.Length != 64 ||
            !string.Equals(peer.RemoteCertificateFingerprint, endpoint.CertificateFingerprint, StringComparison.OrdinalIgnoreCase) ||
            (peer.RestrictToLocalSubnet && !NetworkEndpointPolicy.IsSameSubnet(endpoint.Address)))
        {
            return false;
        }

        // A host name that is present but fails normalisation rejects the whole update; a missing
        // host name leaves Host untouched.
        string? host = endpoint.HostName is null ? null : PeerHostName.Normalize(endpoint.HostName);
        if (endpoint.HostName is not null && host is null) return false;
        string address = (endpoint.Address.IsIPv4MappedToIPv6 ? endpoint.Address.MapToIPv4() : endpoint.Address).ToString();
        // No change means no save: the address equals the stored one ignoring case, and the host
        // is either absent or already equal.
        if (string.Equals(peer.LastKnownAddress, address, StringComparison.OrdinalIgnoreCase) &&
            (host is null || string.Equals(peer.Host, host, StringComparison.OrdinalIgnoreCase)))
        {
            return false;
        }
        peer.LastKnownAddress = address;
        if (host is not null) peer.Host = host;
        // For the first peer, PeerHost is kept in step with that peer's Host.
        if (candidate.Peers.FirstOrDefault()?.Id == peer.Id) candidate.PeerHost = peer.Host;
        return true;
    }

    /// <summary>
    /// The controller and the paid-session lease are read on the calling thread before dispatching,
    /// so the UI work uses the ones current when the drop was requested. Work done later on the UI
    /// thread shows an indicator, resolves a folder, and registers it for the drag generation.
    /// </summary>
    private void Coordinator_FileDragDropRequested(InputCoordinator sourceCoordinator, Guid peerId, int generation, int normalizedX, int normalizedY)
    {
        if (Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished) return;
        diagnostics.RecordFileDrag(FileDragDiagnosticStage.DropRequested, peerId);
        FileTransferController? receiver = fileTransferController;
        DataSessionLease? lease = dataHub?.GetPaidSessionLease(peerId);
        _ = Dispatcher.BeginInvoke(async () =>
        {
            bool accepted = false;
            try
            {
                // Rejected when there is no receiving controller, no paid session lease for this
                // peer, or the controller refuses receipt from the peer.
                if (receiver is null || lease is null || !await receiver.CanReceiveFromPeerAsync(peerId))
                {
                    diagnostics.RecordAction("FileDropRejected", false, "本机未对该对端启用文件接收");
                    return;
                }
                var device = loadedSettings.Peers.FirstOrDefault(p => p.Id == peerId)?.DisplayName ?? "已选择设备";
                // Any indicator from an earlier drop is closed before a new one is shown, so only
                // one indicator exists at a time.
                fileDragIndicator?.Close();
                fileDragIndicator = new FileDragIndicatorWindow(this, normalizedX, normalizedY, device);
                fileDragIndicator.Show();
                // The folder under the drop point, or one the user picks when there is none, is
                // registered for this drag generation on the drop's session; the peer's offer for
                // that generation then lands there.
                string? directory = await FileDropTargetResolver.ResolveAsync(normalizedX, normalizedY, lease.Token)
                    ?? ReceiveFolderPicker.Choose(this, lease.Token);
                // Acceptance needs both a folder and a successful registration for this generation
                // on the lease's session.
                accepted = directory is not null && receiver.SetNextReceiveDirectory(peerId, generation, directory, lease.Session);
                if (!accepted)
                {
                    TransportStatusTextBlock.Text = "文件：未能确定拖放文件的保存文件夹";
                    return;
                }
                diagnostics.RecordAction("FileDropCompleted", true);
            }
            catch (Exception exception) when (exception is IOException or IdentityMismatchException or OperationCanceledException)
            {
                fileDragIndicator?.Close();
                diagnostics.RecordAction("FileDropFailed", false, exception.Message);
                TransportStatusTextBlock.Text = "文件接收失败：" + exception.Message;
            }
            finally
            {
                fileDragIndicator?.Close();
                // Answered on every path: the peer sends only after an acceptance and otherwise
                // lets go at once instead of waiting out its handshake.
                sourceCoordinator.CompleteIncomingFileDrop(peerId, generation, accepted);
            }
        });
    }

    /// <summary>
    /// Returns null, which declines the offer, when cancellation was requested, shutdown has begun,
    /// or another prompt is already open. The CompareExchange takes the flag atomically, and the
    /// finally block clears it on every path.
    /// </summary>
    private async Task<string?> SelectIncomingFileDirectoryAsync(FileTransferController origin, IncomingFileOffer offer, CancellationToken cancellationToken)
    {
        if (cancellationToken.IsCancellationRequested || Dispatcher.HasShutdownStarted) return null;
        if (Interlocked.CompareExchange(ref fileReceivePromptActive, 1, 0) != 0) return null;
        try
        {
            return await Dispatcher.InvokeAsync(() =>
            {
                // Checked again on the UI thread, because the session, settings or token can
                // change while the call waits in the dispatcher queue.
                if (!IsCurrentFileReceiveRequest(origin, offer) ||
                    cancellationToken.IsCancellationRequested ||
                    Dispatcher.HasShutdownStarted)
                {
                    return null;
                }
                using var dialog = new System.Windows.Forms.FolderBrowserDialog
                {
                    Description = $"选择 {offer.FileCount} 个文件的保存位置",
                    UseDescriptionForTitle = true,
                    ShowNewFolderButton = true
                };
                // Any result other than OK, including closing the dialog, yields null.
                return dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK ? dialog.SelectedPath : null;
            }).Task.ConfigureAwait(false);
        }
        finally
        {
            Interlocked.Exchange(ref fileReceivePromptActive, 0);
        }
    }

    /// <summary>
    /// An offer is current only when all of these hold. It must come from the live controller,
    /// carry a non-empty license session that the data hub reports as paid and active, and target
    /// an enabled peer with FileReceive permission. The peer's device id and certificate
    /// fingerprint, ignoring case, must also match.
    /// </summary>
    internal bool IsCurrentFileReceiveRequest(FileTransferController origin, IncomingFileOffer offer)
    {
        PeerSettings? peer = loadedSettings.Peers.FirstOrDefault(peer => peer.Id == offer.PeerId);
        return ReferenceEquals(fileTransferController, origin)
            && offer.LicenseSession != Guid.Empty
            && dataHub?.IsPaidSessionActive(offer.PeerId, offer.LicenseSession) == true
            && peer is { Enabled: true }
            && peer.Permissions.HasFlag(PeerPermissions.FileReceive)
            && peer.RemoteDeviceId == offer.RemoteDeviceId
            && string.Equals(peer.RemoteCertificateFingerprint, offer.CertificateFingerprint, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// When the window is activated, compares the running certificate fingerprint with the
    /// persisted one and restarts on a mismatch. It skips when a check or restart is already under
    /// way, when there is no identity or session, or when auto-persisting is not allowed.
    /// </summary>
    private async void MainWindow_ActivatedIdentityCheck(object? sender, EventArgs e)
    {
        if (checkingPersistentIdentity || restartingForIdentity || identity is null || transportHub is null || !ShouldAutoPersistSettings(pairingConfigurationTrusted, Environment.GetCommandLineArgs()))
        {
            return;
        }
        checkingPersistentIdentity = true;
        // Records whether the gate was acquired, so the finally block releases it only when it was
        // taken.
        bool entered = false;
        try
        {
            var pairingExchange = interactivePairing;
            // Any pairing exchange in progress is awaited before the gate is taken and the
            // fingerprints are read.
            if (pairingExchange is not null) await pairingExchange.WaitForExchangeCompletionAsync();
            await settingsMutationGate.WaitAsync();
            entered = true;
            // Re-checked after the awaits, since the session may have stopped or exit been
            // requested meanwhile.
            if (identity is null || transportHub is null || exitRequested) return;
            if (IdentityRestartPlan.RequiresReload(identity.Fingerprint, SecureIdentityStore.ReadPersistentFingerprint()))
            {
                await RestartForPersistentIdentityAsync();
            }
        }
        catch (Exception exception)
        {
            TransportStatusTextBlock.Text = "本机持久身份核对失败：" + exception.Message;
        }
        finally
        {
            if (entered) settingsMutationGate.Release();
            checkingPersistentIdentity = false;
        }
    }

    /// <summary>
    /// Refuses for untrusted configuration or tool mode, and when the entry assembly is not the
    /// application's. The --identity-restart-parent argument makes it throw instead of restarting
    /// again, so a persistent mismatch cannot loop.
    /// </summary>
    private async Task RestartForPersistentIdentityAsync()
    {
        if (restartingForIdentity)
        {
            return;
        }
        if (!ShouldAutoPersistSettings(pairingConfigurationTrusted, Environment.GetCommandLineArgs()))
        {
            throw new InvalidOperationException("配置不可信或处于工具模式，禁止自动重开共享。");
        }
        if (Assembly.GetEntryAssembly() != typeof(App).Assembly) throw new InvalidOperationException("仅实际GUI入口允许受控重开，测试/诊断宿主不会被重开。");
        if (Environment.GetCommandLineArgs().Contains("--identity-restart-parent"))
            throw new InvalidOperationException("重开后身份仍不一致，已停止自动重开；请检查持久身份文件，未降低认证要求。");
        string executable = Environment.ProcessPath ?? throw new InvalidOperationException("无法确定当前程序路径。");
        ProcessStartInfo restartPlan = IdentityRestartPlan.Create(executable, Environment.ProcessId, true);
        // The window is disabled for the restart. On failure it is re-enabled, configuration is
        // unlocked if no session is running, and the error is rethrown to the caller, which shows
        // it.
        bool wasEnabled = IsEnabled;
        restartingForIdentity = true;
        IsEnabled = false;
        try
        {
            TransportStatusTextBlock.Text = "本机运行身份与持久身份不同，正在保留配置完整重开……";
            // The session is stopped before the new instance is launched; only after a successful
            // launch does the window mark exit and close.
            await StopSessionAsync();
            using Process restarted = Process.Start(restartPlan) ?? throw new InvalidOperationException("无法启动身份重开实例。");
            exitRequested = true;
            Close();
        }
        catch
        {
            restartingForIdentity = false;
            IsEnabled = wasEnabled;
            if (transportHub is null) SetConfigurationEnabled(true);
            throw;
        }
    }

    /// <summary>
    /// Counts distinct device key ids: this device plus every authorised id from both hubs,
    /// compared ordinally. For example, own A, input {B, C} and data {C, D} give 4. Returns 0
    /// without a runtime, without any hub, or when paid features are not allowed.
    /// </summary>
    private int CountLicensedOnlineComputers()
    {
        if (licenseRuntime is null || (transportHub is null && dataHub is null) || !licenseRuntime.GetSnapshot().AllowsPaidFeatures) return 0;
        var members = new HashSet<string>(StringComparer.Ordinal) { licenseRuntime.DeviceKey.Member.DeviceKeyId };
        if (transportHub is not null) members.UnionWith(transportHub.GetAuthorizedDeviceKeyIds());
        if (dataHub is not null) members.UnionWith(dataHub.GetAuthorizedDeviceKeyIds());
        return members.Count;
    }

    /// <summary>
    /// Returns at once if licensing is already initialised, so repeated calls are harmless.
    /// Revocation checks start only when the runtime has an engine. The Closed handler disposes the
    /// checks and the runtime and stops the timer.
    /// </summary>
    private void InitializeOfflineLicensing()
    {
        if (licenseRuntime is not null) return;
        licenseRuntime = WindowsLicenseRuntime.Open();
        if (CommercialIdentity.Current.DistributionMode == "development") Title += " · 离线授权开发验收";
        previousLicenseSnapshot = licenseRuntime.GetSnapshot();
        UpdateLicenseVisual(previousLicenseSnapshot);
        licenseTimer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromSeconds(1) };
        licenseTimer.Tick += LicenseTimer_Tick;
        licenseTimer.Start();
        if (licenseRuntime.Engine is not null)
        {
            revocationChecks = new RevocationCheckController(new LicenseRevocationClient(), licenseRuntime.ApplyRevocations);
            revocationChecks.Start();
        }
        // A revocation change is applied through the dispatcher, since the event may come from
        // another thread.
        licenseRuntime.RevocationsChanged += () => Dispatcher.InvokeAsync(UpdateLicenseMaintenanceAsync);
        Closed += (_, _) => { revocationChecks?.Dispose(); licenseTimer.Stop(); licenseRuntime?.Dispose(); };
    }

    /// <summary>
    /// Paid sessions are locked on both hubs, and the data hub is also stopped, only when offline
    /// operation is no longer possible and the previous snapshot allowed paid features. Maintenance
    /// runs only with an engine and a snapshot that needs it. The running flag stops ticks that
    /// arrive during an awaited run from starting another.
    /// </summary>
    private async void LicenseTimer_Tick(object? sender, EventArgs e)
    {
        if (licenseRuntime is null) return;
        var snapshot = licenseRuntime.GetSnapshot();
        if (!licenseRuntime.CanOperateOffline && previousLicenseSnapshot?.AllowsPaidFeatures == true)
        {
            displayedLicenseSnapshot = snapshot;
            var lockTask = transportHub?.LockPaidSessionsAsync() ?? Task.CompletedTask;
            var stopTask = dataHub?.LockPaidSessionsAndStopAsync() ?? Task.CompletedTask;
            await Task.WhenAll(lockTask, stopTask);
        }
        UpdateLicenseVisual(snapshot);
        previousLicenseSnapshot = snapshot;
        if (licenseMaintenanceRunning || licenseRuntime.Engine is null || !snapshot.NeedsMaintenance) return;
        licenseMaintenanceRunning = true;
        try { await licenseRuntime.RunMaintenanceAsync(); UpdateLicenseVisual(licenseRuntime.GetSnapshot()); }
        finally { licenseMaintenanceRunning = false; }
    }

    /// <summary>
    /// Licensing is initialised on demand here, so the About dialog works even if licensing was not
    /// set up earlier. The visuals are refreshed after the modal dialog closes.
    /// </summary>
    private void AboutButton_Click(object sender, RoutedEventArgs e)
    {
        InitializeOfflineLicensing();
        var window = new About.AboutWindow(this, licenseRuntime!, licenseRuntime!.Engine, CountLicensedOnlineComputers, updateController, updateDownloads);
        window.ShowDialog();
        UpdateLicenseVisual(licenseRuntime!.GetSnapshot());
        previousLicenseSnapshot ??= licenseRuntime.GetSnapshot();
    }

    /// <summary>
    /// Refreshes both status views only when status or generation differ from the last one shown,
    /// or when nothing has been shown yet.
    /// </summary>
    private void UpdateLicenseVisual(LicenseSnapshot snapshot)
    {
        bool changed = displayedLicenseSnapshot is null
            || displayedLicenseSnapshot.Status != snapshot.Status
            || displayedLicenseSnapshot.Generation != snapshot.Generation;
        displayedLicenseSnapshot = snapshot;
        if (changed)
        {
            RefreshConnectionVisual();
            RefreshPeerConnectionStatus();
        }
    }

    /// <summary>
    /// Each queue is created at most once through ??=. On a failed save only the status line
    /// changes, and the draft is kept so the user can edit and retry.
    /// </summary>
    private void EnableLocalSettingsAutoSave()
    {
        localSettingsUpdates ??= new DebouncedConfigurationUpdateQueue<LocalSettingsDraft>(
            PersistLocalSettingsAsync,
            _ => TransportStatusTextBlock.Text = "本机设置保存失败，草稿已保留；请修改后重试。");
        pairingCodeUpdates ??= new DebouncedConfigurationUpdateQueue<string>(
            PersistPairingCodeAsync,
            _ => TransportStatusTextBlock.Text = "配对码保存失败，草稿已保留；请修改后重试。");
        localSettingsAutoSaveReady = true;
    }

    /// <summary>
    /// Must be paired with EndLocalSettingsLoad; an unmatched call keeps auto-save suppressed.
    /// </summary>
    private void BeginLocalSettingsLoad() => localSettingsLoadingDepth++;

    private void EndLocalSettingsLoad() => localSettingsLoadingDepth--;

    private void CancelLocalSettingsAutoSave()
    {
        localSettingsAutoSaveReady = false;
        localSettingsUpdates?.Dispose();
        pairingCodeUpdates?.Dispose();
    }
    private void SchedulePairingCodePersistence()
    {
        _ = QueuePairingCodePersistence(false);
    }

    private Task FlushPairingCodePersistence() => QueuePairingCodePersistence(true);

    /// <summary>
    /// Nothing is saved while auto-save is off, a load is in progress, the code is being
    /// synchronised, or a session is running. The text comes from whichever box is visible. An
    /// invalid code cancels any pending save, so an older valid draft is not written.
    /// </summary>
    private Task QueuePairingCodePersistence(bool immediate)
    {
        if (!localSettingsAutoSaveReady || localSettingsLoadingDepth > 0 || synchronizingPairingCode || transportHub is not null)
        {
            return Task.CompletedTask;
        }
        string source = showingPairingCode ? PairingCodeTextBox.Text : PairingCodeBox.Password;
        if (!TryValidatePairingCode(source, out string normalized, out string reason))
        {
            pairingCodeUpdates?.CancelPending();
            TransportStatusTextBlock.Text = "配对码：" + reason + " 尚未保存。";
            return Task.CompletedTask;
        }
        return pairingCodeUpdates!.ScheduleAsync(normalized, immediate);
    }
    /// <summary>
    /// Re-checks under the gate and saves only if the visible field still holds this code, after
    /// trimming, and it differs from the loaded one. For example, if the user typed more after
    /// "ABC…" was queued, this save returns and the newer queued value is saved instead.
    /// </summary>
    private async Task PersistPairingCodeAsync(string code, CancellationToken token)
    {
        await settingsMutationGate.WaitAsync(token);
        try
        {
            token.ThrowIfCancellationRequested();
            if (transportHub is not null || !localSettingsAutoSaveReady) return;
            string currentSource = showingPairingCode ? PairingCodeTextBox.Text : PairingCodeBox.Password;
            if (!string.Equals(currentSource.Trim(), code, StringComparison.Ordinal)) return;
            if (loadedSettings.PairingCode == code) return;
            // The store, the in-memory setter and a discovery restart are passed in; the result
            // reports whether discovery was refreshed, which chooses the message.
            bool discoveryRefreshed = await PairingCodePersistence.SaveAsync(
                code,
                SecureIdentityStore.SavePairingCode,
                value => loadedSettings.PairingCode = value,
                RestartDiscoveryAsync);
            TransportStatusTextBlock.Text = discoveryRefreshed
                ? "配对码已加密保存，请在对端同步更新。"
                : "配对码已加密保存，但发现/配对服务刷新失败；请重新启动共享。";
        }
        finally { settingsMutationGate.Release(); }
    }

    private void LocalSettingsField_TextChanged(object sender, TextChangedEventArgs e)
    {
        ScheduleLocalSettingsPersistence();
    }

    /// <summary>
    /// Same gating as pairing-code saves. An invalid name or port cancels the pending draft and
    /// shows the reason; a valid one goes to the debounced queue without being awaited.
    /// </summary>
    private void ScheduleLocalSettingsPersistence()
    {
        if (!localSettingsAutoSaveReady || localSettingsLoadingDepth > 0 || transportHub is not null) return;
        if (!LocalSettingsDraft.TryCreate(DeviceNameTextBox.Text, PortTextBox.Text, out LocalSettingsDraft draft, out string reason))
        {
            localSettingsUpdates?.CancelPending();
            TransportStatusTextBlock.Text = reason;
            return;
        }
        localSettingsUpdates!.ScheduleAsync(draft);
    }
}
