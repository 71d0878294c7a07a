namespace ZalroLia.Core.Configuration;

/// <summary>
/// Repairs settings read from disk or edited in memory. Normalize returns a repaired copy and
/// leaves its argument as it was; a second pass changes nothing. Peers sharing an id are kept, so
/// readers that index peers by id still refuse them.
/// </summary>
public static class SettingsNormalizer
{
    /// <summary>The data link listens one port above the input link; port 65535 uses the one below.</summary>
    public static int DeriveDataPort(int port) => port < ushort.MaxValue ? port + 1 : port - 1;

    public static AppSettings Normalize(AppSettings settings)
    {
        var result = SettingsSnapshot.Capture(settings);
        var defaults = new AppSettings();
        if (result.DeviceId == Guid.Empty) result.DeviceId = defaults.DeviceId;
        var name = result.DeviceName?.Trim();
        result.DeviceName = string.IsNullOrEmpty(name) ? defaults.DeviceName : name[..Math.Min(name.Length, 64)];
        if (result.Port is < 1 or > ushort.MaxValue) result.Port = defaults.Port;
        if (result.PairingPort is < 1 or > ushort.MaxValue) result.PairingPort = defaults.PairingPort;
        result.PeerHost ??= string.Empty;
        result.PairingCode ??= string.Empty;
        if (!Enum.IsDefined(result.RemoteEdge)) result.RemoteEdge = defaults.RemoteEdge;
        if (!Enum.IsDefined(result.EdgeSwitchMode)) result.EdgeSwitchMode = defaults.EdgeSwitchMode;
        if (!Enum.IsDefined(result.MouseMovementMode)) result.MouseMovementMode = defaults.MouseMovementMode;
        if (!Enum.IsDefined(result.LockScope)) result.LockScope = defaults.LockScope;
        result.EdgeDwellMilliseconds = Math.Clamp(result.EdgeDwellMilliseconds, 0, 10000);
        result.EdgeThickness = Math.Clamp(result.EdgeThickness, 1, 50);
        NormalizeHotkeys(result.Hotkeys ??= new HotkeySettings());

        result.Peers = [.. (result.Peers ?? []).Where(peer => peer is not null)];
        foreach (var peer in result.Peers)
        {
            if (peer.Id == Guid.Empty) peer.Id = Guid.NewGuid();
            peer.DisplayName ??= string.Empty;
            peer.Host ??= string.Empty;
            if (peer.Port is < 1 or > ushort.MaxValue) peer.Port = result.Port;
            if (peer.DataPort is < 1 or > ushort.MaxValue) peer.DataPort = DeriveDataPort(peer.Port);
            peer.RemoteCertificateFingerprint = peer.RemoteCertificateFingerprint?.ToUpperInvariant();
            peer.Permissions &= PeerPermissions.All;
        }

        // A portal to a missing peer or with an unknown edge is dropped. Among enabled portals that
        // share a stretch of an edge the first keeps it, so TopologyGraph accepts the result.
        var peerIds = result.Peers.Select(peer => peer.Id).ToHashSet();
        var portalIds = new HashSet<Guid>();
        var portals = new List<PortalSettings>();
        foreach (var portal in result.Portals ?? [])
        {
            if (portal is null || !peerIds.Contains(portal.TargetPeerId) ||
                !Enum.IsDefined(portal.LocalEdge) || !Enum.IsDefined(portal.TargetEdge))
                continue;
            if (portal.Id == Guid.Empty || !portalIds.Add(portal.Id))
            {
                portal.Id = Guid.NewGuid();
                portalIds.Add(portal.Id);
            }
            if (string.IsNullOrWhiteSpace(portal.LocalDisplayId)) portal.LocalDisplayId = "primary";
            if (string.IsNullOrWhiteSpace(portal.TargetDisplayId)) portal.TargetDisplayId = "primary";
            if (!TopologyGraph.HasValidSpan(portal)) (portal.StartRatio, portal.EndRatio) = (0, 1);
            if (portal.Enabled && portals.Any(other => other.Enabled && TopologyGraph.Overlaps(other, portal)))
                portal.Enabled = false;
            portals.Add(portal);
        }
        result.Portals = portals;
        return result;
    }

    private static void NormalizeHotkeys(HotkeySettings hotkeys)
    {
        var defaults = new HotkeySettings();
        hotkeys.ShowWindow ??= defaults.ShowWindow;
        hotkeys.Exit ??= defaults.Exit;
        hotkeys.ToggleBroadcast ??= defaults.ToggleBroadcast;
        hotkeys.LockPeers ??= defaults.LockPeers;
        hotkeys.CaptureScreen ??= defaults.CaptureScreen;
        hotkeys.SwitchNext ??= defaults.SwitchNext;
        hotkeys.ToggleEdgeMode ??= defaults.ToggleEdgeMode;
        hotkeys.Reconnect ??= defaults.Reconnect;
        hotkeys.DirectPeerBase ??= defaults.DirectPeerBase;
        hotkeys.DualComputerSwitch = SwitchShortcutBinding.Normalize(hotkeys.DualComputerSwitch ?? defaults.DualComputerSwitch);
    }
}
