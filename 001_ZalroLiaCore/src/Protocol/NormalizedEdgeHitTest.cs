using ZalroLia.Core.Configuration;

namespace ZalroLia.Core.Protocol;

/// <summary>The edge a normalized pointer position lies on, and the position along that edge.</summary>
public readonly record struct NormalizedEdgeHit(EdgeSide Edge, int AlongPosition);

/// <summary>
/// Edge detection on the 0..65535 scale of pointer frames, for when pixels cannot be read (the
/// secure desktop). It mirrors the pixel test: corners resolve as Left or Right before Top or Bottom.
/// </summary>
public static class NormalizedEdgeHitTest
{
    /// <summary>
    /// The pixel thickness on the normalized scale, where the last pixel maps to 65535. One pixel on
    /// a 1920-wide screen gives 34.
    /// </summary>
    public static int ThicknessFromPixels(int thicknessPixels, int virtualScreenWidth) =>
        (int)Math.Clamp(Math.Round(thicknessPixels * 65535d / Math.Max(1, virtualScreenWidth - 1)), 0, 65535);

    /// <summary>
    /// With thickness 34, x below 34 is Left and x above 65501 is Right; the middle hits nothing.
    /// </summary>
    public static bool TryResolve(int x, int y, int normalizedThickness, out NormalizedEdgeHit hit)
    {
        EdgeSide? edge = x < normalizedThickness ? EdgeSide.Left
            : x > 65535 - normalizedThickness ? EdgeSide.Right
            : y < normalizedThickness ? EdgeSide.Top
            : y > 65535 - normalizedThickness ? EdgeSide.Bottom
            : null;
        hit = edge is { } side
            ? new(side, Math.Clamp(side is EdgeSide.Left or EdgeSide.Right ? y : x, 0, 65535))
            : default;
        return edge.HasValue;
    }
}
