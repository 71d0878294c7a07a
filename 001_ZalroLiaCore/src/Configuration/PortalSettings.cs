namespace ZalroLia.Core.Configuration;

/// <summary>
/// A stretch of one local screen edge that leads to a peer. StartRatio and EndRatio mark the
/// stretch along the local edge (0 to 1); crossing it enters the peer's display at TargetEdge.
/// The display id "primary" stands for whichever display is primary.
/// </summary>
public sealed class PortalSettings
{
    public Guid Id { get; set; } = Guid.NewGuid();

    public bool Enabled { get; set; } = true;

    public Guid TargetPeerId { get; set; }

    public string LocalDisplayId { get; set; } = "primary";

    public EdgeSide LocalEdge { get; set; } = EdgeSide.Right;

    public double StartRatio { get; set; }

    public double EndRatio { get; set; } = 1;

    public string TargetDisplayId { get; set; } = "primary";

    public EdgeSide TargetEdge { get; set; } = EdgeSide.Left;

    /// <summary>Raised when the placement moves, so both hosts settle on the newest layout.</summary>
    public long Revision { get; set; }
}
