/*
 * Handles local settings autosave, the first-run offer to scan the LAN and request pairing, and
 * the callbacks of the interactive pairing service that confirm, describe and persist a paired
 * peer. Settings writes are serialized through settingsMutationGate: each path takes a snapshot of
 * loadedSettings, edits a copy, saves it, and only then replaces loadedSettings, restoring the old
 * snapshot when a later step fails. The pairing service calls ConfirmInteractivePairingAsync,
 * CreatePairingDeviceAsync and PersistInteractivePairingAsync, and each of them is marshalled onto
 * the UI dispatcher. Confirmation stores an approved identity replacement in
 * approvedPairingReplacements, and the persist step consumes it. After a save,
 * ApplyPeerRuntimeConfigurationAsync pushes peer changes into a running session, and
 * InteractivePairing_Paired refreshes the status or restarts for a new identity.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using ZalroLia.Core.Configuration;
using ZalroLia.Core.Licensing;
using ZalroLia.Core.Networking;
using ZalroLia.Core.Security;
using ZalroLia.Windows.Configuration;
using ZalroLia.Windows.Input;
using ZalroLia.Windows.Networking;
using ZalroLia.Windows.SystemIntegration;

namespace ZalroLia.Windows;

public partial class MainWindow : Window
{
    /// <summary>
    /// Saves a device name and port draft only when it still matches the text boxes, no session is
    /// running and autosave is ready. A draft that has since been typed over is dropped, so the
    /// newer text wins. Example: the draft holds port 5000 but the box now reads 5001, so TryCreate
    /// yields 5001, the ports differ and nothing is saved.
    /// </summary>
    private async Task PersistLocalSettingsAsync(LocalSettingsDraft draft, CancellationToken token)
    {
        // Waiting with the token lets a pending save be cancelled while it is queued. The gate
        // also serializes the pairing persistence and the first-run completion write, which
        // replace loadedSettings too.
        await settingsMutationGate.WaitAsync(token);
        try
        {
            // Checked again after the gate is acquired, because cancellation may arrive while the
            // call is waiting.
            token.ThrowIfCancellationRequested();
            // A final redundant timer callback after Start cannot restart discovery or
            // disconnect peers; only an idle settings page is authoritative.
            if (transportHub is not null || !localSettingsAutoSaveReady) return;
            // Text that TryCreate rejects also aborts, so invalid input is never saved.
            if (!LocalSettingsDraft.TryCreate(
                    DeviceNameTextBox.Text, PortTextBox.Text, out var latest, out _) ||
                latest.DeviceName != draft.DeviceName || latest.Port != draft.Port) return;
            // This pre-change snapshot serves both as the no-op comparison and as the rollback
            // target.
            var previous = SettingsSnapshot.Capture(loadedSettings);
            if (previous.DeviceName == draft.DeviceName && previous.Port == draft.Port) return;

            // The edit is made on a second copy so that previous stays untouched for rollback.
            var candidate = SettingsSnapshot.Capture(previous);
            candidate.DeviceName = draft.DeviceName;
            candidate.Port = draft.Port;
            // Normalizing before the save means the stored copy and loadedSettings hold the same
            // normalized values.
            candidate = SettingsNormalizer.Normalize(candidate);

            // Records whether the new values reached the store, so the rollback rewrites the file
            // only when it was actually changed.
            var persisted = false;
            try
            {
                await SaveSettingsAsync(candidate);
                persisted = true;
                loadedSettings = candidate;
                // The flag is read again after the awaited save because it can change during the
                // await. Discovery restarts only after the new values are stored.
                if (localSettingsAutoSaveReady)
                {
                    await RestartDiscoveryAsync();
                    TransportStatusTextBlock.Text = "本机设置已自动保存";
                }
            }
            catch (Exception failure)
            {
                // The in-memory settings are reverted first. Rewriting the store and restarting
                // discovery are each caught on their own, so a failure in one does not skip the
                // other.
                loadedSettings = previous;
                var rollbackFailures = new List<Exception>();
                try { if (persisted) await SaveSettingsAsync(previous); }
                catch (Exception persistenceFailure) { rollbackFailures.Add(persistenceFailure); }
                try { if (localSettingsAutoSaveReady) await RestartDiscoveryAsync(); }
                catch (Exception runtimeFailure) { rollbackFailures.Add(runtimeFailure); }
                // When any recovery step failed, an AggregateException lists the original failure
                // first and then the recovery failures. Otherwise the original exception is
                // rethrown unchanged.
                if (rollbackFailures.Count > 0)
                    throw new AggregateException(
                        "本机设置保存失败且部分恢复失败。",
                        rollbackFailures.Prepend(failure));
                throw;
            }
        }
        finally { settingsMutationGate.Release(); }
    }

    /// <summary>
    /// Optional replacements for the consent dialog, the scan, the peer picker and the pairing
    /// request. When one is set, OfferFirstRunDiscoveryAsync calls it instead of the message box,
    /// ZalroLiaDiscoveryService.ScanAsync, FirstRunPeerSelectionWindow or interactivePairing.
    /// </summary>
    internal Func<Task<bool>>? FirstRunDiscoveryConsentOverride { get; set; }
    internal Func<AppSettings, Task<IReadOnlyList<DiscoveredZalroLiaDevice>>>? FirstRunDiscoveryScanOverride { get; set; }
    internal Func<IReadOnlyList<DiscoveredZalroLiaDevice>, DiscoveredZalroLiaDevice?>?
        FirstRunPeerSelectionOverride { get; set; }
    internal Func<DiscoveredZalroLiaDevice, Task>? FirstRunPairingRequestOverride { get; set; }

    /// <summary>
    /// True only when the configuration is trusted, the prompt was never completed, no peers exist,
    /// local discovery is on, autopersistence is allowed for these arguments and no --background
    /// argument is present. Any one failing condition suppresses the offer; for example,
    /// "--Background" matches because the comparison ignores case.
    /// </summary>
    internal static bool ShouldOfferFirstRunDiscovery(
        AppSettings settings,
        bool configurationTrusted,
        IEnumerable<string> arguments)
    {
        return configurationTrusted &&
            !settings.FirstRunDiscoveryPromptCompleted &&
            settings.Peers.Count == 0 &&
            settings.EnableLocalDiscovery &&
            ShouldAutoPersistSettings(configurationTrusted, arguments) &&
            !arguments.Contains("--background", StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>Offers a LAN scan and a pairing request on first run. Pairing
    /// still requires confirmation on both computers. Completion is persisted
    /// right after the prompt so the question is not repeated.</summary>
    internal async Task OfferFirstRunDiscoveryAsync(
        bool configurationTrusted,
        IEnumerable<string> arguments)
    {
        // The active flag stops a second call from opening another prompt while the first prompt
        // or scan is still running. The conditions are evaluated against the current
        // loadedSettings.
        if (firstRunDiscoveryPromptActive ||
            !ShouldOfferFirstRunDiscovery(loadedSettings, configurationTrusted, arguments)) return;
        firstRunDiscoveryPromptActive = true;
        try
        {
            // Only an explicit Yes from the dialog, or true from the override, counts as consent.
            var accepted = FirstRunDiscoveryConsentOverride is { } consent
                ? await consent()
                : MessageBox.Show(
                    this,
                    "是否扫描当前局域网中的 ZalroLia 电脑并请求配对？\n\n" +
                    "请先在另一台电脑运行程序。扫描不会自动信任任何设备；配对仍需双方核对确认码。" +
                    "实际共享需双方在“关于 → 授权管理”手动开启 3 天试用或导入授权；配对不会开始试用计时。",
                    "首次使用 · 连接另一台电脑",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question) == MessageBoxResult.Yes;
            // Waits without a token. The write starts from a fresh snapshot of loadedSettings,
            // because the settings may have changed while the dialog was open.
            await settingsMutationGate.WaitAsync();
            try
            {
                var candidate = SettingsSnapshot.Capture(loadedSettings);
                candidate.FirstRunDiscoveryPromptCompleted = true;
                await SaveSettingsAsync(candidate);
                loadedSettings = candidate;
            }
            finally { settingsMutationGate.Release(); }

            // Checked again after the save, because peers may have been added or discovery turned
            // off while the dialog was showing.
            if (!accepted || loadedSettings.Peers.Count != 0 ||
                !loadedSettings.EnableLocalDiscovery) return;
            TransportStatusTextBlock.Text = "首次使用：正在扫描局域网…";
            // The scan works on its own snapshot, whose DeviceId is used below to drop this
            // computer's own answer.
            var scanSettings = SettingsSnapshot.Capture(loadedSettings);
            var discovered = FirstRunDiscoveryScanOverride is { } scan
                ? await scan(scanSettings)
                : await ZalroLiaDiscoveryService.ScanAsync(scanSettings, TimeSpan.FromSeconds(2));
            // Drops this device, drops entries whose pairing port is outside 1 to 65535, keeps the
            // first entry per DeviceId and caps the count at MaximumDiscoveredPairingDevices.
            // Example: when one id answers twice, once with port 0 and once with 4000, the port-0
            // entry is removed before DistinctBy, so the valid one survives.
            var pairable = discovered
                .Where(device => device.DeviceId != scanSettings.DeviceId &&
                    device.PairingPort is > 0 and <= ushort.MaxValue)
                .DistinctBy(device => device.DeviceId)
                .Take(MaximumDiscoveredPairingDevices)
                .ToArray();
            // A peer may have been paired while the scan ran, and in that case the offer ends
            // without a message.
            if (loadedSettings.Peers.Count != 0) return;
            if (pairable.Length == 0)
            {
                TransportStatusTextBlock.Text = "首次使用：未发现可配对电脑，可在设备页重新扫描或手工填写主机名。";
                return;
            }
            // A single candidate is used without asking. Otherwise the override or the selection
            // window chooses, and null means nothing was chosen.
            var selected = pairable.Length == 1
                ? pairable[0]
                : FirstRunPeerSelectionOverride is { } select
                    ? select(pairable)
                    : FirstRunPeerSelectionWindow.Select(this, pairable);
            // Rejects a result that is not one of the offered devices, such as one returned by an
            // override.
            if (selected is null || !pairable.Contains(selected)) return;
            TransportStatusTextBlock.Text = "首次使用：正在向所选电脑请求配对…";
            if (FirstRunPairingRequestOverride is { } requestOverride)
            {
                await requestOverride(selected);
                return;
            }
            // Throws when the pairing listener never started. The catch below turns this into
            // status text.
            var pairing = interactivePairing ??
                throw new InvalidOperationException("配对监听尚未就绪，请稍后在设备页扫描并请求配对。");
            await pairing.RequestAsync(selected);
        }
        catch (Exception ex)
        {
            // Any failure, whether from consent, the save, the scan or the request, is recorded
            // and shown but not rethrown, so callers never see this task fault.
            diagnostics.RecordAction("FirstRunDiscovery", false);
            TransportStatusTextBlock.Text =
                "首次连接未完成：" + ex.Message + "；可在设备页重新扫描并请求配对。";
        }
        finally { firstRunDiscoveryPromptActive = false; }
    }

    /// <summary>
    /// Creates the pairing service at most once. It is skipped when a service already exists,
    /// discovery is off or the pairing configuration is untrusted. The identity is loaded or
    /// created from the device name and the code in the active field, and the service gets the
    /// three dispatcher callbacks defined below.
    /// </summary>
    private void StartInteractivePairing(
        AppSettings settings,
        ZalroLiaDiscoveryService discovery)
    {
        if (interactivePairing is not null ||
            !settings.EnableLocalDiscovery ||
            !pairingConfigurationTrusted) return;
        try
        {
            var stableCode = ReadPairingCodeFromActiveField();
            var identity = SecureIdentityStore.LoadOrCreateIdentity(
                settings.DeviceName, stableCode);
            var pairing = new InteractivePairingService(
                SettingsSnapshot.Capture(settings), identity,
                ConfirmInteractivePairingAsync, PersistInteractivePairingAsync,
                CreatePairingDeviceAsync);
            pairing.StatusChanged += Discovery_StatusChanged;
            pairing.Paired += InteractivePairing_Paired;
            // Assigned before Start, so the instance is kept, and later disposed by
            // StopInteractivePairingAsync, even when Start returns false.
            interactivePairing = pairing;
            if (pairing.Start())
            {
                // The pairing port is advertised through discovery only when the listener actually
                // started.
                discovery.PairingPort = settings.PairingPort;
            }
            else
                TransportStatusTextBlock.Text =
                    "配对：没有可用的配对监听接口，请检查网络类别、端口或防火墙";
        }
        catch (Exception ex)
        {
            // Failures in loading the identity or building the service appear only in the status
            // text. If the failure happens before the assignment, interactivePairing stays null.
            TransportStatusTextBlock.Text = "配对入口不可用：" + ex.Message;
        }
    }

    private async Task StopInteractivePairingAsync()
    {
        // The field is cleared before the dispose is awaited, so a repeated call finds nothing to
        // stop. The handlers are detached first so that no events reach the window during
        // disposal.
        var pairing = interactivePairing;
        interactivePairing = null;
        if (pairing is not null)
        {
            pairing.StatusChanged -= Discovery_StatusChanged;
            pairing.Paired -= InteractivePairing_Paired;
            await pairing.DisposeAsync();
        }
    }

    private async void DeviceWorkspace_PairingRequested(DiscoveredZalroLiaDevice device)
    {
        // Refuses while the device page holds unsaved edits. Every failure is caught and shown
        // here, because an async void handler has no caller that could observe it.
        if (deviceWorkspace?.HasPendingChanges ?? false)
        {
            MessageBox.Show(this, "请先应用或取消设备页的未保存更改，再请求配对。",
                "配对", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        try
        {
            var pairing = interactivePairing ??
                throw new InvalidOperationException("请先启用局域网发现并检查配对监听状态。");
            await pairing.RequestAsync(device);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "配对未完成：" + ex.Message,
                "配对", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private Task<bool> ConfirmInteractivePairingAsync(
        PairingConsent consent, System.Net.IPAddress address, CancellationToken token)
    {
        return Dispatcher.InvokeAsync(() =>
        {
            // Declines without showing a prompt when the call is cancelled, the configuration is
            // untrusted, device settings are being applied or the workspace has unsaved changes.
            if (token.IsCancellationRequested || !pairingConfigurationTrusted ||
                applyingDeviceSettings || deviceWorkspace?.HasPendingChanges == true) return false;
            // Clearing at the start means only the latest confirmation's replacement approval can
            // be consumed by the persist step.
            approvedPairingReplacements.Clear();
            PeerSettings? existing;
            try
            {
                // Finds the saved peer that matches this device or address. An
                // InvalidOperationException means the pairing cannot be authorized, and it is
                // refused with status text.
                existing = PairingTrustUpdate.Resolve(
                    loadedSettings, consent.Device, address.ToString());
            }
            catch (InvalidOperationException ex)
            {
                TransportStatusTextBlock.Text = "配对未授权：" + ex.Message;
                return false;
            }
            var replacesIdentity = existing is not null &&
                PairingTrustUpdate.RequiresReplacement(existing, consent.Device);
            // The old peer is captured before the prompt, so the persist step can use Allows to
            // check that the peer has not changed since approval.
            var replacementSnapshot = replacesIdentity ? SettingsSnapshot.Capture(existing!) : null;

            // Only the exact layout that will actually be persisted enters the
            // human verification UI. This preserves conflict/validation checks
            // before the prompt and before any trust or replacement mutation.
            var presentedLayout = consent.Device.Layout;
            if (presentedLayout is not null)
            {
                // A dry run on a copy: replacedPeer comes from the copy, found by id, or is a
                // blank peer, so Apply changes nothing in loadedSettings. A layout that Apply
                // rejects denies the pairing before the window opens.
                var authorityBefore = SettingsSnapshot.Capture(loadedSettings);
                var replacedPeer = existing is null ? new PeerSettings() :
                    authorityBefore.Peers.Single(peer => peer.Id == existing.Id);
                try
                {
                    PairingLayoutPlanner.Apply(authorityBefore, replacedPeer, presentedLayout);
                }
                catch (InvalidOperationException ex)
                {
                    TransportStatusTextBlock.Text = "配对未授权：" + ex.Message;
                    return false;
                }
            }
            // The extra warning about revoking the old identity is passed only when a replacement
            // is pending. Otherwise null is passed.
            var approved = PairingConfirmationWindow.Confirm(
                this, consent, address, token,
                replacesIdentity
                    ? $"此地址已保存“{existing!.DisplayName}”的旧身份（{existing.RemoteDeviceId}）。" +
                      "本次证书或设备ID不同，确认将撤销旧身份并固定本次身份；" +
                      "仅在两台电脑验证码一致时授权。"
                    : null);
            if (approved && replacementSnapshot is not null)
            {
                // The approval is keyed by remote device id and holds the old peer snapshot, the
                // id and the certificate fingerprint, for the later Allows check.
                approvedPairingReplacements[consent.Device.DeviceId] = new(
                    replacementSnapshot, consent.Device.DeviceId,
                    consent.Device.CertificateFingerprint);
            }
            return approved;
        }).Task;
    }

    private Task PersistInteractivePairingAsync(
        PairingDevice device, System.Net.IPAddress address, CancellationToken token)
    {
        // InvokeAsync yields a Task<Task>. Unwrap makes the caller wait for the whole async
        // persist, including the save and the runtime update, and not just for the delegate to
        // start.
        return Dispatcher.InvokeAsync(() => PersistPairedDeviceOnUiAsync(device, address, token)).Task.Unwrap();
    }

    private Task<PairingDevice> CreatePairingDeviceAsync(
        System.Net.IPAddress address, Guid? targetId, bool initiator, CancellationToken token)
    {
        return Dispatcher.InvokeAsync(() =>
        {
            token.ThrowIfCancellationRequested();
            // Throws instead of describing the local device when the layout is being edited,
            // applied or is untrusted.
            if (deviceWorkspace?.HasPendingChanges == true || applyingDeviceSettings ||
                !pairingConfigurationTrusted)
                throw new InvalidOperationException("请先应用或取消布局更改，再配对。");
            // The tentative code is intentionally not persisted yet. In particular,
            // rejection/errors must not destroy a previously trusted local identity.
            return PairingLayoutPlanner.CreateLocalDevice(
                loadedSettings, string.Empty, targetId, address.ToString(), initiator);
        }).Task;
    }

    private async Task PersistPairedDeviceOnUiAsync(
        PairingDevice device, System.Net.IPAddress address, CancellationToken token)
    {
        // The confirmation-time conditions are checked again under the gate, because they may have
        // changed between the prompt and the exchange.
        await settingsMutationGate.WaitAsync(token);
        try
        {
            token.ThrowIfCancellationRequested();
            if (deviceWorkspace?.HasPendingChanges == true || applyingDeviceSettings ||
                !pairingConfigurationTrusted)
                throw new InvalidOperationException("配置正在变更，请稍后重新配对。");
            var previous = SettingsSnapshot.Capture(loadedSettings);
            var candidate = SettingsSnapshot.Capture(loadedSettings);
            var remoteHost = address.ToString();
            var existingPeer = PairingTrustUpdate.Resolve(candidate, device, remoteHost);
            // Remove consumes the approval, so it can be used at most once. It is consumed even if
            // this call fails afterwards.
            var approvedReplacement =
                approvedPairingReplacements.Remove(device.DeviceId, out var replacement);
            // Changing the identity of an existing peer needs an approval whose snapshot still
            // Allows the current peer and device. Without such an approval the pairing is rejected
            // before anything is written.
            if (existingPeer is not null &&
                PairingTrustUpdate.RequiresReplacement(existingPeer, device) &&
                (!approvedReplacement || replacement is null ||
                !replacement.Allows(existingPeer, device)))
                throw new InvalidOperationException(
                    "旧身份未获本次替换授权，或授权后配置已变化，请重新核对验证码配对。");
            if (existingPeer is null)
            {
                existingPeer = new PeerSettings();
                candidate.Peers.Add(existingPeer);
                // Picks the first of Right, Left, Bottom and Top that no enabled portal uses.
                // Example: with Right and Left in use, Bottom is chosen with target Top. If all
                // four are used, the portal defaults to Right to Left but is disabled. The portal
                // is added only when the device sent no layout; a sent layout is applied below.
                var edge = new[] { EdgeSide.Right, EdgeSide.Left, EdgeSide.Bottom, EdgeSide.Top }
                    .Cast<EdgeSide?>().FirstOrDefault(edge =>
                        !candidate.Portals.Any(portal => portal.Enabled && portal.LocalEdge == edge));
                if (device.Layout is null)
                    candidate.Portals.Add(new PortalSettings
                    {
                        TargetPeerId = existingPeer.Id,
                        LocalEdge = edge ?? EdgeSide.Right,
                        TargetEdge = (edge ?? EdgeSide.Right) switch
                        {
                            EdgeSide.Right => EdgeSide.Left, EdgeSide.Left => EdgeSide.Right,
                            EdgeSide.Bottom => EdgeSide.Top, _ => EdgeSide.Bottom
                        },
                        Enabled = edge is not null
                    });
            }
            existingPeer.RemoteDeviceId = device.DeviceId;
            existingPeer.RemoteCertificateFingerprint = device.CertificateFingerprint;
            // The user already compared both human-readable codes. Do not make the
            // same auto-paired peer appear in the "change identity" review list.
            existingPeer.CertificatePairingApproved = true;
            existingPeer.DisplayName = device.DeviceName;
            // Prefers the device's normalized host name, then the peer's existing normalized host,
            // and finally the IP address text.
            existingPeer.Host = PeerHostName.Normalize(device.HostName) ??
                PeerHostName.Normalize(existingPeer.Host) ?? remoteHost;
            existingPeer.LastKnownAddress = remoteHost;
            existingPeer.Port = device.InputPort;
            existingPeer.DataPort = device.DataPort;
            existingPeer.Enabled = true;
            var layout = device.Layout;
            if (layout is not null)
            {
                PairingLayoutPlanner.Apply(candidate, existingPeer, layout);
            }
            // PeerHost mirrors the first peer's host, or is empty when there are no peers.
            candidate.PeerHost = candidate.Peers.FirstOrDefault()?.Host ?? string.Empty;
            // Saving comes before loadedSettings is replaced, so a failed save leaves memory
            // unchanged and the exception propagates to the pairing service.
            await SaveSettingsAsync(candidate);
            loadedSettings = candidate;
            autoPairingBlockedDeviceIds.Remove(device.DeviceId);
            ReloadPairedWorkspace();
            // Diffs the pre-pairing peers against the saved ones. The diff is applied to the
            // runtime only while a session is running.
            var changes = PeerChangeSet.Between(previous.Peers, candidate.Peers);
            if (transportHub is not null)
            {
                try { await ApplyPeerRuntimeConfigurationAsync(candidate, changes); }
                catch
                {
                    // If hot repair fails, restore the pre-pairing store and
                    // rebuild all peer runtimes together.
                    loadedSettings = previous;
                    await SaveSettingsAsync(previous);
                    if (transportHub is not null)
                    {
                        await StopSessionAsync(false);
                        await StartSessionAsync(true, previous);
                    }
                    ReloadPairedWorkspace();
                    throw;
                }
            }
        }
        finally { settingsMutationGate.Release(); }
    }

    /// <summary>
    /// Rebuilds the workspace from loadedSettings. Handlers are removed from the old control so it
    /// can no longer raise events into the window. The new control's automatic apply follows the
    /// same rule as settings autopersistence, using the process command line. The delegates read
    /// coordinator and transportHub on each call and report false while those are null.
    /// </summary>
    private void ReloadPairedWorkspace()
    {
        if (deviceWorkspace is not null)
        {
            deviceWorkspace.ApplyRequested -= DeviceWorkspace_ApplyRequested;
            deviceWorkspace.PermissionsChanged -= DeviceWorkspace_PermissionsChanged;
            deviceWorkspace.PairingRequested -= DeviceWorkspace_PairingRequested;
            deviceWorkspace.LockRequested -= DeviceWorkspace_LockRequested;
        }
        deviceWorkspace = new DeviceWorkspaceControl(loadedSettings)
        {
            AutomaticApplyEnabled = ShouldAutoPersistSettings(
                pairingConfigurationTrusted, Environment.GetCommandLineArgs())
        };
        deviceWorkspace.ApplyRequested += DeviceWorkspace_ApplyRequested;
        deviceWorkspace.PermissionsChanged += DeviceWorkspace_PermissionsChanged;
        deviceWorkspace.PairingRequested += DeviceWorkspace_PairingRequested;
        deviceWorkspace.LockRequested += DeviceWorkspace_LockRequested;
        deviceWorkspace.CanLockPeer = id => coordinator?.CanLockPeer(id) ?? false;
        deviceWorkspace.IsPeerConnected = id =>
            transportHub?.IsConnected(id) ?? false;
        DeviceWorkspaceHost.Content = deviceWorkspace;
        ApplyQuickSettings(loadedSettings);
    }

    /// <summary>
    /// Waits for the pairing exchange to finish before taking the gate. With a session running, it
    /// restarts when the persisted fingerprint differs from the loaded identity's and otherwise
    /// only refreshes the connection status. Without a session, only the status text changes.
    /// </summary>
    private void InteractivePairing_Paired() =>
        DispatchGuarded("配对后刷新共享", async () =>
        {
            var pairing = interactivePairing;
            if (pairing is not null) await pairing.WaitForExchangeCompletionAsync();
            await settingsMutationGate.WaitAsync();
            try
            {
                if (transportHub is not null)
                {
                    if (identity is not null && IdentityRestartPlan.RequiresReload(
                            identity.Fingerprint, SecureIdentityStore.ReadPersistentFingerprint(null)))
                    { await RestartForPersistentIdentityAsync(); return; }

                    RefreshPeerConnectionStatus();
                    TransportStatusTextBlock.Text = "配对：设备身份已保存并即时生效";
                    return;
                }

                TransportStatusTextBlock.Text =
                    "配对已完成，证书已授权，无需统一配对码；点击“启动共享”即可连接";
            }
            finally { settingsMutationGate.Release(); }
        });

    /// <summary>
    /// The order matters: auto-pairing blocks are updated, the coordinator gets the new peers and
    /// portals, removals are torn down, data features start if an authorized data peer now exists,
    /// and then enabled peers are upserted.
    /// </summary>
    private async Task ApplyPeerRuntimeConfigurationAsync(
        AppSettings candidate, PeerChangeSet changes)
    {
        // Removed, disabled or updated peers block their previous device id from auto pairing, and
        // added or enabled peers unblock their current id.
        foreach (var change in changes.Changes)
        {
            // Example: an updated peer puts its previous id on the block list, while an added peer
            // takes its current id off the list.
            if (change.Previous?.RemoteDeviceId is { } previousId &&
                change.Kind is PeerChangeKind.Removed or PeerChangeKind.Disabled or PeerChangeKind.Updated)
                autoPairingBlockedDeviceIds.Add(previousId);
            if (change.Current?.RemoteDeviceId is { } currentId &&
                change.Kind is PeerChangeKind.Added or PeerChangeKind.Enabled)
                autoPairingBlockedDeviceIds.Remove(currentId);
        }
        coordinator?.ApplyPeerConfiguration(candidate.Peers, candidate.Portals);

        foreach (var removed in changes.Changes.Where(change => change.IsRuntimeRemoval))
            if (removed.Previous is { } peer) await RemovePeerFromRuntimeAsync(peer);

        var dataStarted = false;
        // When the data hub is started by this call, the upserts below do not request a data
        // reconnect.
        if (dataHub is null && transportHub is not null && HasAuthorizedDataPeer(candidate))
        {
            await StartDataFeaturesIfReadyAsync();
            dataStarted = dataHub is not null;
        }

        foreach (var change in changes.Changes.Where(change => !change.IsRuntimeRemoval))
            if (change.Current is { Enabled: true } peer)
                await UpsertPeerInRuntimeAsync(
                    peer, change.RequiresInputReconnect,
                    !dataStarted && change.RequiresDataReconnect);

        // Hotkeys are reconfigured only when the number of peers changed and a hotkey manager
        // exists.
        if (changes.CountChanged && hotkeyManager is not null) ConfigureHotkeys();
        UpdateFileActionState();
        UpdateCommandActionState();
    }

    /// <summary>
    /// Tears down one peer in the clipboard, file clipboard, file transfer, data hub, transport
    /// hub, endpoint and status stores, skipping any component that is null, and then redraws the
    /// connection status.
    /// </summary>
    private async Task RemovePeerFromRuntimeAsync(PeerSettings peer)
    {
        clipboardController?.RemovePeer(peer.Id);
        fileClipboardController?.RemovePeer(peer.Id);
        fileTransferController?.RemovePeer(peer.Id);
        if (dataHub is not null) await dataHub.RemovePeerAsync(peer.Id);
        if (transportHub is not null) await transportHub.RemovePeerAsync(peer.Id);
        peerEndpoints?.ForgetPeer(peer);
        peerTransportStatuses.Remove(peer.Id);
        connectionStatus.RemovePeer(peer.Id);
        dataConnectionStatus.RemovePeer(peer.Id);
        RefreshPeerConnectionStatus();
    }
}
