namespace ZalroLia.Core.Configuration;

/// <summary>A screen edge. The number is sent in input frames, so the values are wire format.</summary>
public enum EdgeSide
{
    Left = 0,
    Right = 1,
    Top = 2,
    Bottom = 3
}

public static class EdgeSideExtensions
{
    /// <summary>The edge facing this one: Left and Right swap, Top and Bottom swap.</summary>
    public static EdgeSide Opposite(this EdgeSide edge) => edge switch
    {
        EdgeSide.Left => EdgeSide.Right,
        EdgeSide.Right => EdgeSide.Left,
        EdgeSide.Top => EdgeSide.Bottom,
        EdgeSide.Bottom => EdgeSide.Top,
        _ => throw new ArgumentOutOfRangeException(nameof(edge))
    };
}
