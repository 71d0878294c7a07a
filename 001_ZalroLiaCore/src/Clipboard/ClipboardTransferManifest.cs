/*
 * Describes one clipboard transfer: its origin and revision, its delivery settings, how the
 * package is split into chunks, SHA-256 digests stored as strings, and the byte size of each
 * clipboard format it holds.
 */
namespace ZalroLia.Core.Clipboard;

public sealed record ClipboardTransferManifest
{
    public int Version { get; init; } = 2;
    public Guid OriginDeviceId { get; init; }
    public Guid OriginInstanceId { get; init; }
    public long Revision { get; init; }
    public ClipboardDeliveryMode DeliveryMode { get; init; } = ClipboardDeliveryMode.Automatic;
    public int ControlGeneration { get; init; }
    public int PackageBytes { get; init; }
    public int ChunkBytes { get; init; }
    public int ChunkCount { get; init; }
    /// <summary>
    /// Both digest strings default to empty, so an unset digest reads as an empty string rather
    /// than null.
    /// </summary>
    public string PackageSha256 { get; init; } = string.Empty;
    public string ContentSha256 { get; init; } = string.Empty;
    public List<ClipboardFormatManifest> Formats { get; init; } = new();
}

public sealed record ClipboardFormatManifest
{
    public ClipboardFormatKind Kind { get; init; }
    public int Bytes { get; init; }
}
