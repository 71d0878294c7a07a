/*
 * Compares two peer-settings lists by Id and reports each peer that was added, removed, enabled,
 * disabled or otherwise edited. Between puts both lists into dictionaries and checks every old
 * peer against the candidate list. Peers whose Id is new are then added as Added entries. Each
 * PeerChange keeps the before and after settings, so callers can tell whether the peer must stop,
 * or whether its input or data connection must be rebuilt.
 */
using ZalroLia.Core.Configuration;

namespace ZalroLia.Windows.Configuration;

internal sealed record PeerChange(Guid PeerId, PeerChangeKind Kind, PeerSettings? Previous, PeerSettings? Current)
{
    /// <summary>
    /// Removed and Disabled are treated the same here: both mean the peer should stop at runtime,
    /// although a disabled peer keeps its settings.
    /// </summary>
    internal bool IsRuntimeRemoval => Kind is PeerChangeKind.Removed or PeerChangeKind.Disabled;

    /// <summary>
    /// Added and Enabled always reconnect. Updated reconnects only when identity, certificate
    /// trust, Host (case-insensitive), Port or the subnet restriction changed. An edit to only
    /// DisplayName, LastKnownAddress, Permissions or DataPort gives false, as do Removed and
    /// Disabled.
    /// </summary>
    internal bool RequiresInputReconnect => Kind switch
    {
        PeerChangeKind.Added or PeerChangeKind.Enabled => true,
        PeerChangeKind.Updated when Previous is not null && Current is not null =>
            Previous.RemoteDeviceId != Current.RemoteDeviceId ||
            !string.Equals(Previous.RemoteCertificateFingerprint, Current.RemoteCertificateFingerprint, StringComparison.Ordinal) ||
            Previous.CertificatePairingApproved != Current.CertificatePairingApproved ||
            !string.Equals(Previous.Host, Current.Host, StringComparison.OrdinalIgnoreCase) ||
            Previous.Port != Current.Port ||
            Previous.RestrictToLocalSubnet != Current.RestrictToLocalSubnet,
        _ => false
    };

    /// <summary>
    /// Same rule as RequiresInputReconnect, but it compares DataPort instead of Port. For example,
    /// if only Port changes from 1000 to 1001, input reconnects and data does not.
    /// </summary>
    internal bool RequiresDataReconnect => Kind switch
    {
        PeerChangeKind.Added or PeerChangeKind.Enabled => true,
        PeerChangeKind.Updated when Previous is not null && Current is not null =>
            Previous.RemoteDeviceId != Current.RemoteDeviceId ||
            !string.Equals(Previous.RemoteCertificateFingerprint, Current.RemoteCertificateFingerprint, StringComparison.Ordinal) ||
            Previous.CertificatePairingApproved != Current.CertificatePairingApproved ||
            !string.Equals(Previous.Host, Current.Host, StringComparison.OrdinalIgnoreCase) ||
            Previous.DataPort != Current.DataPort ||
            Previous.RestrictToLocalSubnet != Current.RestrictToLocalSubnet,
        _ => false
    };
}

internal sealed class PeerChangeSet
{
    private PeerChangeSet(IReadOnlyList<PeerChange> changes) => Changes = changes;

    internal IReadOnlyList<PeerChange> Changes { get; }

    internal bool HasChanges => Changes.Count > 0;

    /// <summary>
    /// Enabled and Disabled toggles do not count, because the peer stays in the list.
    /// </summary>
    internal bool CountChanged => Changes.Any(change => change.Kind is PeerChangeKind.Added or PeerChangeKind.Removed);

    internal static PeerChangeSet Between(IEnumerable<PeerSettings> previous, IEnumerable<PeerSettings> candidate)
    {
        // ToDictionary throws if either list holds the same Id twice.
        var before = previous.ToDictionary(peer => peer.Id);
        var after = candidate.ToDictionary(peer => peer.Id);
        var changes = new List<PeerChange>();
        foreach (var old in before.Values)
        {
            if (!after.TryGetValue(old.Id, out var current))
                changes.Add(new PeerChange(old.Id, PeerChangeKind.Removed, old, null));
            else if (old.Enabled != current.Enabled)
                changes.Add(new PeerChange(old.Id, current.Enabled ? PeerChangeKind.Enabled : PeerChangeKind.Disabled, old, current));
            else if (!PeerEquals(old, current))
                changes.Add(new PeerChange(old.Id, PeerChangeKind.Updated, old, current));
        }

        foreach (var added in after.Values)
        {
            if (!before.ContainsKey(added.Id))
                changes.Add(new PeerChange(added.Id, PeerChangeKind.Added, null, added));
        }

        return new PeerChangeSet(changes);
    }

    /// <summary>
    /// Enabled is left out because Between checks it first, and Id already matched as the
    /// dictionary key.
    /// </summary>
    private static bool PeerEquals(PeerSettings left, PeerSettings right)
        => left.RemoteDeviceId == right.RemoteDeviceId &&
           string.Equals(left.RemoteCertificateFingerprint, right.RemoteCertificateFingerprint, StringComparison.Ordinal) &&
           left.CertificatePairingApproved == right.CertificatePairingApproved &&
           string.Equals(left.DisplayName, right.DisplayName, StringComparison.Ordinal) &&
           string.Equals(left.Host, right.Host, StringComparison.OrdinalIgnoreCase) &&
           string.Equals(left.LastKnownAddress, right.LastKnownAddress, StringComparison.OrdinalIgnoreCase) &&
           left.Port == right.Port &&
           left.DataPort == right.DataPort &&
           left.RestrictToLocalSubnet == right.RestrictToLocalSubnet &&
           left.Permissions == right.Permissions;
}
