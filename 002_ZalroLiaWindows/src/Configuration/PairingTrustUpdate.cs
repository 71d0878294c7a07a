/*
 * Relates an incoming pairing device to the stored peers and guards identity replacement. Resolve
 * finds the single existing peer, if any, that shares the device id, host or last known address.
 * RequiresReplacement reports when that peer is already bound to a different id or fingerprint.
 * PairingReplacementApproval records the peer and the presented identity at approval time, so the
 * change can be refused later if anything has moved since then.
 */
using ZalroLia.Core.Configuration;
using ZalroLia.Core.Networking;

namespace ZalroLia.Windows.Configuration;

internal sealed record PairingReplacementApproval(
    PeerSettings Previous,
    Guid PresentedDeviceId,
    string PresentedFingerprint)
{
    /// <summary>
    /// True only if the stored peer is unchanged from the snapshot and the device now presenting
    /// has the approved id and fingerprint. Fingerprints are compared case-insensitively.
    /// </summary>
    internal bool Allows(PeerSettings current, PairingDevice device) =>
        PairingTrustUpdate.Matches(current, Previous) &&
            PresentedDeviceId == device.DeviceId &&
            string.Equals(
                PresentedFingerprint,
                device.CertificateFingerprint,
                StringComparison.OrdinalIgnoreCase);
}

internal static class PairingTrustUpdate
{
    internal static PeerSettings? Resolve(
        AppSettings settings,
        PairingDevice device,
        string host)
    {
        // A peer matching on several criteria still counts once, because Where yields each peer
        // only once.
        var matches = settings.Peers.Where(peer =>
            peer.RemoteDeviceId == device.DeviceId ||
            peer.Host == host ||
            peer.LastKnownAddress == host).ToArray();
        // Two or more candidate peers throw instead of picking one.
        if (matches.Length > 1)
        {
            throw new InvalidOperationException("该身份或地址存在重复设备，请先移除重复条目再配对。");
        }

        // No match returns null, meaning the device is new.
        return matches.SingleOrDefault();
    }

    /// <summary>
    /// Example: a stored id A against a presented id B returns true. A peer with no id and an empty
    /// fingerprint returns false, because nothing is bound yet.
    /// </summary>
    internal static bool RequiresReplacement(PeerSettings peer, PairingDevice device) =>
        peer.RemoteDeviceId is { } remoteId && remoteId != device.DeviceId ||
            !string.IsNullOrEmpty(peer.RemoteCertificateFingerprint) &&
            !string.Equals(
                peer.RemoteCertificateFingerprint,
                device.CertificateFingerprint,
                StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Any difference in these fields means the peer was edited after the approval was captured.
    /// </summary>
    internal static bool Matches(PeerSettings current, PeerSettings approved) =>
        current.Id == approved.Id &&
            current.RemoteDeviceId == approved.RemoteDeviceId &&
            string.Equals(
                current.RemoteCertificateFingerprint,
                approved.RemoteCertificateFingerprint,
                StringComparison.OrdinalIgnoreCase) &&
            current.CertificatePairingApproved == approved.CertificatePairingApproved &&
            current.Host == approved.Host &&
            current.LastKnownAddress == approved.LastKnownAddress;
}
