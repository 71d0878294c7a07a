using System.Buffers.Binary;

namespace ZalroLia.Core.Protocol;

/// <summary>
/// Wire codec of the input session. Every frame is 32 bytes, big-endian: magic at 0, kind at 4,
/// sequence at 8, Data1 to Data4 at 16 to 31.
/// </summary>
public static class FrameReader
{
    private const int FrameLength = 32;
    private const uint Magic = 0x4C4D4931u;

    /// <summary>Refuses an undefined kind or a sequence below 1 before anything is written.</summary>
    public static async Task WriteAsync(Stream stream, InputMessage message, CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(stream);
        if (!IsValid(message.Kind, message.Sequence)) throw new InvalidDataException("输入帧类型或序列无效。");
        var frame = new byte[FrameLength];
        BinaryPrimitives.WriteUInt32BigEndian(frame, Magic);
        BinaryPrimitives.WriteInt32BigEndian(frame.AsSpan(4), (int)message.Kind);
        BinaryPrimitives.WriteInt64BigEndian(frame.AsSpan(8), message.Sequence);
        BinaryPrimitives.WriteInt32BigEndian(frame.AsSpan(16), message.Data1);
        BinaryPrimitives.WriteInt32BigEndian(frame.AsSpan(20), message.Data2);
        BinaryPrimitives.WriteInt32BigEndian(frame.AsSpan(24), message.Data3);
        BinaryPrimitives.WriteInt32BigEndian(frame.AsSpan(28), message.Data4);
        await stream.WriteAsync(frame, token).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns null only when the stream ends before the first byte of a frame. A frame cut short
    /// throws EndOfStreamException; a wrong magic, an unknown kind or a sequence below 1 throws
    /// InvalidDataException.
    /// </summary>
    public static async Task<InputMessage?> ReadAsync(Stream stream, CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(stream);
        var frame = new byte[FrameLength];
        var read = await stream.ReadAsync(frame, token).ConfigureAwait(false);
        if (read == 0) return null;
        await stream.ReadExactlyAsync(frame.AsMemory(read), token).ConfigureAwait(false);
        var kind = (MessageKind)BinaryPrimitives.ReadInt32BigEndian(frame.AsSpan(4));
        var sequence = BinaryPrimitives.ReadInt64BigEndian(frame.AsSpan(8));
        if (BinaryPrimitives.ReadUInt32BigEndian(frame) != Magic || !IsValid(kind, sequence))
            throw new InvalidDataException("收到格式无效的输入帧。");
        return new InputMessage(
            kind,
            sequence,
            BinaryPrimitives.ReadInt32BigEndian(frame.AsSpan(16)),
            BinaryPrimitives.ReadInt32BigEndian(frame.AsSpan(20)),
            BinaryPrimitives.ReadInt32BigEndian(frame.AsSpan(24)),
            BinaryPrimitives.ReadInt32BigEndian(frame.AsSpan(28)));
    }

    private static bool IsValid(MessageKind kind, long sequence) => Enum.IsDefined(kind) && sequence > 0;
}
