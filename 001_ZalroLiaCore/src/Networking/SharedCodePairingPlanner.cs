using System.Net;
using ZalroLia.Core.Configuration;

namespace ZalroLia.Core.Networking;

/// <summary>Pins a device that proved the shared pairing code.</summary>
public static class SharedCodePairingPlanner
{
    /// <summary>
    /// Updates the peer with this id or device id, or adds it with a portal on the first free
    /// edge (disabled on Right when none is free). A peer already pinned to another identity is
    /// not replaced: that needs an explicit pairing.
    /// </summary>
    public static PeerSettings Apply(AppSettings settings, PairingDevice device, IPAddress address, Guid peerId)
    {
        var peer = settings.Peers.FirstOrDefault(candidate =>
            candidate.Id == peerId || candidate.RemoteDeviceId == device.DeviceId);
        if (peer is not null &&
            ((peer.RemoteDeviceId is { } pinned && pinned != device.DeviceId) ||
             (!string.IsNullOrEmpty(peer.RemoteCertificateFingerprint) &&
              !string.Equals(peer.RemoteCertificateFingerprint, device.CertificateFingerprint, StringComparison.OrdinalIgnoreCase))))
        {
            throw new InvalidOperationException("该设备已固定其他身份，请在设备页核对验证码重新配对。");
        }
        if (peer is null)
        {
            peer = new PeerSettings { Id = peerId };
            settings.Peers.Add(peer);
            var edge = PairingLayoutPlanner.FirstFreeEdge(settings);
            settings.Portals.Add(new PortalSettings
            {
                TargetPeerId = peerId,
                LocalEdge = edge ?? EdgeSide.Right,
                TargetEdge = (edge ?? EdgeSide.Right).Opposite(),
                Enabled = edge is not null
            });
        }
        var host = address.ToString();
        peer.RemoteDeviceId = device.DeviceId;
        peer.RemoteCertificateFingerprint = device.CertificateFingerprint;
        peer.CertificatePairingApproved = true;
        peer.DisplayName = device.DeviceName;
        peer.Host = PeerHostName.Normalize(device.HostName) ?? PeerHostName.Normalize(peer.Host) ?? host;
        peer.LastKnownAddress = host;
        peer.Port = device.InputPort;
        peer.DataPort = device.DataPort;
        peer.Enabled = true;
        // PeerHost mirrors the first peer's host.
        settings.PeerHost = settings.Peers.FirstOrDefault()?.Host ?? string.Empty;
        return peer;
    }
}
