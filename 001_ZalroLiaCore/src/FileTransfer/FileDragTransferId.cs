using System.Buffers.Binary;
using System.Security.Cryptography;

namespace ZalroLia.Core.FileTransfer;

/// <summary>
/// The transfer id of a cross-screen file drag. The sender derives it from its own device id and
/// the receiver from the sender's authenticated device id, so both get the same id for a drag
/// generation and the receiver can bind a reviewed drop folder before the offer arrives.
/// </summary>
public static class FileDragTransferId
{
    public static bool TryDerive(Guid deviceId, int generation, out Guid transferId)
    {
        transferId = Guid.Empty;
        if (deviceId == Guid.Empty || generation <= 0) return false;
        var tag = "ZalroLia/file-drag/v1"u8;
        Span<byte> input = stackalloc byte[tag.Length + 20];
        tag.CopyTo(input);
        deviceId.TryWriteBytes(input.Slice(tag.Length, 16), bigEndian: true, out _);
        BinaryPrimitives.WriteInt32BigEndian(input[(tag.Length + 16)..], generation);
        transferId = new Guid(SHA256.HashData(input).AsSpan(0, 16), bigEndian: true);
        return transferId != Guid.Empty;
    }
}
