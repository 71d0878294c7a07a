using ZalroLia.Core.Configuration;

namespace ZalroLia.Core.Session;

/// <summary>
/// Maps a position along an edge (0..65535) between a portal's stretch of the local edge and the
/// whole target edge. ToTarget stretches the span onto the target edge; ToLocal is its inverse.
/// A span outside 0..1 or an empty one stands for the whole edge.
/// </summary>
public static class PortalCoordinateMapper
{
    private const int EdgeRange = 65_535;

    public static int ToTarget(int position, PortalSettings portal)
    {
        var (start, end) = Span(portal);
        var ratio = (Math.Clamp(position, 0, EdgeRange) / (double)EdgeRange - start) / (end - start);
        return (int)Math.Round(Math.Clamp(ratio, 0, 1) * EdgeRange);
    }

    public static int ToLocal(int position, PortalSettings portal)
    {
        var (start, end) = Span(portal);
        var ratio = start + Math.Clamp(position, 0, EdgeRange) / (double)EdgeRange * (end - start);
        return (int)Math.Round(ratio * EdgeRange);
    }

    private static (double Start, double End) Span(PortalSettings portal)
    {
        ArgumentNullException.ThrowIfNull(portal);
        return TopologyGraph.HasValidSpan(portal) ? (portal.StartRatio, portal.EndRatio) : (0, 1);
    }
}
