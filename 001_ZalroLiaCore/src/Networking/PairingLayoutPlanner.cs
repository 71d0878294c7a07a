using ZalroLia.Core.Configuration;

namespace ZalroLia.Core.Networking;

/// <summary>
/// Places a peer paired with a verification code. Only the initiator proposes a layout: the edge
/// of the responder's own screen where the initiator lies (its portal's TargetEdge, as topology
/// updates carry it). The responder applies it; the initiator keeps or adds its own portal, so the
/// two sides end mirrored.
/// </summary>
public static class PairingLayoutPlanner
{
    /// <summary>
    /// Points this peer's portal at the layout's edge. The confirmed layout wins, but the revision
    /// never goes back. An edge that another enabled portal uses is a conflict.
    /// </summary>
    public static void Apply(AppSettings settings, PeerSettings peer, PairingLayout layout)
    {
        if (settings.Portals.Any(portal =>
                portal.Enabled && portal.TargetPeerId != peer.Id && portal.LocalEdge == layout.LocalEdge))
        {
            throw new InvalidOperationException("本机该侧已连接其他设备，请先调整布局再配对。");
        }
        var target = settings.Portals.FirstOrDefault(portal => portal.TargetPeerId == peer.Id);
        if (target is null)
        {
            target = new PortalSettings { TargetPeerId = peer.Id };
            settings.Portals.Add(target);
        }
        target.LocalEdge = layout.LocalEdge;
        target.TargetEdge = layout.LocalEdge.Opposite();
        target.Revision = Math.Max(target.Revision, layout.Revision);
        target.Enabled = true;
    }

    /// <summary>
    /// The record this device presents. The caller fills in the certificate fingerprint of the
    /// identity that runs the exchange. As initiator, the layout is the enabled portal to the
    /// target (matched by device id or address), else the first free edge under a new revision.
    /// </summary>
    public static PairingDevice CreateLocalDevice(
        AppSettings settings,
        string certificateFingerprint,
        Guid? targetDeviceId,
        string remoteAddress,
        bool initiator)
    {
        PairingLayout? layout = null;
        if (initiator)
        {
            var peer = settings.Peers.FirstOrDefault(candidate =>
                (targetDeviceId is not null && candidate.RemoteDeviceId == targetDeviceId) ||
                candidate.Host == remoteAddress || candidate.LastKnownAddress == remoteAddress);
            var portal = peer is null ? null : settings.Portals.FirstOrDefault(candidate =>
                candidate.Enabled && candidate.TargetPeerId == peer.Id);
            if (portal is not null)
            {
                layout = new PairingLayout(portal.TargetEdge, portal.Revision);
            }
            else if (FirstFreeEdge(settings) is { } edge)
            {
                // The same rule as the editor's topology revisions: above every current one and
                // at least the wall clock in milliseconds.
                var revision = Math.Max(
                    settings.Portals.Select(candidate => candidate.Revision).DefaultIfEmpty().Max() + 1,
                    DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
                layout = new PairingLayout(edge.Opposite(), revision);
            }
        }
        return new PairingDevice(
            settings.DeviceId,
            settings.DeviceName,
            settings.Port,
            settings.DataPort,
            certificateFingerprint)
        {
            Layout = layout,
            HostName = PeerHostName.Normalize(Environment.MachineName)
        };
    }

    /// <summary>The first of Right, Left, Bottom, Top that no enabled portal uses; the order new peers get.</summary>
    internal static EdgeSide? FirstFreeEdge(AppSettings settings) =>
        new[] { EdgeSide.Right, EdgeSide.Left, EdgeSide.Bottom, EdgeSide.Top }.Cast<EdgeSide?>()
            .FirstOrDefault(edge => !settings.Portals.Any(portal => portal.Enabled && portal.LocalEdge == edge));
}
