/*
 * Pushes settings changes into the running sharing session, handles preferences and hotkeys,
 * repairs the lock-screen input service, pairs devices automatically through a shared code, and
 * schedules update checks. Most settings changes follow one pattern: capture loadedSettings,
 * change a second snapshot, save it, replace loadedSettings, then apply it to the runtime hubs and
 * controllers. If a later step fails, the earlier snapshot is restored and saved again.
 * ApplyPreferencesAsync and PersistSharedCodeEnrollmentOnUiAsync both hold settingsMutationGate,
 * so they never interleave. Shared-code probing and enrollment only proceed while the token source
 * set by StartSharedCodePairing is alive.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Threading;
using ZalroLia.Core.Configuration;
using ZalroLia.Core.Networking;
using ZalroLia.Core.Security;
using ZalroLia.Core.Transport;
using ZalroLia.Core.DataTransfer;
using ZalroLia.Windows.ClipboardSync;
using ZalroLia.Windows.Diagnostics;
using ZalroLia.Windows.Configuration;
using ZalroLia.Windows.Hotkeys;
using ZalroLia.Windows.Input;
using ZalroLia.Windows.SystemIntegration;
using ZalroLia.Windows.FileTransfer;
using ZalroLia.Windows.Updates;
using Microsoft.Win32;
using WinForms = System.Windows.Forms;

namespace ZalroLia.Windows;

public partial class MainWindow : Window
{
    private readonly ConnectionStatusTracker connectionStatus = new();
    private readonly ConnectionStatusTracker dataConnectionStatus = new();
    private readonly Dictionary<Guid, PairingReplacementApproval> approvedPairingReplacements = [];
    /// <summary>
    /// CreateRuntimeSettings asks this queue for each peer's effective permissions, and its answer
    /// replaces the permissions stored in the settings snapshot.
    /// </summary>
    private readonly PeerPermissionUpdateQueue permissionUpdates = new();
    /// <summary>
    /// Devices seen during shared-code pairing, keyed by DeviceId. New ids stop being added once
    /// MaximumDiscoveredPairingDevices is reached. Enrollment uses an entry's name and ports only
    /// when its address matches the enrolling request.
    /// </summary>
    private readonly Dictionary<Guid, DiscoveredZalroLiaDevice> sharedCodeDiscovered = [];
    /// <summary>
    /// In-flight TryPairAsync probes per device; at most two run at once, and
    /// StopSharedCodePairingAsync awaits and clears them.
    /// </summary>
    private readonly Dictionary<Guid, Task> sharedCodeProbes = [];
    /// <summary>
    /// Environment.TickCount64 value of each device's last probe start, used to space retries by
    /// PairingProbeRetryMilliseconds.
    /// </summary>
    private readonly Dictionary<Guid, long> sharedCodeProbeAttempts = [];
    /// <summary>
    /// Devices in this set are skipped by probing, and their enrollment is rejected until they are
    /// paired explicitly.
    /// </summary>
    private readonly HashSet<Guid> autoPairingBlockedDeviceIds = [];
    private readonly DiagnosticsRecorder diagnostics = new();
    private readonly SemaphoreSlim settingsSaveGate = new(1, 1);
    /// <summary>
    /// Single-entry gate around whole settings mutations: save, swap, runtime apply and any
    /// rollback.
    /// </summary>
    private readonly SemaphoreSlim settingsMutationGate = new(1, 1);
    private readonly Dictionary<Guid, FileTransferProgressWindow> transferProgressWindows = [];
    private readonly Dictionary<Guid, string> ephemeralTransferFiles = [];
    private readonly Dictionary<Guid, TransportStatus> peerTransportStatuses = [];
    /// <summary>
    /// The methods here replace this with a new snapshot only after SaveSettingsAsync succeeds, and
    /// put the earlier snapshot back when a later step fails.
    /// </summary>
    private AppSettings loadedSettings = new();
    private readonly Dictionary<Guid, Guid> activeOutgoingTransfers = [];
    private readonly SemaphoreSlim sessionStopGate = new(1, 1);

    public MainWindow()
    {
        InitializeComponent();
        elevatedFileDropSupport = new ElevatedFileDropSupport(this, HandleNativeFileDropAsync);
        Loaded += MainWindow_Loaded;
        Activated += MainWindow_ActivatedIdentityCheck;
        StateChanged += MainWindow_StateChanged;
    }

    /// <summary>
    /// Pushes the peer to the clipboard, file-clipboard and file-transfer controllers first, then
    /// the data hub, then the transport hub. A false result from either hub throws, but components
    /// updated before the throw keep the new peer.
    /// </summary>
    private async Task UpsertPeerInRuntimeAsync(PeerSettings peer, bool reconnectInput, bool reconnectData)
    {
        clipboardController?.UpsertPeer(peer);
        fileClipboardController?.UpsertPeer(peer);
        fileTransferController?.UpsertPeer(peer);
        if (dataHub is { } dataRuntime)
        {
            // Peers that do not qualify for data are removed from the data hub rather than left
            // with stale authorization.
            if (IsAuthorizedDataPeer(peer))
            {
                if (!await dataRuntime.UpsertAuthorizedPeerAsync(peer, reconnectData).ConfigureAwait(true))
                    throw new InvalidOperationException($"设备“{peer.DisplayName}”的数据身份冲突，未应用运行时配置。");
            }
            else
            {
                await dataRuntime.RemovePeerAsync(peer.Id).ConfigureAwait(true);
            }
        }
        if (transportHub is { } runtime
            && !await runtime.UpsertPeerAsync(peer, reconnectInput).ConfigureAwait(true))
            throw new InvalidOperationException($"设备“{peer.DisplayName}”的输入身份冲突，未应用运行时配置。");
    }

    /// <summary>
    /// A peer qualifies for the data channel only if it is enabled, has a remote device id and has
    /// a fingerprint of exactly 64 characters; a null fingerprint fails the match.
    /// </summary>
    private static bool IsAuthorizedDataPeer(PeerSettings peer) => peer is
    {
        Enabled: true,
        RemoteDeviceId: not null,
        RemoteCertificateFingerprint.Length: 64,
    };

    /// <summary>
    /// Returns false when the peer list is empty.
    /// </summary>
    private static bool HasAuthorizedDataPeer(AppSettings settings) =>
        settings.Peers.Any(IsAuthorizedDataPeer);

    /// <summary>
    /// Overlays the permissions from permissionUpdates onto each peer of a snapshot of persisted
    /// and returns that snapshot; persisted itself is passed only to Capture.
    /// </summary>
    private AppSettings CreateRuntimeSettings(AppSettings persisted)
    {
        var snapshot = SettingsSnapshot.Capture(persisted);
        foreach (var peer in snapshot.Peers)
            peer.Permissions = permissionUpdates.EffectiveFor(peer.Id, peer.Permissions);
        return snapshot;
    }

    /// <summary>
    /// The catch is needed because an exception escaping an async void handler would surface on the
    /// dispatcher instead of being shown to the user here.
    /// </summary>
    private async void DeviceWorkspace_PermissionsChanged(Guid peerId, PeerPermissions requested)
    {
        try
        {
            await SchedulePeerPermissionPersistenceAsync(peerId, requested);
        }
        catch (Exception exception)
        {
            MessageBox.Show(this, exception.Message, "共享权限更新失败", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Sends the new permissions to every runtime component that currently exists, then refreshes
    /// the file and command buttons, which depend on them.
    /// </summary>
    private void ApplyRuntimePeerPermissions(Guid peerId, PeerPermissions permissions)
    {
        coordinator?.UpdatePeerPermissions(peerId, permissions);
        transportHub?.UpdatePeerPermissions(peerId, permissions);
        dataHub?.UpdatePeerPermissions(peerId, permissions);
        clipboardController?.UpdatePeerPermissions(peerId, permissions);
        fileClipboardController?.UpdatePeerPermissions(peerId, permissions);
        fileTransferController?.UpdatePeerPermissions(peerId, permissions);
        UpdateFileActionState();
        UpdateCommandActionState();
    }

    /// <summary>
    /// Only one preferences window at a time: a second click brings the open one forward.
    /// ShowDialog blocks until it closes, and the finally clears the field so the next click builds
    /// a fresh window from the current loadedSettings.
    /// </summary>
    private void SystemSettingsButton_Click(object sender, RoutedEventArgs e)
    {
        if (preferencesWindow is not null)
        {
            preferencesWindow.Activate();
            return;
        }
        var window = new PreferencesWindow(
            loadedSettings,
            ApplyPreferencesAsync,
            RepairSecureInputSupportAsync,
            () => coordinator?.SuspendForShortcutRecording());
        preferencesWindow = window;
        window.Owner = this;
        try { window.ShowDialog(); }
        finally { preferencesWindow = null; }
    }

    /// <summary>
    /// Order: validate, merge into a copy, normalize, stop sharing if it was running, save, swap
    /// loadedSettings, and change startup registration only when that flag changed. Then
    /// re-register hotkeys and either restart sharing with the candidate or restart discovery.
    /// restartSharing is decided before any change, so rollback restores the same mode.
    /// </summary>
    private async Task ApplyPreferencesAsync(PreferencesSettings preferences)
    {
        await settingsMutationGate.WaitAsync();
        var previous = SettingsSnapshot.Capture(loadedSettings);
        var restartSharing = transportHub is not null;
        var persisted = false;
        var startupChanged = false;
        try
        {
            // Validation gets the peer count, presumably because per-peer settings such as hotkeys
            // are checked against it.
            preferences.Validate(previous.Peers.Count);
            var candidate = SettingsSnapshot.Capture(previous);
            preferences.MergeInto(candidate);
            candidate = SettingsNormalizer.Normalize(candidate);
            if (restartSharing)
                await StopSessionAsync();
            await SaveSettingsAsync(candidate);
            persisted = true;
            loadedSettings = candidate;
            // startupChanged records that the startup registration was touched, so rollback
            // reverts it only in that case.
            if (candidate.StartWithWindows != previous.StartWithWindows)
            {
                startupChanged = true;
                StartupRegistration.SetEnabled(candidate.StartWithWindows);
            }
            ConfigurePreferencesHotkeys();
            if (restartSharing)
                await StartSessionAsync(true, candidate);
            else
                await RestartDiscoveryAsync();
            deviceWorkspace?.UpdateSettingsSnapshot(loadedSettings);
            TransportStatusTextBlock.Text = "系统设置已应用";
        }
        catch (Exception failure)
        {
            // Each rollback step has its own try, so one failing step does not skip the rest. If
            // any fail, an AggregateException is thrown with the original failure first; otherwise
            // the original exception is rethrown unchanged.
            var rollbackFailures = new List<Exception>();
            try
            {
                if (transportHub is not null)
                    await StopSessionAsync();
            }
            catch (Exception rollback) { rollbackFailures.Add(rollback); }
            loadedSettings = previous;
            try
            {
                // The previous settings are written back only if the candidate actually reached
                // storage.
                if (persisted)
                    await SaveSettingsAsync(previous);
            }
            catch (Exception rollback) { rollbackFailures.Add(rollback); }
            try
            {
                if (startupChanged)
                    StartupRegistration.SetEnabled(previous.StartWithWindows);
            }
            catch (Exception rollback) { rollbackFailures.Add(rollback); }
            try { ConfigurePreferencesHotkeys(); }
            catch (Exception rollback) { rollbackFailures.Add(rollback); }
            try
            {
                if (restartSharing)
                    await StartSessionAsync(true, previous);
                else
                    await RestartDiscoveryAsync();
            }
            catch (Exception rollback) { rollbackFailures.Add(rollback); }
            deviceWorkspace?.UpdateSettingsSnapshot(loadedSettings);
            if (rollbackFailures.Count > 0)
                throw new AggregateException("系统设置应用失败，部分恢复操作失败，请检查运行状态。", [failure, .. rollbackFailures]);
            throw;
        }
        finally
        {
            settingsMutationGate.Release();
        }
    }

    /// <summary>
    /// Replaces the hotkey manager and registers loadedSettings' hotkeys. The local Capture handler
    /// collects RegistrationFailed messages only during Start; for example, two failed shortcuts
    /// produce one exception whose message has two lines. The manager is stored before Start, so it
    /// stays in place even when this throws.
    /// </summary>
    private void ConfigurePreferencesHotkeys()
    {
        DisposeHotkeys();
        var manager = new GlobalHotkeyManager(this);
        var failures = new List<string>();
        void Capture(string message) => failures.Add(message);
        manager.Invoked += Hotkeys_Invoked;
        manager.RegistrationFailed += Hotkeys_RegistrationFailed;
        manager.RegistrationFailed += Capture;
        hotkeyManager = manager;
        try { manager.Start(loadedSettings.Hotkeys, loadedSettings.Peers.Count); }
        finally { manager.RegistrationFailed -= Capture; }
        if (failures.Count > 0)
            throw new InvalidOperationException(string.Join(Environment.NewLine, failures));
    }

    /// <summary>
    /// Asks for confirmation, with No as the default, and does nothing unless the user picks Yes.
    /// The repair runs on the thread pool so the UI stays responsive, and the message boxes belong
    /// to the preferences window when it is open.
    /// </summary>
    private async Task RepairSecureInputSupportAsync()
    {
        var owner = preferencesWindow as Window ?? this;
        var confirmed = MessageBox.Show(
            owner,
            "安装版会自动配置锁屏输入服务。本操作将检查、修复并启动当前安装目录的服务；不会接管其它目录的服务，也不会修改配对、授权或个人文件。是否继续？",
            "修复锁屏支持",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question,
            MessageBoxResult.No);
        if (confirmed != MessageBoxResult.Yes)
            return;
        try
        {
            var status = await Task.Run(SecureInputServiceRegistration.RepairInstalledAndRunning);
            diagnostics.RecordSecureInput(status);
            TransportStatusTextBlock.Text = "系统：" + status.Description;
            MessageBox.Show(
                preferencesWindow as Window ?? this,
                status.Description,
                "锁屏支持",
                MessageBoxButton.OK,
                status.Ready ? MessageBoxImage.Information : MessageBoxImage.Warning);
        }
        catch
        {
            // Failures are recorded in diagnostics and then rethrown for the caller to report.
            diagnostics.RecordAction("SecureInputService", false);
            diagnostics.RecordSecureInputFailure();
            throw;
        }
    }

    /// <summary>
    /// Creates the lifetime that TryPairDiscoveredSharedCodePeer and
    /// PersistSharedCodeEnrollmentAsync require, and routes the hub's enrollment callback back
    /// here, tied to this hub instance.
    /// </summary>
    private void StartSharedCodePairing(MultiPeerTransportHub hub)
    {
        sharedCodePairingLifetime = new CancellationTokenSource();
        hub.PersistEnrollmentAsync = (request, token) => PersistSharedCodeEnrollmentAsync(hub, request, token);
    }

    /// <summary>
    /// The field is cleared before cancelling, so new discoveries stop probing and enrollments
    /// arriving now fail with OperationCanceledException. The probe tasks are copied with ToArray
    /// before awaiting, because finished probes remove themselves from the map through the
    /// dispatcher. The maps are cleared and the source disposed only after every probe ends.
    /// </summary>
    private async Task StopSharedCodePairingAsync()
    {
        var source = sharedCodePairingLifetime;
        sharedCodePairingLifetime = null;
        if (source is null)
            return;
        source.Cancel();
        await Task.WhenAll(sharedCodeProbes.Values.ToArray());
        sharedCodeProbes.Clear();
        sharedCodeProbeAttempts.Clear();
        sharedCodeDiscovered.Clear();
        source.Dispose();
    }

    /// <summary>
    /// Ignores the device unless sharing is running, pairing is active and trusted, no device edit
    /// is in progress, it is not this machine, and it is on the same subnet. A device that is not
    /// already tracked is also ignored once MaximumDiscoveredPairingDevices are tracked.
    /// </summary>
    private void TryPairDiscoveredSharedCodePeer(DiscoveredZalroLiaDevice device)
    {
        if (transportHub is not { } hub
            || identity is not { } currentIdentity
            || sharedCodePairingLifetime is not { IsCancellationRequested: false } lifetime
            || !pairingConfigurationTrusted
            || applyingDeviceSettings
            || deviceWorkspace?.HasPendingChanges == true
            || device.DeviceId == loadedSettings.DeviceId
            || !NetworkEndpointPolicy.IsSameSubnet(device.Address)
            || (sharedCodeDiscovered.Count >= MaximumDiscoveredPairingDevices
                && !sharedCodeDiscovered.ContainsKey(device.DeviceId)))
            return;
        if (autoPairingBlockedDeviceIds.Contains(device.DeviceId))
            return;
        sharedCodeDiscovered[device.DeviceId] = device;
        // No probe is started for a device already pinned by id with a fingerprint, for one whose
        // address matches a peer's last known address, or for one already being probed.
        if (loadedSettings.Peers.Any(peer =>
                (peer.RemoteDeviceId == device.DeviceId
                    && !string.IsNullOrWhiteSpace(peer.RemoteCertificateFingerprint))
                || System.Net.IPAddress.TryParse(peer.LastKnownAddress, out var known) && known.Equals(device.Address)) ||
            sharedCodeProbes.ContainsKey(device.DeviceId))
            return;
        // Throttles probes: at most two at once, and with a retry interval R, a device probed at
        // tick T is skipped until tick T+R.
        if (sharedCodeProbes.Count >= 2
            || (sharedCodeProbeAttempts.TryGetValue(device.DeviceId, out var lastAttempt)
                && Environment.TickCount64 - lastAttempt < PairingProbeRetryMilliseconds))
            return;
        sharedCodeProbeAttempts[device.DeviceId] = Environment.TickCount64;
        // Runs on the thread pool with the pairing lifetime token, so StopSharedCodePairingAsync
        // can cancel it.
        sharedCodeProbes[device.DeviceId] = Task.Run(() => hub.TryPairAsync(
            device.Address,
            device.InputPort,
            loadedSettings.PairingCode,
            lifetime.Token));
        // A finished probe leaves the map on the UI thread, so the device can be probed again and
        // another device takes its place.
        var probe = sharedCodeProbes[device.DeviceId];
        _ = probe.ContinueWith(_ => Dispatcher.BeginInvoke(() =>
        {
            // The identity check keeps a late continuation from removing a newer probe that was
            // stored for the same device after the map was cleared.
            if (sharedCodeProbes.GetValueOrDefault(device.DeviceId) == probe) sharedCodeProbes.Remove(device.DeviceId);
        }), TaskScheduler.Default);
    }

    /// <summary>
    /// Called by the hub when a peer authenticates. Cancellation by either the hub's token or the
    /// pairing lifetime stops the work, which is marshalled to the UI thread; Unwrap waits for the
    /// async body itself, not just its start.
    /// </summary>
    private async Task PersistSharedCodeEnrollmentAsync(
        MultiPeerTransportHub hub,
        AuthenticatedPeerEnrollment request,
        CancellationToken token)
    {
        if (sharedCodePairingLifetime is not { } pairingLifetime)
            throw new OperationCanceledException("共享已停止。", token);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(token, pairingLifetime.Token);
        await Dispatcher.InvokeAsync(
                () => PersistSharedCodeEnrollmentOnUiAsync(hub, request, linked.Token),
                DispatcherPriority.Normal,
                linked.Token)
            .Task.Unwrap();
    }

    /// <summary>
    /// Rechecks the gating state under settingsMutationGate, because sharing, trust or pending
    /// edits may have changed since the probe started. It then pins the device with
    /// SharedCodePairingPlanner, saves, and applies the change to the runtime, restoring the
    /// previous settings and restarting sharing if that apply fails.
    /// </summary>
    internal async Task PersistSharedCodeEnrollmentOnUiAsync(
        MultiPeerTransportHub hub,
        AuthenticatedPeerEnrollment request,
        CancellationToken token)
    {
        await settingsMutationGate.WaitAsync(token);
        try
        {
            token.ThrowIfCancellationRequested();
            if (!ReferenceEquals(transportHub, hub)
                || !pairingConfigurationTrusted
                || applyingDeviceSettings
                || deviceWorkspace?.HasPendingChanges == true
                || !NetworkEndpointPolicy.IsSameSubnet(request.Address))
                throw new InvalidOperationException("共享或配置正在变更，自动配对未发布，请稍后重试。");
            if (autoPairingBlockedDeviceIds.Contains(request.DeviceId))
                throw new InvalidOperationException("该设备已移除或撤销，必须显式重新配对。");
            var previous = SettingsSnapshot.Capture(loadedSettings);
            var candidate = SettingsSnapshot.Capture(loadedSettings);
            var current = candidate.Peers.FirstOrDefault(peer =>
                peer.Id == request.PeerId || peer.RemoteDeviceId == request.DeviceId);
            // Discovery data is trusted for name and ports only if it came from the same address
            // that authenticated.
            var credential = sharedCodeDiscovered.TryGetValue(request.DeviceId,
                out var discovered) && discovered.Address.Equals(request.Address)
                ? discovered : null;
            // Each value falls back from discovery data to an existing peer to the defaults. With
            // neither available, the name is the address text and the ports are the settings' own
            // Port and DataPort.
            var pairing = new PairingDevice(
                request.DeviceId,
                credential?.DeviceName ?? current?.DisplayName ?? request.Address.ToString(),
                credential?.InputPort ?? current?.Port ?? candidate.Port,
                credential?.DataPort ?? current?.DataPort ?? candidate.DataPort,
                request.CertificateFingerprint);
            var peer = SharedCodePairingPlanner.Apply(
                candidate,
                pairing,
                request.Address,
                request.PeerId);
            await SaveSettingsAsync(candidate);
            loadedSettings = candidate;
            ReloadPairedWorkspace();
            var changes = PeerChangeSet.Between(previous.Peers, candidate.Peers);
            // The runtime is updated only while sharing runs; otherwise the saved settings take
            // effect when sharing next starts.
            if (transportHub is not null)
            {
                try { await ApplyPeerRuntimeConfigurationAsync(candidate, changes); }
                catch
                {
                    loadedSettings = previous;
                    await SaveSettingsAsync(previous);
                    if (transportHub is not null)
                    {
                        await StopSessionAsync();
                        await StartSessionAsync(true, previous);
                    }
                    ReloadPairedWorkspace();
                    throw;
                }
            }
            TransportStatusTextBlock.Text = "网络：同码认证已通过，已固定 " + peer.DisplayName + " 的设备身份";
        }
        finally
        {
            settingsMutationGate.Release();
        }
    }

    private void InitializeUpdateChecks(bool canPersist)
    {
        if (updateController is not null)
            return;
        var version = typeof(MainWindow).Assembly.GetName().Version ?? new Version(0, 0, 0);
        var check = new UpdateCheckController(
            new ZalroLia.Core.Updates.UpdateCheckClient(),
            version,
            loadedSettings,
            (enabled, attempt, token) => SaveUpdatePreferencesAsync(token, enabled, attempt),
            canPersist);
        updateController = check;
        var download = new UpdateDownloadController(
            new InstallerUpdateWorkflow(),
            new Version(version.Major, version.Minor, version.Build),
            loadedSettings.AutoDownloadUpdates,
            SetAutodownloadUpdatesAsync,
            canPersist);
        updateDownloads = download;
        check.Changed += UpdateCheckChanged;
        download.Changed += UpdateDownloadChanged;
        // The startup check is queued at background priority so it does not compete with window
        // loading, and an hourly timer repeats the check.
        _ = Dispatcher.InvokeAsync(() => check.CheckOnStartupAsync(), DispatcherPriority.Background);
        var timer = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromHours(1),
        };
        updateTimer = timer;
        timer.Tick += async (_, _) => await check.CheckAsync(false);
        timer.Start();
        // Stops the timer, detaches the handlers and disposes both controllers when the window
        // closes, so no callbacks arrive afterwards.
        Closed += (_, _) =>
        {
            timer.Stop();
            check.Changed -= UpdateCheckChanged;
            check.Dispose();
            download.Changed -= UpdateDownloadChanged;
            download.Dispose();
        };
    }

    /// <summary>
    /// The release is passed to the download controller only after a check finishes; the hint is
    /// refreshed in either case.
    /// </summary>
    private void UpdateCheckChanged()
    {
        if (updateController is { State.Checking: false })
            updateDownloads?.ObserveRelease(updateController.State.Available);
        UpdateDownloadChanged();
    }

    /// <summary>
    /// Change events may come from background threads, so the hint update is marshalled to the UI
    /// thread when needed.
    /// </summary>
    private void UpdateDownloadChanged()
    {
        if (Dispatcher.CheckAccess()) ApplyUpdateHint();
        else Dispatcher.InvokeAsync(ApplyUpdateHint);
    }

    private void ApplyUpdateHint()
    {
        if (updateController is not null)
            ShowUpdateHint(
                updateController.State.Available?.Version,
                updateDownloads?.State.Ready == true);
    }

    /// <summary>
    /// With no version, the button shows the plain label. With a version, it shows "pending update"
    /// when the download is ready and "new version" otherwise, and the tooltip shows the version's
    /// first three parts.
    /// </summary>
    internal void ShowUpdateHint(Version? version, bool ready = false)
    {
        AboutButton.Content = version is null ? "关于" : ready ? "关于 · 待更新" : "关于 · 新版";
        AboutButton.ToolTip = version is null
            ? "版本信息、更新检查、联系方式与授权管理"
            : $"发现新版本 {version.ToString(3)}，点击关于查看下载与安装状态；安装需要你确认。";
    }

    /// <summary>
    /// Saves with the caller's token, but the rollback save takes no token, so cancellation cannot
    /// leave storage on the candidate after loadedSettings has been restored.
    /// </summary>
    private async Task PersistDownloadPreferenceAsync(bool enabled, CancellationToken token)
    {
        var previous = SettingsSnapshot.Capture(loadedSettings);
        var candidate = SettingsSnapshot.Capture(loadedSettings);
        candidate.AutoDownloadUpdates = enabled;
        await SaveSettingsAsync(candidate, token).ConfigureAwait(true);
        loadedSettings = candidate;
        deviceWorkspace?.UpdateSettingsSnapshot(candidate);
        if (transportHub is null)
            return;
        try { await ApplyPeerRuntimeConfigurationAsync(candidate, PeerChangeSet.Between(previous.Peers, candidate.Peers)); }
        catch
        {
            loadedSettings = previous;
            await SaveSettingsAsync(previous);
            deviceWorkspace?.UpdateSettingsSnapshot(previous);
            throw;
        }
    }

    /// <summary>
    /// A null argument leaves that setting unchanged, so a caller can record only a check time or
    /// only the enabled flag.
    /// </summary>
    private async Task PersistUpdatePreferencesAsync(
        bool? enabled,
        DateTimeOffset? attempt,
        CancellationToken token)
    {
        var previous = SettingsSnapshot.Capture(loadedSettings);
        var candidate = SettingsSnapshot.Capture(loadedSettings);
        if (enabled.HasValue)
            candidate.AutoCheckForUpdates = enabled.Value;
        // Stored in UTC, so 10:00 at an offset of +08:00 becomes 02:00 UTC.
        if (attempt.HasValue)
            candidate.LastAutomaticUpdateCheckUtc = attempt.Value.ToUniversalTime();
        await SaveSettingsAsync(candidate, token).ConfigureAwait(true);
        loadedSettings = candidate;
        deviceWorkspace?.UpdateSettingsSnapshot(candidate);
        // Peer runtime configuration is reapplied only while sharing is running; on failure the
        // previous snapshot is restored, saved and shown before the exception is rethrown.
        if (transportHub is null)
            return;
        try { await ApplyPeerRuntimeConfigurationAsync(candidate, PeerChangeSet.Between(previous.Peers, candidate.Peers)); }
        catch
        {
            loadedSettings = previous;
            await SaveSettingsAsync(previous);
            deviceWorkspace?.UpdateSettingsSnapshot(previous);
            throw;
        }
    }
}
