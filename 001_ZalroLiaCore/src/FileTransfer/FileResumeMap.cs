using System.Buffers.Binary;

namespace ZalroLia.Core.FileTransfer;

/// <summary>
/// The chunks a receiver asks for. Encoded as an i32 big-endian chunk total, then a bitmap of
/// ceil(total / 8) bytes, least significant bit first, a set bit meaning requested. Padding bits
/// are zero, so one set of chunks always encodes to the same bytes.
/// </summary>
public sealed class FileResumeMap
{
    // The frame header's chunk-count limit.
    private const int MaximumChunks = 1000000;
    private readonly byte[] bitmap;

    private FileResumeMap(int totalChunks, byte[] bitmap)
    {
        TotalChunks = totalChunks;
        this.bitmap = bitmap;
        RequestedChunks = bitmap.Sum(value => System.Numerics.BitOperations.PopCount(value));
    }

    public int TotalChunks { get; }

    public int RequestedChunks { get; }

    public IEnumerable<int> RequestedIndices =>
        Enumerable.Range(0, TotalChunks).Where(index => (bitmap[index >> 3] & (1 << (index & 7))) != 0);

    /// <summary>Requests every chunk not marked received.</summary>
    internal static FileResumeMap Missing(bool[] received)
    {
        var bitmap = new byte[(received.Length + 7) / 8];
        for (var index = 0; index < received.Length; index++)
        {
            if (!received[index]) bitmap[index >> 3] |= (byte)(1 << (index & 7));
        }
        return new FileResumeMap(received.Length, bitmap);
    }

    public byte[] Encode()
    {
        var payload = new byte[4 + bitmap.Length];
        BinaryPrimitives.WriteInt32BigEndian(payload, TotalChunks);
        bitmap.CopyTo(payload, 4);
        return payload;
    }

    public static FileResumeMap Decode(ReadOnlySpan<byte> payload)
    {
        var total = payload.Length >= 4 ? BinaryPrimitives.ReadInt32BigEndian(payload) : -1;
        if (total is < 0 or > MaximumChunks || payload.Length != 4 + (total + 7) / 8 ||
            total % 8 != 0 && payload[^1] >> (total % 8) != 0)
        {
            throw new InvalidDataException("续传位图格式无效。");
        }
        return new FileResumeMap(total, payload[4..].ToArray());
    }
}
