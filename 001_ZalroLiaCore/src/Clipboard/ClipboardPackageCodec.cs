using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ZalroLia.Core.DataTransfer;

namespace ZalroLia.Core.Clipboard;

/// <summary>
/// One clipboard snapshot on the data channel: a ClipboardManifest frame carrying the manifest as
/// JSON, then the package (the formats' bytes back to back, in manifest order) in ClipboardChunk
/// frames of at most 512 KiB under the same transfer id. A controller asks a peer for its clipboard
/// with a ClipboardRequest frame; the reply is an ordinary package under the request's id.
/// </summary>
public static class ClipboardPackageCodec
{
    public const int ChunkBytes = 512 * 1024;
    public const int MaxPackageBytes = 64 * 1024 * 1024;
    internal const int MaxManifestBytes = 16 * 1024;

    /// <summary>The frames of one snapshot, manifest first. Throws when the content holds nothing to send or is too large.</summary>
    public static IReadOnlyList<DataFrame> Encode(ClipboardContent content, Guid transferId, Guid originDeviceId, Guid originInstanceId,
        long revision, ClipboardDeliveryMode deliveryMode, int controlGeneration, Func<long> nextSequence)
    {
        var formats = Formats(content);
        var packageBytes = formats.Sum(format => (long)format.Bytes.Length);
        if (packageBytes is 0 or > MaxPackageBytes) throw new InvalidDataException("剪贴板内容为空或超过 64 MiB。");
        var package = new byte[packageBytes];
        var offset = 0;
        foreach (var (_, bytes) in formats)
        {
            bytes.Span.CopyTo(package.AsSpan(offset));
            offset += bytes.Length;
        }
        var chunkCount = (package.Length + ChunkBytes - 1) / ChunkBytes;
        var manifest = new ClipboardTransferManifest
        {
            OriginDeviceId = originDeviceId,
            OriginInstanceId = originInstanceId,
            Revision = revision,
            DeliveryMode = deliveryMode,
            ControlGeneration = controlGeneration,
            PackageBytes = package.Length,
            ChunkBytes = ChunkBytes,
            ChunkCount = chunkCount,
            PackageSha256 = Convert.ToHexString(SHA256.HashData(package)),
            ContentSha256 = ContentSha256(formats),
            Formats = [.. formats.Select(format => new ClipboardFormatManifest { Kind = format.Kind, Bytes = format.Bytes.Length })]
        };
        var frames = new List<DataFrame>(chunkCount + 1)
        {
            new() { Kind = DataFrameKind.ClipboardManifest, Sequence = nextSequence(), TransferId = transferId, ChunkCount = 1,
                Payload = JsonSerializer.SerializeToUtf8Bytes(manifest) }
        };
        for (var index = 0; index < chunkCount; index++)
        {
            var start = index * ChunkBytes;
            frames.Add(new DataFrame
            {
                Kind = DataFrameKind.ClipboardChunk, Sequence = nextSequence(), TransferId = transferId, ChunkIndex = index,
                ChunkCount = chunkCount, Payload = package.AsMemory(start, Math.Min(ChunkBytes, package.Length - start))
            });
        }
        return frames;
    }

    public static DataFrame Request(Guid requestId, int controlGeneration, long sequence)
    {
        var payload = new byte[4];
        BinaryPrimitives.WriteInt32BigEndian(payload, controlGeneration);
        return new DataFrame { Kind = DataFrameKind.ClipboardRequest, Sequence = sequence, TransferId = requestId, ChunkCount = 1, Payload = payload };
    }

    public static bool TryReadRequest(DataFrame frame, out int controlGeneration)
    {
        controlGeneration = 0;
        if (frame is not { Kind: DataFrameKind.ClipboardRequest, ChunkIndex: 0, ChunkCount: 1, Flags: DataFrameFlags.None } ||
            frame.Payload.Length != 4) return false;
        controlGeneration = BinaryPrimitives.ReadInt32BigEndian(frame.Payload.Span);
        return controlGeneration != 0;
    }

    internal static List<(ClipboardFormatKind Kind, ReadOnlyMemory<byte> Bytes)> Formats(ClipboardContent content)
    {
        List<(ClipboardFormatKind, ReadOnlyMemory<byte>)> formats = [];
        if (!string.IsNullOrEmpty(content.Text)) formats.Add((ClipboardFormatKind.Text, Encoding.UTF8.GetBytes(content.Text)));
        if (!content.Image.IsEmpty) formats.Add((ClipboardFormatKind.Image, content.Image));
        return formats;
    }

    /// <summary>Each format's kind (1 byte), length (4 bytes, big-endian) and bytes, hashed in order.</summary>
    internal static string ContentSha256(IEnumerable<(ClipboardFormatKind Kind, ReadOnlyMemory<byte> Bytes)> formats)
    {
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        Span<byte> header = stackalloc byte[5];
        foreach (var (kind, bytes) in formats)
        {
            header[0] = (byte)kind;
            BinaryPrimitives.WriteInt32BigEndian(header[1..], bytes.Length);
            hash.AppendData(header);
            hash.AppendData(bytes.Span);
        }
        return Convert.ToHexString(hash.GetHashAndReset());
    }
}
