using ZalroLia.Core.Configuration;

namespace ZalroLia.Core.DataTransfer;

/// <summary>
/// Frame shapes of the file clipboard: a capability probe on a reserved transfer id, then offers
/// (the manifest), pull requests (offer id in little-endian GUID form and the manifest's SHA-256,
/// 48 bytes) and cancels (empty), each a single chunk without flags.
/// </summary>
public static class FileClipboardProtocol
{
    public static readonly Guid CapabilityId = new("5B0E6F3A-9C2D-4E71-8A45-D3F2C61B7E90");

    public static bool CanSend(PeerPermissions permissions) => permissions.HasFlag(PeerPermissions.FileSend);

    public static bool CanReceive(PeerPermissions permissions) => permissions.HasFlag(PeerPermissions.FileReceive);

    public static DataFrame Capability(long sequence) => new()
    {
        Kind = DataFrameKind.FileClipboardCapability,
        Sequence = sequence,
        TransferId = CapabilityId,
        ChunkCount = 1
    };

    public static bool IsCapability(DataFrame frame) =>
        frame is { Kind: DataFrameKind.FileClipboardCapability, ChunkIndex: 0, ChunkCount: 1, Flags: DataFrameFlags.None, Payload.IsEmpty: true } &&
        frame.TransferId == CapabilityId;

    public static bool HasValidShape(DataFrame frame) =>
        frame is { ChunkIndex: 0, ChunkCount: 1, Flags: DataFrameFlags.None } && frame.TransferId != CapabilityId && frame.Kind switch
        {
            DataFrameKind.FileClipboardManifestOffer => !frame.Payload.IsEmpty,
            DataFrameKind.FileClipboardRequest => frame.Payload.Length == 48,
            DataFrameKind.FileClipboardCancel => frame.Payload.IsEmpty,
            _ => false
        };
}
