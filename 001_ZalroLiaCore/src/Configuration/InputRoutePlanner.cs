using System.Diagnostics.CodeAnalysis;
using ZalroLia.Core.Session;

namespace ZalroLia.Core.Configuration;

/// <summary>Where control goes: the peer, the portal crossed and the entry position on its edge.</summary>
public sealed record InputRoute(Guid PeerId, PortalSettings Portal, int TargetNormalizedPosition);

public sealed class InputRoutePlanner
{
    private const int EdgeRange = 65_535;
    private readonly TopologyGraph graph;

    public InputRoutePlanner(TopologyGraph graph) => this.graph = graph ?? throw new ArgumentNullException(nameof(graph));

    /// <summary>
    /// Finds the first enabled portal of an enabled peer on this display edge whose span holds the
    /// position (0..65535 along the edge), and maps the position onto the peer's edge. A portal on
    /// "primary" also matches whichever display is primary.
    /// </summary>
    public bool TryRoute(string displayId, bool isPrimaryDisplay, EdgeSide edge, int position, [NotNullWhen(true)] out InputRoute? route)
    {
        foreach (var portal in graph.Portals)
        {
            if (!portal.Enabled || portal.LocalEdge != edge || !graph.Peers[portal.TargetPeerId].Enabled ||
                position < portal.StartRatio * EdgeRange || position > portal.EndRatio * EdgeRange)
                continue;
            if (!string.Equals(portal.LocalDisplayId, displayId, StringComparison.OrdinalIgnoreCase) &&
                !(isPrimaryDisplay && string.Equals(portal.LocalDisplayId, "primary", StringComparison.OrdinalIgnoreCase)))
                continue;
            route = new InputRoute(portal.TargetPeerId, portal, PortalCoordinateMapper.ToTarget(position, portal));
            return true;
        }

        route = null;
        return false;
    }
}
