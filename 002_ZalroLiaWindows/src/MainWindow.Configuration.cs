/*
 * Applies changes to the stored settings that come from peer messages, permission edits, license
 * changes and the update preference. Every method here except license maintenance waits on
 * settingsMutationGate. It then takes a snapshot of loadedSettings with SettingsSnapshot.Capture,
 * edits that snapshot and saves it. Only after SaveSettingsAsync returns does it assign
 * loadedSettings and push the result to the coordinator, device workspace or status text. License
 * maintenance instead reacts to changes in the license snapshot's generation by stopping,
 * restarting or reconnecting sessions.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ZalroLia.Core.Configuration;
using ZalroLia.Core.Licensing;
using ZalroLia.Core.Networking;
using ZalroLia.Core.Transport;
using ZalroLia.Windows.Configuration;
using ZalroLia.Windows.Licensing;

namespace ZalroLia.Windows;

public partial class MainWindow
{
    /// <summary>
    /// Accepts a peer's portal edge when its revision is newer. On an equal revision with a
    /// different edge, it is accepted only when the remote device id sorts below the local one, so
    /// two hosts that changed the same revision settle on one winner. Example: local revision 4 and
    /// incoming revision 4 with a conflicting edge is applied only if CompareDeviceIds(remote,
    /// local) is negative.
    /// </summary>
    private async Task SynchronizeCurrentPortalRevisionAsync(
        Guid peerId,
        long revision,
        EdgeSide localEdge)
    {
        await settingsMutationGate.WaitAsync();
        try
        {
            AppSettings settings = SettingsSnapshot.Capture(loadedSettings);
            PeerSettings? peer = settings.Peers.FirstOrDefault(item => item.Id == peerId);
            PortalSettings? portal = settings.Portals.FirstOrDefault(item => item.TargetPeerId == peerId);
            // Nothing changes without both a matching portal and a RemoteDeviceId on the peer,
            // even when the incoming revision is newer.
            if (portal is not null
                && peer?.RemoteDeviceId is { } remoteDeviceId
                && (portal.Revision < revision
                    || portal.Revision == revision
                        && portal.LocalEdge != localEdge
                        && CompareDeviceIds(remoteDeviceId, settings.DeviceId) < 0))
            {
                EdgeSide oldEdge = portal.LocalEdge;
                // An enabled portal to another peer on the same local display that already uses
                // the incoming edge is moved to the edge this portal gives up. Example: this
                // portal moves Left to Right while another sits on Right, so the other takes Left.
                PortalSettings? old = settings.Portals.FirstOrDefault(
                    item => item.Enabled
                        && item.TargetPeerId != peerId
                        && string.Equals(
                            item.LocalDisplayId,
                            portal.LocalDisplayId,
                            StringComparison.OrdinalIgnoreCase)
                        && item.LocalEdge == localEdge);
                if (old is not null)
                {
                    old.LocalEdge = oldEdge;
                    old.TargetEdge = oldEdge.Opposite();
                    old.Revision = revision;
                }
                portal.LocalEdge = localEdge;
                portal.TargetEdge = localEdge.Opposite();
                portal.Revision = revision;

                // The normalized settings are what get saved, kept in memory and handed to the
                // coordinator and workspace.
                settings = SettingsNormalizer.Normalize(settings);
                await SaveSettingsAsync(settings);
                loadedSettings = settings;
                coordinator?.UpdateTopology(settings.Portals);
                deviceWorkspace?.ApplyRemoteTopology(settings, "已同步其他主机的设备位置");
                TransportStatusTextBlock.Text = "设备：位置布局已实时同步";
            }
        }
        finally
        {
            settingsMutationGate.Release();
        }
    }

    /// <summary>
    /// Only the display name can change here. A blank or whitespace name keeps the stored one, and
    /// other names are trimmed. The host is copied unchanged, so only a name difference leads to a
    /// save.
    /// </summary>
    private async Task UpdateRemoteIdentityAsync(
        MultiPeerTransportHub? sourceHub,
        PeerEndpointResolver? sourceEndpoints,
        Guid peerId,
        string displayName)
    {
        await settingsMutationGate.WaitAsync();
        try
        {
            if (!IsCurrentPeerEndpointOrigin(
                sourceHub,
                sourceEndpoints))
            {
                return;
            }

            AppSettings settings = SettingsSnapshot.Capture(loadedSettings);
            PeerSettings? peer = settings.Peers.FirstOrDefault(item => item.Id == peerId);
            if (peer is null)
            {
                return;
            }

            string updatedName =
                string.IsNullOrWhiteSpace(displayName)
                    ? peer.DisplayName
                    : displayName.Trim();
            string updatedHost = peer.Host;
            if (string.Equals(
                    peer.DisplayName,
                    updatedName,
                    StringComparison.Ordinal)
                && string.Equals(
                    peer.Host,
                    updatedHost,
                    StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            peer.DisplayName = updatedName;
            peer.Host = updatedHost;
            await SaveSettingsAsync(settings);
            // The origin is checked again after the awaited save. If the hub or resolver was
            // replaced meanwhile, the file is written but memory and UI are left alone.
            if (!IsCurrentPeerEndpointOrigin(
                sourceHub,
                sourceEndpoints))
            {
                return;
            }

            loadedSettings = settings;
            deviceWorkspace?.ApplyPeerMetadata(peerId, updatedName, updatedHost);
            // The host text box is updated only when this peer is first in the list.
            PeerSettings? selected = settings.Peers.FirstOrDefault();
            if (selected?.Id == peerId)
            {
                PeerHostTextBox.Text = updatedHost;
            }
        }
        finally
        {
            settingsMutationGate.Release();
        }
    }

    /// <summary>
    /// The requested permissions take effect at runtime before the gate is awaited. Each request is
    /// recorded in permissionUpdates, and a request that has been superseded by the time it holds
    /// the gate returns without saving.
    /// </summary>
    private async Task SchedulePeerPermissionPersistenceAsync(
        Guid peerId,
        PeerPermissions requested)
    {
        PeerSettings? selected =
            loadedSettings.Peers.FirstOrDefault(peer => peer.Id == peerId);
        if (selected is null)
        {
            return;
        }

        // When settings must not be persisted, the workspace is shown the stored permissions and
        // no runtime change is made.
        if (!ShouldAutoPersistSettings(
                pairingConfigurationTrusted,
                Environment.GetCommandLineArgs()))
        {
            deviceWorkspace?.ApplyPeerPermissions(
                peerId,
                selected.Permissions,
                "配置不可信，权限未自动保存");
            return;
        }

        PeerPermissionUpdateQueue.Update update =
            permissionUpdates.Record(
                peerId,
                selected.Permissions,
                requested);
        // An exception can occur before the gate is acquired, so it is released only if it was
        // actually taken.
        bool operationLockHeld = false;
        try
        {
            ApplyRuntimePeerPermissions(peerId, update.Effective);
            await settingsMutationGate.WaitAsync();
            operationLockHeld = true;
            if (!permissionUpdates.IsLatest(update))
            {
                return;
            }

            AppSettings settings = SettingsSnapshot.Capture(loadedSettings);
            PeerSettings? peer = settings.Peers.FirstOrDefault(
                item => item.Id == peerId)
                ?? throw new InvalidOperationException("设备已移除，请重新选择电脑。");
            peer.Permissions = requested;
            await SaveSettingsAsync(settings);
            loadedSettings = settings;
            // Complete returns the permissions now in effect, which can differ from requested when
            // a newer request is pending. The success message is shown only when they match.
            PeerPermissions committed =
                permissionUpdates.Complete(update, requested, true);
            ApplyRuntimePeerPermissions(peerId, committed);
            if (committed == requested)
            {
                deviceWorkspace?.ApplyPeerPermissions(
                    peerId,
                    requested,
                    "共享权限已即时生效并保存");
            }
        }
        catch
        {
            // Falls back to the stored permissions, or to no permissions if the peer is gone. The
            // workspace is reverted only if this request is still the latest, so a newer pending
            // request's display is not overwritten.
            PeerPermissions previous =
                loadedSettings.Peers.FirstOrDefault(
                    peer => peer.Id == peerId)?.Permissions
                ?? (PeerPermissions)0;
            bool latest = permissionUpdates.IsLatest(update);
            PeerPermissions effective =
                permissionUpdates.Complete(update, previous, false);
            ApplyRuntimePeerPermissions(peerId, effective);
            if (latest)
            {
                deviceWorkspace?.ApplyPeerPermissions(
                    peerId,
                    previous,
                    "权限保存失败，已恢复原权限");
            }
            throw;
        }
        finally
        {
            if (operationLockHeld)
            {
                settingsMutationGate.Release();
            }
        }
    }

    /// <summary>
    /// The running flag stops overlapping runs of this async void method. All exceptions are caught
    /// here and turned into status text.
    /// </summary>
    private async void UpdateLicenseMaintenanceAsync()
    {
        if (licenseRuntime is null || licenseMaintenanceRunning)
        {
            return;
        }

        licenseMaintenanceRunning = true;
        try
        {
            LicenseSnapshot snapshot = licenseRuntime.GetSnapshot();
            UpdateLicenseVisual(snapshot);

            // Sessions are touched only when the license generation changes.
            if (previousLicenseSnapshot?.Generation != snapshot.Generation)
            {
                // Losing paid features stops the session, passing whether the license was revoked,
                // then re-enables configuration and restarts discovery.
                if ((previousLicenseSnapshot?.AllowsPaidFeatures ?? false)
                    && !snapshot.AllowsPaidFeatures)
                {
                    await StopSessionAsync(
                        snapshot.Status == LicenseStatus.Revoked);
                    SetConfigurationEnabled(true);
                    StartDiscovery(loadedSettings);
                    TransportStatusTextBlock.Text = snapshot.Description;
                }
                else if (transportHub is not null)
                {
                    // A session kept running only for revocation handling is stopped once a
                    // license allows paid features again, so the user restarts sharing.
                    if (managementRetainedForRevocation
                        && snapshot.AllowsPaidFeatures)
                    {
                        await StopSessionAsync(false);
                        SetConfigurationEnabled(true);
                        StartDiscovery(loadedSettings);
                        TransportStatusTextBlock.Text =
                            "新授权已生效，请启动共享。";
                    }
                    else
                    {
                        // Otherwise both hubs reconnect so peers pick up the new license state.
                        await transportHub.ReconnectAllAsync();
                        if (dataHub is not null)
                        {
                            await dataHub.ReconnectAllAsync();
                        }
                    }
                }

                // The previous snapshot is stored only after handling succeeds, so a failure
                // leaves the transition to be retried on the next run.
                previousLicenseSnapshot = snapshot;
                UpdateCommandActionState();
                UpdateFileActionState();
            }

            // Flush runs on the thread pool on every run, even when the generation is unchanged.
            await System.Threading.Tasks.Task.Run(licenseRuntime.Flush);
        }
        catch (Exception)
        {
            TransportStatusTextBlock.Text =
                licenseRuntime?.GetSnapshot().Status
                    == ZalroLia.Core.Licensing.LicenseStatus.Revoked
                    ? "此授权已取消；状态保存暂未完成，共享已停止。"
                    : "授权维护暂未完成，请查看关于中的授权状态。";
        }
        finally
        {
            licenseMaintenanceRunning = false;
        }
    }

    private async Task SetAutodownloadUpdatesAsync(
        bool enabled,
        CancellationToken token)
    {
        // Cancellation is honoured while waiting for the gate. After the gate is held, a pending
        // exit is reported as cancellation instead of saving.
        await settingsMutationGate.WaitAsync(token);
        try
        {
            token.ThrowIfCancellationRequested();
            if (exitRequested)
            {
                throw new OperationCanceledException(token);
            }
            AppSettings settings = SettingsSnapshot.Capture(loadedSettings);
            settings.AutoDownloadUpdates = enabled;
            await SaveSettingsAsync(settings);
            loadedSettings = settings;
            deviceWorkspace?.UpdateSettingsSnapshot(loadedSettings);
        }
        finally
        {
            settingsMutationGate.Release();
        }
    }
}
