namespace ZalroLia.Core.Configuration;

/// <summary>
/// The peers and the portals that lead to them, checked as a whole. The constructor throws
/// InvalidOperationException for a repeated peer or portal id, a portal to a peer that is not
/// listed, an unknown edge, a span outside 0..1 or an empty one, and two enabled portals that share
/// a stretch of the same display edge.
/// </summary>
public sealed class TopologyGraph
{
    public TopologyGraph(IEnumerable<PeerSettings> peers, IEnumerable<PortalSettings> portals)
    {
        ArgumentNullException.ThrowIfNull(peers);
        ArgumentNullException.ThrowIfNull(portals);
        var peerMap = new Dictionary<Guid, PeerSettings>();
        foreach (var peer in peers)
        {
            if (!peerMap.TryAdd(peer.Id, peer)) throw new InvalidOperationException("设备标识重复。");
        }

        List<PortalSettings> portalList = [.. portals];
        var portalIds = new HashSet<Guid>();
        for (var index = 0; index < portalList.Count; index++)
        {
            var portal = portalList[index];
            if (!portalIds.Add(portal.Id)) throw new InvalidOperationException("屏幕入口标识重复。");
            if (!peerMap.ContainsKey(portal.TargetPeerId)) throw new InvalidOperationException("屏幕入口指向未配置的设备。");
            if (!Enum.IsDefined(portal.LocalEdge) || !Enum.IsDefined(portal.TargetEdge) || !HasValidSpan(portal))
                throw new InvalidOperationException("屏幕入口的边缘或范围无效。");
            if (portal.Enabled && portalList.Take(index).Any(other => other.Enabled && Overlaps(other, portal)))
                throw new InvalidOperationException("两个屏幕入口占用了同一段屏幕边缘。");
        }

        Peers = peerMap;
        Portals = portalList;
    }

    internal IReadOnlyDictionary<Guid, PeerSettings> Peers { get; }

    internal IReadOnlyList<PortalSettings> Portals { get; }

    /// <summary>NaN fails every comparison, so it is refused too.</summary>
    internal static bool HasValidSpan(PortalSettings portal) =>
        portal.StartRatio >= 0 && portal.StartRatio < portal.EndRatio && portal.EndRatio <= 1;

    /// <summary>Spans that only touch at one end do not overlap.</summary>
    internal static bool Overlaps(PortalSettings left, PortalSettings right) =>
        left.LocalEdge == right.LocalEdge &&
        string.Equals(left.LocalDisplayId, right.LocalDisplayId, StringComparison.OrdinalIgnoreCase) &&
        left.StartRatio < right.EndRatio && right.StartRatio < left.EndRatio;
}
