using System.Buffers.Binary;
using System.Text;
using ZalroLia.Core.Licensing;

namespace ZalroLia.Core.Protocol;

/// <summary>
/// A revocation catalog relayed inside the input session: a LicenseRevocations frame with zero
/// data fields, then a 4-byte big-endian length and that many bytes of the UTF-8 envelope
/// (1 byte to 32 KiB).
/// </summary>
internal static class RevocationRelayPacket
{
    private const int MaximumEnvelopeBytes = 32 * 1024;
    private static readonly Encoding StrictUtf8 = new UTF8Encoding(false, throwOnInvalidBytes: true);

    internal static async Task WriteAsync(
        Stream stream,
        VerifiedLicenseRevocations catalog,
        long sequence,
        CancellationToken token)
    {
        var body = StrictUtf8.GetBytes(catalog.Envelope);
        if (body.Length is < 1 or > MaximumEnvelopeBytes) throw new InvalidDataException("撤销清单大小超出中继上限。");
        var packet = new byte[4 + body.Length];
        BinaryPrimitives.WriteInt32BigEndian(packet, body.Length);
        body.CopyTo(packet, 4);
        await FrameReader.WriteAsync(
                stream,
                new InputMessage(MessageKind.LicenseRevocations, sequence, 0, 0, 0, 0),
                token)
            .ConfigureAwait(false);
        await stream.WriteAsync(packet, token).ConfigureAwait(false);
    }

    /// <summary>The header has already been read; this reads and bounds the body that follows it.</summary>
    internal static async Task<string> ReadAsync(Stream stream, InputMessage header, CancellationToken token)
    {
        if (header.Kind != MessageKind.LicenseRevocations ||
            header.Data1 != 0 || header.Data2 != 0 || header.Data3 != 0 || header.Data4 != 0)
        {
            throw new InvalidDataException("撤销管理包头无效。");
        }
        var prefix = new byte[4];
        await stream.ReadExactlyAsync(prefix, token).ConfigureAwait(false);
        var length = BinaryPrimitives.ReadInt32BigEndian(prefix);
        if (length is < 1 or > MaximumEnvelopeBytes) throw new InvalidDataException("撤销管理包长度无效。");
        var body = new byte[length];
        await stream.ReadExactlyAsync(body, token).ConfigureAwait(false);
        try
        {
            return StrictUtf8.GetString(body);
        }
        catch (DecoderFallbackException exception)
        {
            throw new InvalidDataException("撤销管理包不是有效 UTF-8。", exception);
        }
    }
}
