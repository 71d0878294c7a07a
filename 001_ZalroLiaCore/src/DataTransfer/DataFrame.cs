/*
 * Carries one link frame as a DataFrame and converts its metadata to and from a fixed 48-byte
 * big-endian header. The payload bytes themselves are never written here; only their length is
 * stored, at offset 8. EncodeHeader and TryDecodeHeader both run the shared IsValid rules, so a
 * header the encoder produces passes the decoder. A malformed incoming header yields false instead
 * of an exception, and heartbeats and data chunks follow different field rules inside IsValid.
 */
using System.Buffers.Binary;
namespace ZalroLia.Core.DataTransfer;
/// <summary>表示通过最新的可靠二进制链接传输数据的受边界保证的帧。</summary>
public sealed record DataFrame
{
    /// <summary>了解协议会话生命周期需求所需帧的种类。</summary>
    public required DataFrameKind Kind { get; init; }
    /// <summary>在单一方向性数据流中提供唯一序列。</summary>
    public required long Sequence { get; init; }
    /// <summary>获取 GUID 传输句柄，或者使用空 GUID 表示心跳。</summary>
    public Guid TransferId { get; init; }
    /// <summary>在有效负载分块之前获取从零开始的分块索引。</summary>
    public int ChunkIndex { get; init; }
    /// <summary>获取已知分块总数，无论是接收还是已完成的接收。</summary>
    public int ChunkCount { get; init; }
    /// <summary>保存用于兼容性的按块标志。</summary>
    public uint Flags { get; init; }
    /// <summary>避免分配大型缓冲区，持有对借来的分块数据的引用。</summary>
    public ReadOnlyMemory<byte> Payload { get; init; }
    /// <summary>创建一个不携带有效负载的空心跳帧。</summary>
    public static DataFrame Heartbeat(long sequence) => new() { Kind = DataFrameKind.Heartbeat, Sequence = sequence };
}
/// <summary>对 48 字节协议头和可检测的无效字节进行编码/解码。</summary>
public static class DataFrameCodec
{
    /// <summary>仅写入有限长度的头，以便上层可以保留选择的分块。</summary>
    public static void EncodeHeader(DataFrame frame, Span<byte> destination)
    {
        ArgumentNullException.ThrowIfNull(frame);
        // The header occupies bytes 0–47 in this order: magic value, version, kind, payload
        // length, sequence, 16-byte transfer id, chunk index, chunk count and flags.
        if (destination.Length < 48) throw new ArgumentException("数据帧头缓冲区不足。", nameof(destination));
        // Validation runs before anything is written, so an invalid frame throws and leaves the
        // destination untouched.
        Validate(frame);
        destination[..48].Clear();
        BinaryPrimitives.WriteUInt32BigEndian(destination, 0x4C4D4431u);
        BinaryPrimitives.WriteUInt16BigEndian(destination[4..], 1);
        BinaryPrimitives.WriteUInt16BigEndian(destination[6..], (ushort)frame.Kind);
        BinaryPrimitives.WriteInt32BigEndian(destination[8..], frame.Payload.Length);
        BinaryPrimitives.WriteInt64BigEndian(destination[12..], frame.Sequence);
        // The id is written big-endian to match the big-endian read in TryDecodeHeader; if the two
        // flags differed, the id would come back with its bytes reordered.
        if (!frame.TransferId.TryWriteBytes(destination.Slice(20, 16), true, out var guidWritten) || guidWritten != 16) throw new InvalidOperationException("无法编码传输 ID。");
        BinaryPrimitives.WriteInt32BigEndian(destination[36..], frame.ChunkIndex);
        BinaryPrimitives.WriteInt32BigEndian(destination[40..], frame.ChunkCount);
        BinaryPrimitives.WriteUInt32BigEndian(destination[44..], frame.Flags);
    }
    /// <summary>在检查类型、大小和协议不变量之后解码一个头。</summary>
    public static bool TryDecodeHeader(ReadOnlySpan<byte> source, out DataFrameHeader header)
    {
        header = default;
        // Short input, a different magic value or a version other than 1 returns false before any
        // other field is read.
        if (source.Length < 48 || BinaryPrimitives.ReadUInt32BigEndian(source) != 0x4C4D4431u || BinaryPrimitives.ReadUInt16BigEndian(source[4..]) != 1) return false;
        var kindValue = BinaryPrimitives.ReadUInt16BigEndian(source[6..]);
        var payloadLength = BinaryPrimitives.ReadInt32BigEndian(source[8..]);
        var sequence = BinaryPrimitives.ReadInt64BigEndian(source[12..]);
        var transferId = new Guid(source.Slice(20, 16), true);
        var chunkIndex = BinaryPrimitives.ReadInt32BigEndian(source[36..]);
        var chunkCount = BinaryPrimitives.ReadInt32BigEndian(source[40..]);
        var flags = BinaryPrimitives.ReadUInt32BigEndian(source[44..]);
        // The kind must be a defined enum value, and then the same invariants as Validate apply;
        // header stays default on every false return.
        if (!Enum.IsDefined(typeof(DataFrameKind), kindValue) || !IsValid((DataFrameKind)kindValue, sequence, transferId, chunkIndex, chunkCount, payloadLength)) return false;
        header = new DataFrameHeader((DataFrameKind)kindValue, sequence, transferId, chunkIndex, chunkCount, flags, payloadLength);
        return true;
    }
    /// <summary>在接收/发送边界之前执行一个防御性的验证。</summary>
    public static void Validate(DataFrame frame)
    {
        // Unlike TryDecodeHeader, failure here throws InvalidDataException, which EncodeHeader
        // passes on to its caller.
        if (!Enum.IsDefined(frame.Kind) || !IsValid(frame.Kind, frame.Sequence, frame.TransferId, frame.ChunkIndex, frame.ChunkCount, frame.Payload.Length)) throw new InvalidDataException("数据帧字段无效或超出协议上限。");
    }
    /// <summary>拒绝畸形的身份元数据、索引和头部长度。</summary>
    private static bool IsValid(DataFrameKind kind, long sequence, Guid transferId, int chunkIndex, int chunkCount, int payloadLength)
    {
        // Sequence numbers must be at least 1, and a negative payload length or one over 1,048,576
        // bytes is rejected for both frame kinds.
        if (sequence <= 0 || payloadLength is < 0 or > 1048576) return false;
        // A heartbeat must carry the empty id, a zero index and count, and no payload.
        if (kind == DataFrameKind.Heartbeat) return transferId == Guid.Empty && chunkIndex == 0 && chunkCount == 0 && payloadLength == 0;
        // A data chunk needs a non-empty id, a count from 1 to 1,000,000 and an index inside that
        // count. For example, a count of 4 allows indexes 0 to 3, so index 4 fails. An empty
        // payload is still accepted.
        return transferId != Guid.Empty && chunkCount is >= 1 and <= 1000000 && chunkIndex >= 0 && chunkIndex < chunkCount;
    }
}
