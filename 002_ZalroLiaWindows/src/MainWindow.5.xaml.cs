/*
 * Maps global hotkeys to session commands, turns the quick-connection form into validated
 * settings, and handles window closing, where a close either hides to the tray or stops the
 * session first. It also reacts to background transport events: connection status, topology
 * revisions sent by peers, and signed peer metadata. Background events are moved onto the UI
 * dispatcher, often through DispatchGuarded, which catches failures and shows them in the status
 * text. Settings changes copy loadedSettings with SettingsSnapshot.Capture, edit the copy,
 * normalize it, assign it back and persist it through SaveSettingsAsync, which lets one save run
 * at a time. Data features (data hub, clipboard and file transfer) start only after an identity
 * and an authorized peer exist, and they are rolled back together if any of them fails to start.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Windows;
using ZalroLia.Core.Configuration;
using ZalroLia.Core.Diagnostics;
using ZalroLia.Core.Networking;
using ZalroLia.Core.Protocol;
using ZalroLia.Core.Session;
using ZalroLia.Core.Security;
using ZalroLia.Core.Transport;
using ZalroLia.Core.DataTransfer;
using ZalroLia.Core.Licensing;
using ZalroLia.Windows.Input;
using ZalroLia.Windows.ClipboardSync;
using ZalroLia.Windows.Configuration;
using ZalroLia.Windows.FileTransfer;
using ZalroLia.Windows.Hotkeys;
using ZalroLia.Windows.Licensing;
using ZalroLia.Windows.Diagnostics;
using ZalroLia.Windows.SystemIntegration;
using Microsoft.Win32;

namespace ZalroLia.Windows;

public partial class MainWindow : Window
{
    /// <summary>
    /// Rebuilds the hotkey manager from scratch, so changed hotkey settings or a changed peer count
    /// take effect by calling this again.
    /// </summary>
    private void ConfigureHotkeys()
    {
        // The old manager is unsubscribed and disposed before the new one registers, so both never
        // hold the same keys at once.
        DisposeHotkeys();
        var manager = new GlobalHotkeyManager(this);
        manager.Invoked += Hotkeys_Invoked;
        manager.RegistrationFailed += Hotkeys_RegistrationFailed;
        manager.Start(loadedSettings.Hotkeys, loadedSettings.Peers.Count);
        // The field is assigned only after Start returns, so if Start throws, hotkeyManager stays
        // null.
        hotkeyManager = manager;
    }

    /// <summary>
    /// The field is cleared before disposal, so a second call finds null and does nothing, and both
    /// events are detached so a disposed manager raises nothing into this window.
    /// </summary>
    private void DisposeHotkeys()
    {
        var manager = hotkeyManager;
        hotkeyManager = null;
        if (manager is null) return;
        manager.Invoked -= Hotkeys_Invoked;
        manager.RegistrationFailed -= Hotkeys_RegistrationFailed;
        manager.Dispose();
    }

    /// <summary>
    /// This is an async void event handler: each branch runs on the UI thread, and the awaited
    /// branches finish after the handler has already returned to the manager.
    /// </summary>
    private async void Hotkeys_Invoked(HotkeyInvocation invocation)
    {
        switch (invocation.Command)
        {
            case HotkeyCommand.ShowWindow:
                ShowMainWindow();
                break;
            case HotkeyCommand.Exit:
                // The prompt defaults to No, so pressing Enter by accident does not exit.
                if (MessageBox.Show(this, "确定退出 桌跃 · ZalroLia？当前远端输入会先安全释放。", "退出 桌跃 · ZalroLia", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes)
                {
                    // exitRequested makes Window_Closing stop the session and exit instead of
                    // hiding the window to the tray.
                    exitRequested = true;
                    Close();
                }
                break;
            case HotkeyCommand.ToggleBroadcast:
                ToggleBroadcast();
                break;
            case HotkeyCommand.LockPeers:
                LockAuthorizedPeers();
                break;
            case HotkeyCommand.CaptureScreen:
                await CaptureAndSendScreenAsync();
                break;
            case HotkeyCommand.SwitchNext:
                SwitchToNextPeer();
                break;
            case HotkeyCommand.ToggleEdgeMode:
                await ToggleEdgeModeAsync();
                break;
            case HotkeyCommand.Reconnect:
                await ForceReconnectAsync();
                break;
            case HotkeyCommand.DirectPeer:
                // PeerIndex counts enabled peers only, in settings order, which is the list that
                // SwitchDirectlyToPeer indexes.
                SwitchDirectlyToPeer(invocation.PeerIndex);
                break;
        }
    }

    /// <summary>
    /// A failed registration leaves the other hotkeys working and reports the failure in the
    /// transport status line.
    /// </summary>
    private void Hotkeys_RegistrationFailed(string description)
    {
        diagnostics.RecordAction("HotkeyRegistration", false);
        TransportStatusTextBlock.Text = "热键：" + description;
    }

    /// <summary>
    /// Cycles remote control to the next connected peer. It acts only while control is already
    /// Remote, and it only considers peers that are enabled, have ControlRemote permission and are
    /// currently connected on the transport hub.
    /// </summary>
    private void SwitchToNextPeer()
    {
        if (coordinator is null || transportHub is null || coordinator.State != ControlState.Remote) return;
        var peers = loadedSettings.Peers
            .Where(peer => peer.Enabled && peer.Permissions.HasFlag(PeerPermissions.ControlRemote) && transportHub.IsConnected(peer.Id))
            .ToArray();
        if (peers.Length == 0) return;
        // The rotation starts after the last peer chosen by hotkey. With peers [A, B, C], a
        // previous B gives index 1 and the target C; a previous C gives (2 + 1) % 3 = 0, which is
        // A; and an unknown or vanished peer gives -1, so the target is peers[0].
        int currentIndex = lastHotkeyPeerId is { } previous ? Array.FindIndex(peers, peer => peer.Id == previous) : -1;
        var target = peers[(currentIndex + 1) % peers.Length];
        // The coordinator starts a peer only from local control, so control comes home first.
        coordinator.ReturnToLocal();
        // lastHotkeyPeerId changes only when the switch succeeds, so a refused switch retries the
        // same target next time.
        if (coordinator.TrySwitchToPeer(target.Id)) lastHotkeyPeerId = target.Id;
    }

    /// <summary>
    /// Jumps straight to the peer at the given index among enabled peers. Unlike SwitchToNextPeer,
    /// it checks neither control state, permissions nor connection; it leaves those to
    /// TrySwitchToPeer, and it ignores an out-of-range index.
    /// </summary>
    private void SwitchDirectlyToPeer(int index)
    {
        var peers = loadedSettings.Peers.Where(peer => peer.Enabled).ToArray();
        if (coordinator is not null && index >= 0 && index < peers.Length)
        {
            if (coordinator.TrySwitchToPeer(peers[index].Id)) lastHotkeyPeerId = peers[index].Id;
        }
    }

    private async Task ToggleEdgeModeAsync()
    {
        // Without a coordinator: Dwell → Immediate → Disabled → Dwell, and any
        // other value goes to Dwell. The result is saved either way.
        var mode = coordinator?.ToggleEdgeSwitchMode() ?? loadedSettings.EdgeSwitchMode switch
        {
            EdgeSwitchMode.Dwell => EdgeSwitchMode.Immediate,
            EdgeSwitchMode.Immediate => EdgeSwitchMode.Disabled,
            _ => EdgeSwitchMode.Dwell,
        };
        // The mode is stored even when the coordinator chose it, so the fallback cycle and the
        // saved file both continue from the current mode.
        loadedSettings.EdgeSwitchMode = mode;
        await SaveSettingsAsync(loadedSettings);
        // The status line always names the mode just saved; any value other than Dwell or
        // Immediate is shown as disabled.
        TransportStatusTextBlock.Text = mode switch
        {
            EdgeSwitchMode.Dwell => "边缘切换：停留后切换",
            EdgeSwitchMode.Immediate => "边缘切换：立即切换",
            _ => "边缘切换：已禁用",
        };
    }

    /// <summary>
    /// When the pointer comes back over the window, the coordinator is asked to make the local
    /// cursor visible.
    /// </summary>
    private void Window_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
    {
        coordinator?.EnsureLocalCursorVisible();
    }

    /// <summary>
    /// Close runs in up to two passes. The first pass cancels the close, stops the session and then
    /// calls Close again; the second pass sees closingAfterStop and lets the window close after
    /// disposing hotkeys and system integration.
    /// </summary>
    private async void Window_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // A close without an explicit exit only hides the window when minimize-to-tray is set; the
        // background hint appears once per run.
        if (!exitRequested && loadedSettings.MinimizeToTray)
        {
            e.Cancel = true;
            Hide();
            if (!trayHintShown)
            {
                trayHintShown = true;
                trayController?.ShowBackgroundHint();
            }
            return;
        }

        // Pending auto-save of the form is cancelled on every path that may really close the
        // window.
        CancelLocalSettingsAutoSave();
        if (closingAfterStop)
        {
            DisposeHotkeys();
            DisposeSystemIntegration();
            return;
        }
        // With nothing running and no exit requested, there is no session to stop, so the close
        // proceeds at once.
        if (!exitRequested && transportHub is null && coordinator is null)
        {
            DisposeHotkeys();
            DisposeSystemIntegration();
            return;
        }
        // e.Cancel must be set before the first await, because this handler is async void and WPF
        // reads the flag as soon as the handler yields.
        e.Cancel = true;
        closingAfterStop = true;
        try
        {
            await StopSessionAsync();
            // The secure input service is stopped only on a real exit, not on a restart for a new
            // identity, and it runs on the thread pool to keep the UI thread free.
            if (exitRequested && !restartingForIdentity)
                await Task.Run(() => SecureInputServiceRegistration.StopIfRunning());
        }
        catch (Exception exception)
        {
            diagnostics.RecordAction("CompleteExit", false);
            try
            {
                // Shutdown failures are appended to exit-error.log in the user data directory, and
                // a failure to write that log is swallowed so the exit still goes ahead.
                var directory = UserDataStorage.DirectoryPath;
                File.AppendAllText(Path.Combine(directory, "exit-error.log"), $"{DateTimeOffset.UtcNow:O} {exception}{Environment.NewLine}");
            }
            catch
            {
            }
        }
        finally
        {
            // Close runs even after a failure, and it re-enters this handler with closingAfterStop
            // already set.
            Close();
        }
    }

    /// <summary>
    /// Builds a normalized settings candidate from the quick-connection form without changing
    /// loadedSettings, and it throws InvalidOperationException with a user-facing message on
    /// invalid input. Only the first peer and its portal are edited; all other peers and portals
    /// are carried over as snapshots.
    /// </summary>
    private AppSettings ReadAndValidateSettings()
    {
        string deviceName = DeviceNameTextBox.Text.Trim();
        // The length is measured after trimming, so a name of spaces alone is rejected as empty.
        if (deviceName.Length is < 1 or > 64) throw new InvalidOperationException("本机名称长度必须为 1–64 个字符。");
        if (!int.TryParse(PortTextBox.Text, out var port) || port is < 1 or > 65535)
            throw new InvalidOperationException("TCP 端口必须为 1–65535。");
        var pairingCodeCandidate = ReadPairingCodeFromActiveField();
        // The pairing code is read from whichever code field is active, and the validator's
        // message becomes the exception text.
        if (!TryValidatePairingCode(pairingCodeCandidate, out var pairingCode, out string? validationError))
            throw new InvalidOperationException(validationError);
        // The edge comes from the Tag of the checked radio button; with neither checked, TryParse
        // gets null and returns false, so edge stays at its default value.
        bool specifiedEdge = Enum.TryParse(
            LeftEdgeRadioButton.IsChecked == true ? LeftEdgeRadioButton.Tag?.ToString()
            : RightEdgeRadioButton.IsChecked == true ? RightEdgeRadioButton.Tag?.ToString()
            : null,
            out EdgeSide edge);
        // Quick connection inherits the advanced display/peer settings instead
        // of reducing a multi-device list to a single remote endpoint.
        var previousPeer = loadedSettings.Peers.FirstOrDefault();
        // Identity and pairing fields are kept from the first existing peer. The form's port is
        // used only while pairing is not yet approved; an approved peer keeps its saved port.
        // DataPort is derived from the form port only when no peer existed yet.
        var editedPeer = new PeerSettings
        {
            Id = previousPeer?.Id ?? Guid.NewGuid(),
            RemoteDeviceId = previousPeer?.RemoteDeviceId,
            RemoteCertificateFingerprint = previousPeer?.RemoteCertificateFingerprint,
            CertificatePairingApproved = previousPeer?.CertificatePairingApproved == true,
            DisplayName = previousPeer?.DisplayName ?? "配对电脑",
            Host = PeerHostTextBox.Text.Trim(),
            LastKnownAddress = previousPeer?.LastKnownAddress,
            Port = previousPeer?.CertificatePairingApproved == true ? previousPeer.Port : port,
            DataPort = previousPeer?.DataPort ?? SettingsNormalizer.DeriveDataPort(port),
            Enabled = previousPeer?.Enabled ?? true,
            Permissions = previousPeer?.Permissions ?? PeerPermissions.All,
            RestrictToLocalSubnet = previousPeer?.RestrictToLocalSubnet ?? true,
        };
        // Only a portal that targets the edited peer counts as its quick-connection portal.
        var previousPortal = loadedSettings.Portals.FirstOrDefault(candidate => candidate.TargetPeerId == editedPeer.Id);
        // The edge choice is taken from the form when no portal exists yet or when the user
        // touched the edge radio buttons; otherwise the saved portal edges are kept.
        bool editedQuickSelection = previousPortal is null || quickEdgeSelectionDirty;
        bool remoteDevicePresent = previousPeer is not null || !string.IsNullOrWhiteSpace(editedPeer.Host);
        // An edge is required only when there is a remote device and the form's edge choice is in
        // effect.
        if (remoteDevicePresent && editedQuickSelection && !specifiedEdge)
            throw new InvalidOperationException("请选择远端位于本机的左侧或右侧。");
        // When no remote device is present and no edge was chosen, edits holds the default
        // EdgeSide; the peer and portal lists are emptied below anyway.
        var edits = editedQuickSelection ? edge : previousPortal!.LocalEdge;
        // The revision is kept as it is here; NextTopologyRevision is not applied in this method.
        var editedPortal = new PortalSettings
        {
            Id = previousPortal?.Id ?? Guid.NewGuid(),
            TargetPeerId = editedPeer.Id,
            Revision = previousPortal?.Revision ?? 0,
            LocalDisplayId = previousPortal?.LocalDisplayId ?? "primary",
            LocalEdge = edits,
            StartRatio = previousPortal?.StartRatio ?? 0,
            EndRatio = previousPortal?.EndRatio ?? 1,
            TargetDisplayId = previousPortal?.TargetDisplayId ?? "primary",
            TargetEdge = editedQuickSelection ? edits.Opposite() : previousPortal!.TargetEdge,
            Enabled = previousPortal?.Enabled ?? true,
        };
        var peers = new List<PeerSettings> { editedPeer };
        // Skip(1) drops the old first peer, since editedPeer replaces it at the front of the list.
        peers.AddRange(loadedSettings.Peers.Skip(1).Select(SettingsSnapshot.Capture));
        var portals = new List<PortalSettings> { editedPortal };
        // The old quick portal is filtered out by Id, so the edited copy at the front is not
        // duplicated.
        portals.AddRange(loadedSettings.Portals
            .Where(candidate => candidate.Id != previousPortal?.Id)
            .Select(SettingsSnapshot.Capture));
        // With no previous peer and a blank host, the result has no peers and no portals, even if
        // other entries existed before.
        if (!remoteDevicePresent)
        {
            peers.Clear();
            portals.Clear();
        }
        var candidateSettings = SettingsSnapshot.Capture(loadedSettings);
        candidateSettings.DeviceName = deviceName;
        candidateSettings.PeerHost = remoteDevicePresent ? editedPeer.Host : string.Empty;
        candidateSettings.Port = port;
        candidateSettings.PairingCode = pairingCode;
        candidateSettings.RemoteEdge = edits;
        candidateSettings.Peers = peers;
        candidateSettings.Portals = portals;
        // Normalization runs last, so every field set above passes through the same rules as
        // loaded settings.
        return SettingsNormalizer.Normalize(candidateSettings);
    }

    /// <summary>
    /// Fills the form from settings between BeginLocalSettingsLoad and EndLocalSettingsLoad; the
    /// End call sits in finally so the pair stays balanced if filling throws.
    /// </summary>
    private void ApplyQuickSettings(AppSettings settings)
    {
        BeginLocalSettingsLoad();
        try
        {
            DeviceNameTextBox.Text = settings.DeviceName;
            PortTextBox.Text = settings.Port.ToString(CultureInfo.InvariantCulture);
            ApplyDeviceQuickSettings(settings);
        }
        finally
        {
            EndLocalSettingsLoad();
        }
    }

    /// <summary>
    /// Reads the same first peer and matching portal that ReadAndValidateSettings edits, so a save
    /// followed by a reload shows the same host and edge. When there is no peer or no matching
    /// portal, the edge falls back to settings.RemoteEdge.
    /// </summary>
    private void ApplyDeviceQuickSettings(AppSettings settings)
    {
        var primaryPeer = settings.Peers.FirstOrDefault();
        PeerHostTextBox.Text = primaryPeer?.Host ?? string.Empty;
        var primaryPortal = primaryPeer is null ? null : settings.Portals.FirstOrDefault(candidate => candidate.TargetPeerId == primaryPeer.Id);
        SelectRemoteEdge(primaryPortal?.LocalEdge ?? settings.RemoteEdge);
        UpdateRoleHint();
    }

    /// <summary>
    /// The result is always greater than current and is at least the current Unix time in
    /// milliseconds. For example, current 5000 with a clock of 4000 gives 5001, and with a clock of
    /// 9000 it gives 9000.
    /// </summary>
    private static long NextTopologyRevision(long current) =>
        Math.Max(current + 1, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());

    /// <summary>
    /// Writes both Guids as 16 big-endian bytes and compares them byte by byte, giving a negative,
    /// zero or positive result. Every device therefore orders the same pair the same way, whatever
    /// the machine's byte order.
    /// </summary>
    private static int CompareDeviceIds(Guid left, Guid right)
    {
        Span<byte> leftBytes = stackalloc byte[16];
        Span<byte> rightBytes = stackalloc byte[16];
        left.TryWriteBytes(leftBytes, bigEndian: true, out _);
        right.TryWriteBytes(rightBytes, bigEndian: true, out _);
        return leftBytes.SequenceCompareTo(rightBytes);
    }

    /// <summary>
    /// Compares placement fields only, matching display ids without regard to case. Id,
    /// TargetPeerId and Revision are ignored, so portals aimed at different peers can still count
    /// as the same placement.
    /// </summary>
    private static bool HasSamePlacement(PortalSettings left, PortalSettings right) =>
        left.LocalEdge == right.LocalEdge &&
        left.TargetEdge == right.TargetEdge &&
        string.Equals(left.LocalDisplayId, right.LocalDisplayId, StringComparison.OrdinalIgnoreCase) &&
        string.Equals(left.TargetDisplayId, right.TargetDisplayId, StringComparison.OrdinalIgnoreCase) &&
        left.StartRatio.Equals(right.StartRatio) &&
        left.EndRatio.Equals(right.EndRatio) &&
        left.Enabled == right.Enabled;

    /// <summary>
    /// The gate makes concurrent stop requests, such as a close during a restart, run one after
    /// another instead of overlapping; it is released in finally even when the stop throws.
    /// </summary>
    private async Task StopSessionAsync(bool keepRevocationManagement = false)
    {
        await sessionStopGate.WaitAsync();
        try
        {
            await StopSessionCoreAsync(keepRevocationManagement);
        }
        finally
        {
            sessionStopGate.Release();
        }
    }

    /// <summary>
    /// Diagnostics are recorded at once on the raising thread, while all UI and per-peer state is
    /// updated later on the dispatcher.
    /// </summary>
    private void Transport_StatusChanged(PeerStatusUpdate update)
    {
        diagnostics.RecordTransport("InputTransport", update);
        Dispatcher.BeginInvoke(() =>
        {
            // Updates without a PeerId still reach the aggregate connection status but leave the
            // per-peer table untouched.
            if (update.PeerId is { } peerId) peerTransportStatuses[peerId] = update.Status;
            connectionStatus.Record(update);
            RefreshConnectionVisual();
            RefreshPeerConnectionStatus();
            UpdateCommandActionState();
            // Each new connection prompts the coordinator to synchronize topology with that peer.
            if (update.Status == TransportStatus.Connected && update.PeerId is { } connectedPeerId)
                coordinator?.TrySynchronizeTopology(connectedPeerId);
        });
    }

    /// <summary>
    /// Applies a peer's reported edge and revision to the local portal for that peer. The newer
    /// revision wins, and the work runs on the dispatcher through DispatchGuarded.
    /// </summary>
    private void Coordinator_TopologyUpdateReceived(Guid peerId, EdgeSide localEdge, long revision)
    {
        DispatchGuarded("拓扑自动保存", async () =>
        {
            var latest = ZalroLia.Core.Configuration.SettingsSnapshot.Capture(loadedSettings);
            var matchingPeer = latest.Peers.FirstOrDefault(candidate => candidate.Id == peerId);
            // Updates for peers that are not in the local settings are ignored.
            if (matchingPeer is null) return;

            PortalSettings? stale = null;
            PortalSettings? active = null;
            foreach (var candidate in latest.Portals)
            {
                if (candidate.TargetPeerId != peerId) continue;
                // stale ends up as the last portal in list order whose revision is below the
                // incoming one, and active as the first one at or above it. With revisions 3 and 7
                // and an incoming 5, stale is 3 and active is 7.
                if (candidate.Revision < revision) stale = candidate;
                else active ??= candidate;
            }

            // The update is dropped when the local portal is newer. At an equal revision it is
            // also dropped when the portal Id orders before this device's DeviceId under
            // CompareDeviceIds.
            if (active is not null &&
                (active.Revision > revision ||
                 CompareDeviceIds(active.Id, latest.DeviceId) < 0))
                return;

            // Only the single stale portal found above is removed.
            bool changed = stale is not null && revision > stale.Revision;
            if (changed)
                latest.Portals = latest.Portals.Where(candidate => candidate != stale).ToList();

            // A missing active portal compares as long.MinValue, so any revision creates a portal.
            // With existing revisions 3 and 7 and an incoming 9, active is null and a new portal
            // at revision 9 is added.
            if (revision > (active?.Revision ?? long.MinValue))
            {
                // The new portal starts from the active portal's values (Id and local display id)
                // or from a fresh portal, then takes the peer's edge with the opposite target edge
                // and covers the full span from 0 to 1.
                var updated = ZalroLia.Core.Configuration.SettingsSnapshot.Capture(active ?? new PortalSettings());
                updated.TargetPeerId = peerId;
                updated.Revision = revision;
                updated.LocalDisplayId = string.IsNullOrWhiteSpace(updated.LocalDisplayId) ? "primary" : updated.LocalDisplayId;
                updated.TargetDisplayId = "primary";
                updated.LocalEdge = localEdge;
                updated.TargetEdge = localEdge.Opposite();
                updated.StartRatio = 0;
                updated.EndRatio = 1;
                // The updated portal goes to the front, and any older entry with the same Id is
                // dropped.
                latest.Portals =
                    [updated, .. latest.Portals.Where(candidate => candidate.Id != updated.Id)];
                changed = true;
            }

            if (!changed) return;
            // Hotkeys are reconfigured and catalog credentials retired against the new settings
            // before the save.
            loadedSettings = SettingsNormalizer.Normalize(latest);
            ConfigureHotkeys();
            RetireUnavailableCatalogCredentials();
            await SaveSettingsAsync(loadedSettings);
        });
    }

    private void Transport_PeerLatencyMeasured(Guid peerId, TimeSpan latency)
    {
        diagnostics.RecordLatency(peerId, latency);
    }

    /// <summary>
    /// Handles signed metadata from a peer, meaning its display name, host and endpoint. It first
    /// removes any peer record that points at this device itself, then refreshes the matching
    /// peer's address and ports and moves the live transport to the new address when the host
    /// changed.
    /// </summary>
    private void Transport_PeerMetadataReceived(
        MultiPeerTransportHub sourceHub, PeerEndpointResolver sourceEndpoints,
        Guid peerId, string displayName, string host)
    {
        DispatchGuarded("设备元数据自动保存", async () =>
        {
            // Events from a hub that has since been replaced are ignored, so an old session cannot
            // write settings.
            if (!ReferenceEquals(transportHub, sourceHub)) return;
            var latest = ZalroLia.Core.Configuration.SettingsSnapshot.Capture(loadedSettings);
            PeerSettings? matchingPeer = null;
            PeerSettings? selfRecord = null;
            foreach (var candidate in latest.Peers)
            {
                // A record whose RemoteDeviceId equals this device's own id describes this
                // machine; it is removed together with every portal that targets it.
                if (candidate.RemoteDeviceId == latest.DeviceId) selfRecord = candidate;
                if (candidate.Id == peerId) matchingPeer = candidate;
            }
            if (selfRecord is not null)
            {
                latest.Peers = latest.Peers.Where(candidate => candidate != selfRecord).ToList();
                latest.Portals = latest.Portals.Where(candidate => candidate.TargetPeerId != selfRecord.Id).ToList();
            }
            // For an unknown peer, settings are saved only if a self record was removed. In that
            // case the data hub is also disposed and started again from the cleaned settings.
            if (matchingPeer is null)
            {
                loadedSettings = SettingsNormalizer.Normalize(latest);
                RetireUnavailableCatalogCredentials();
                if (selfRecord is not null)
                {
                    RebuildPeerTopology(rebuildImmediately: true);
                    await SaveSettingsAsync(loadedSettings);
                    if (dataHub is not null)
                    {
                        await dataHub.DisposeAsync();
                        dataHub = null;
                        await StartDataFeaturesIfReadyAsync();
                    }
                }
                return;
            }

            // Signed peer metadata identifies the authenticated endpoint; it
            // must never retarget a saved portal or choose a local screen edge.
            var endpoint = sourceEndpoints.Find(peerId);
            // Addresses are compared without regard to case, so a change in letter case alone does
            // not count as a move.
            bool discoveredAddressChanged =
                !string.Equals(matchingPeer.LastKnownAddress, host, StringComparison.OrdinalIgnoreCase);
            // The port reported by the endpoint resolver wins over the saved one, and the data
            // port is derived from it; without a resolver entry both saved ports are kept.
            int discoveredPort = endpoint?.Port ?? matchingPeer.Port;
            int discoveredDataPort = endpoint is not null
                ? SettingsNormalizer.DeriveDataPort(endpoint.Port)
                : matchingPeer.DataPort;
            bool peerChanged = discoveredAddressChanged ||
                               !string.Equals(matchingPeer.DisplayName, displayName, StringComparison.Ordinal) ||
                               matchingPeer.Port != discoveredPort ||
                               matchingPeer.DataPort != discoveredDataPort;
            if (peerChanged)
            {
                matchingPeer.DisplayName = displayName;
                matchingPeer.LastKnownAddress = host;
                matchingPeer.Port = discoveredPort;
                matchingPeer.DataPort = discoveredDataPort;
                latest.Peers = latest.Peers.Select(candidate => candidate == matchingPeer ? matchingPeer : candidate).ToList();
            }

            bool topologyChanged = selfRecord is not null;
            loadedSettings = SettingsNormalizer.Normalize(latest);
            RetireUnavailableCatalogCredentials();

            if (peerChanged)
            {
                bool addressChanged = discoveredAddressChanged;
                if (addressChanged)
                {
                    // When the host changed, the hub tries to move the peer to the new address. On
                    // success the resolver takes the port and authenticates, and the peer is
                    // marked failed if that does not work.
                    if (await sourceHub.TrySwitchEndpointAsync(peerId, host, discoveredPort, discoveredDataPort))
                    {
                        if (!sourceEndpoints.TrySetPortAndAuthenticate(peerId, discoveredPort)) sourceEndpoints.MarkFailed(peerId);
                    }
                    else
                    {
                        matchingPeer.LastKnownAddress = null;
                    }
                }
                else
                {
                    // When only the name or the ports changed, the hub gets the updated record and
                    // the resolver the new port, with no switch of address.
                    await sourceHub.UpdatePeersAsync(new[] { matchingPeer });
                    sourceEndpoints.SetPort(peerId, discoveredPort);
                }
            }
            // The topology is rebuilt at once only when a self record was removed.
            RebuildPeerTopology(selfRecord is not null);
            if (peerChanged || topologyChanged) await SaveSettingsAsync(loadedSettings);
        });
    }

    // Serializes explicit actions with the asynchronous persistence triggered
    // by discovery and clipboard activity, ensuring file replacement cannot race.
    private Func<AppSettings, Task>? settingsSaveOverride;

    /// <summary>
    /// Lets another component replace SettingsStore.SaveAsync; the replacement still runs inside
    /// settingsSaveGate.
    /// </summary>
    internal Func<AppSettings, Task>? SettingsSaveOverride
    {
        get => settingsSaveOverride;
        set => settingsSaveOverride = value;
    }

    /// <summary>
    /// The token can cancel only the wait for the gate; once the save has begun it runs to the end,
    /// and the gate is released in finally.
    /// </summary>
    private async Task SaveSettingsAsync(AppSettings settings, CancellationToken token = default)
    {
        await settingsSaveGate.WaitAsync(token);
        try
        {
            if (settingsSaveOverride is { } saveSettings)
            {
                await saveSettings(settings);
                return;
            }

            await SettingsStore.SaveAsync(settings);
        }
        finally
        {
            settingsSaveGate.Release();
        }
    }

    /// <summary>
    /// Queues the action on the UI dispatcher and drops it silently once dispatcher shutdown has
    /// begun. The returned operation is discarded, so failures are handled only inside
    /// RunDispatchedGuardedAsync.
    /// </summary>
    private void DispatchGuarded(string operation, Func<Task> action)
    {
        if (Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished) return;
        _ = Dispatcher.BeginInvoke(() => RunDispatchedGuardedAsync(operation, action));
    }

    /// <summary>
    /// Failures are recorded as failed actions and shown in the status line with the operation
    /// name, and they are not rethrown, so a failed background save or update never reaches the
    /// dispatcher as an unhandled exception.
    /// </summary>
    private async Task RunDispatchedGuardedAsync(string operation, Func<Task> action)
    {
        try
        {
            await action();
        }
        catch (Exception exception)
        {
            diagnostics.RecordAction(operation, false);
            TransportStatusTextBlock.Text = $"{operation}失败：{exception.Message}";
        }
    }

    /// <summary>
    /// Does nothing when a data hub already runs, when there is no identity, or when no enabled
    /// peer has both a remote device id and a certificate fingerprint.
    /// </summary>
    private async Task StartDataFeaturesIfReadyAsync()
    {
        if (dataHub is not null || identity is null)
            return;
        bool hasAuthorizedPeer = loadedSettings.Peers.Any(peer =>
            peer.Enabled && peer.RemoteDeviceId is not null &&
            peer.RemoteCertificateFingerprint is not null);
        if (!hasAuthorizedPeer) return;
        if (peerEndpoints is null)
        {
            // The endpoint resolver is created once and then shared by the hubs that follow.
            peerEndpoints = new PeerEndpointResolver();
        }
        // The license runtime is passed only when its engine is loaded. Each controller gets its
        // own runtime settings object built from the same loadedSettings.
        var candidateHub = new MultiPeerDataHub(
            CreateRuntimeSettings(loadedSettings), identity,
            licenseRuntime?.Engine is null ? null : licenseRuntime, peerEndpoints);
        BindDataPeerEndpoints(candidateHub, peerEndpoints);
        var candidateClipboard = new ClipboardSyncController(
            this, CreateRuntimeSettings(loadedSettings), candidateHub);
        // Without a coordinator, clipboard handoff has no predicates or traversal events wired in.
        if (coordinator is { } controller)
        {
            candidateClipboard.CanSupplyHandoff = controller.CanSupplyClipboardHandoff;
            candidateClipboard.CanAcceptHandoff = controller.CanAcceptClipboardHandoff;
            candidateClipboard.IsHandoffDestinationActive = controller.IsClipboardDestinationActive;
            controller.ClipboardTraversalCommitted += candidateClipboard.NotifyTraversal;
            controller.ClipboardControlEntered += candidateClipboard.NotifyIncomingControl;
        }
        var candidateFileTransfer = new FileTransferController(
            CreateRuntimeSettings(loadedSettings), candidateHub);
        // Incoming file offers are confirmed by asking where to save them, through the same file
        // transfer controller.
        candidateFileTransfer.ConfirmIncomingAsync = (offer, token) =>
            SelectIncomingFileDirectoryAsync(candidateFileTransfer, offer, token);
        var candidateFileClipboard = new FileClipboardController(
            this, CreateRuntimeSettings(loadedSettings), candidateHub, candidateFileTransfer);
        candidateHub.StatusChanged += DataHub_StatusChanged;
        candidateClipboard.StatusChanged += Clipboard_StatusChanged;
        candidateFileTransfer.StatusChanged += FileTransfer_StatusChanged;
        candidateFileClipboard.StatusChanged += Clipboard_StatusChanged;
        if (coordinator is not null) coordinator.FileClipboardPasteRequested += candidateFileClipboard.AuthorizePaste;
        try
        {
            // The controllers start before the hub, and the fields are assigned only after all
            // four Start calls succeed, so a partial start is never visible.
            candidateClipboard.Start(true);
            candidateFileTransfer.Start();
            candidateFileClipboard.Start(true);
            candidateHub.Start();
            dataHub = candidateHub;
            clipboardController = candidateClipboard;
            fileTransferController = candidateFileTransfer;
            fileClipboardController = candidateFileClipboard;
            UpdateFileActionState();
        }
        catch
        {
            // Rollback undoes each subscription made above, clears the incoming-offer callback and
            // disposes every candidate before the exception is rethrown.
            if (coordinator is not null) coordinator.FileClipboardPasteRequested -= candidateFileClipboard.AuthorizePaste;
            if (coordinator is not null) coordinator.ClipboardTraversalCommitted -= candidateClipboard.NotifyTraversal;
            if (coordinator is not null) coordinator.ClipboardControlEntered -= candidateClipboard.NotifyIncomingControl;
            candidateFileClipboard.StatusChanged -= Clipboard_StatusChanged;
            await candidateFileClipboard.DisposeAsync();
            candidateFileTransfer.StatusChanged -= FileTransfer_StatusChanged;
            candidateFileTransfer.ConfirmIncomingAsync = null;
            await candidateFileTransfer.DisposeAsync();
            candidateClipboard.StatusChanged -= Clipboard_StatusChanged;
            await candidateClipboard.DisposeAsync();
            candidateHub.StatusChanged -= DataHub_StatusChanged;
            // The endpoint observer attached to this candidate hub is detached and the field
            // cleared, so a later start binds afresh.
            if (dataEndpointObserver is not null)
                candidateHub.PeerEndpointAuthenticated -= dataEndpointObserver;
            dataEndpointObserver = null;
            await candidateHub.DisposeAsync();
            throw;
        }
    }

    /// <summary>
    /// Data transport status updates file and command actions on the dispatcher, but it does not
    /// touch the per-peer input status table.
    /// </summary>
    private void DataHub_StatusChanged(PeerStatusUpdate update)
    {
        diagnostics.RecordTransport("DataTransport", update);
        Dispatcher.BeginInvoke(() =>
        {
            dataConnectionStatus.Record(update);
            RefreshConnectionVisual();
            UpdateFileActionState();
            UpdateCommandActionState();
        });
    }

    private void Clipboard_StatusChanged(string description)
    {
        diagnostics.RecordClipboard();
        Dispatcher.BeginInvoke(() => ShowConnectionActivity("剪贴板：" + description));
    }

    /// <summary>
    /// Completed, cancelled, failed and rejected are terminal phases. Only these drop the transfer
    /// from the active outgoing set and delete its ephemeral file; every other phase just updates
    /// the activity text and the progress.
    /// </summary>
    private void FileTransfer_StatusChanged(FileTransferStatus status)
    {
        diagnostics.RecordFile(status);
        Dispatcher.BeginInvoke(() =>
        {
            ShowConnectionActivity("文件：" + status.Description);
            ShowTransferProgress(status);
            if (status.Phase is FileTransferPhase.Completed or FileTransferPhase.Cancelled or FileTransferPhase.Failed
                or FileTransferPhase.Rejected)
                activeOutgoingTransfers.Remove(status.TransferId);
            if (status.Phase is FileTransferPhase.Completed or FileTransferPhase.Cancelled or FileTransferPhase.Failed
                or FileTransferPhase.Rejected)
                DeleteEphemeralTransferFile(status.TransferId);
            UpdateFileActionState();
        });
    }
}
