/*
 * Runs a two-phase peer handshake over one stream. ExchangeAsync sends a Hello frame with protocol
 * version 8 and an extension bitmask, plus an identity frame, then reads and checks the remote
 * pair. ExchangeCapabilitiesAsync then swaps permission frames, length-prefixed device names and,
 * optionally, host names. Each phase writes and flushes all local data before reading, so both
 * sides can send at once. The capability phase rejects a frame whose sequence is not above
 * lastRemoteSequence, which lets the sequence from the first phase's result chain the two.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using ZalroLia.Core.Protocol;
using System.Linq;
using System.Security.Authentication;
using System.Text;

namespace ZalroLia.Core.Transport;

internal static class PeerProtocolHandshake
{
    /// <summary>
    /// Distinct powers of two, ORed into Hello's Data2; the host-name bit is always advertised, the
    /// other two only when the caller passes them.
    /// </summary>
    internal const int HostNameMetadataExtension = 1;
    internal const int ExplicitFileDestinationExtension = 2;
    internal const int RevocationRelayExtension = 4;
    internal static async Task<ZalroLia.Core.Transport.PeerHandshakeResult> ExchangeAsync(System.IO.Stream stream, System.Guid localDeviceId, Func<long> nextSequence, CancellationToken cancellationToken, int additionalExtensions = 0)
    {
        if (localDeviceId == Guid.Empty) throw new InvalidOperationException("本机设备 ID 不能为空。");
        // Only bits 2 and 4 may be passed; passing 1 (already added below) or 8 throws.
        if ((additionalExtensions & ~(ExplicitFileDestinationExtension | RevocationRelayExtension)) != 0) throw new ArgumentOutOfRangeException(nameof(additionalExtensions));
        int localExtensions = HostNameMetadataExtension | additionalExtensions;
        var hello = ZalroLia.Core.Protocol.InputMessage.Hello(nextSequence(), protocolVersion: 8);
        hello.Data2 = localExtensions;
        await ZalroLia.Core.Protocol.FrameReader.WriteAsync(stream, hello, cancellationToken).ConfigureAwait(false);
        await ZalroLia.Core.Protocol.FrameReader.WriteAsync(stream, ZalroLia.Core.Protocol.InputMessage.PeerIdentity(nextSequence(), localDeviceId), cancellationToken)
            .ConfigureAwait(false);
        // Flushing before reading gets both frames to the peer, so a buffered stream cannot leave
        // both sides waiting.
        await stream.FlushAsync(cancellationToken).ConfigureAwait(false);

        var remoteHello = await ReadRequiredAsync(stream, cancellationToken).ConfigureAwait(false);
        if (remoteHello.Kind != ZalroLia.Core.Protocol.MessageKind.Hello)
            throw new AuthenticationException("对端未提供有效的协议握手。");
        // Data1 carries the remote version, which must equal 8 exactly; there is no negotiation
        // down.
        if (remoteHello.Data1 != 8) throw new ProtocolVersionMismatchException(remoteHello.Data1);
        var remote = await ReadRequiredAsync(stream, cancellationToken).ConfigureAwait(false);
        // A remote claiming this device's own ID, as on a looped-back connection, is rejected.
        if (!remote.TryGetPeerDeviceId(out var remoteId) || remoteId == localDeviceId)
            throw new AuthenticationException("对端设备身份无效。");
        // The identity frame must carry a strictly larger sequence than the remote Hello.
        if (remote.Sequence <= remoteHello.Sequence) throw new AuthenticationException("对端握手序列无效。");
        // Every feature is off if the remote sets Data3 or Data4 or advertises a bit not sent
        // locally; local 5 (1|4) with remote 3 gives 3 & ~5 = 2, so commonKnown is false.
        bool commonKnown = remoteHello.Data3 == 0 && remoteHello.Data4 == 0 &&
            (remoteHello.Data2 & ~localExtensions) == 0;
        // Relay needs bit 4 both in additionalExtensions and in the remote Data2.
        bool revocationRelay = commonKnown &&
            (additionalExtensions & remoteHello.Data2 & RevocationRelayExtension) != 0;
        return new PeerHandshakeResult(remoteId, remote.Sequence)
        {
            SupportsHostNameMetadata = commonKnown && (remoteHello.Data2 & HostNameMetadataExtension) != 0 &&
                ((additionalExtensions & RevocationRelayExtension) == 0 || revocationRelay),
            SupportsRevocationRelay = revocationRelay,
            SupportsExplicitFileDestination = commonKnown && ((additionalExtensions & remoteHello.Data2 &
                ExplicitFileDestinationExtension) != 0)
        };
    }

    internal static async Task<ZalroLia.Core.Transport.PeerCapabilityResult> ExchangeCapabilitiesAsync(System.IO.Stream stream,
        ZalroLia.Core.Configuration.PeerPermissions permissionsGrantedToRemote, string localDeviceName,
        long lastRemoteSequence, Func<long> nextSequence, CancellationToken cancellationToken,
        bool exchangeHostName = false, string? localHostName = null)
    {
        // Masking with All keeps undefined permission bits off the wire.
        await ZalroLia.Core.Protocol.FrameReader.WriteAsync(stream,
            ZalroLia.Core.Protocol.InputMessage.PeerCapabilities(nextSequence(),
                permissionsGrantedToRemote & ZalroLia.Core.Configuration.PeerPermissions.All),
            cancellationToken).ConfigureAwait(false);
        // At most 64 UTF-16 chars become at most 192 UTF-8 bytes, well inside the receiver's
        // 256-byte limit.
        var localName = System.Text.Encoding.UTF8.GetBytes(NormalizeDeviceName(localDeviceName));
        var localHeader = new byte[2];
        // Big-endian two-byte length prefix; the checked cast throws rather than wrapping above
        // 65535.
        BinaryPrimitives.WriteUInt16BigEndian(localHeader, checked((ushort)localName.Length));
        await stream.WriteAsync(localHeader, cancellationToken).ConfigureAwait(false);
        await stream.WriteAsync(localName, cancellationToken).ConfigureAwait(false);
        byte[]? localHostBytes = null;
        if (exchangeHostName)
        {
            // Falls back to the machine name when no host name is given; a null from Normalize
            // means invalid and aborts the handshake.
            var normalizedHost = ZalroLia.Core.Networking.PeerHostName.Normalize(localHostName ?? Environment.MachineName)
                ?? throw new AuthenticationException("本机机器名不是有效主机名。");
            localHostBytes = System.Text.Encoding.ASCII.GetBytes(normalizedHost);
            // Reusing localHeader is safe because the previous write was awaited.
            BinaryPrimitives.WriteUInt16BigEndian(localHeader, checked((ushort)localHostBytes.Length));
            await stream.WriteAsync(localHeader, cancellationToken).ConfigureAwait(false);
            await stream.WriteAsync(localHostBytes, cancellationToken).ConfigureAwait(false);
        }
        await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
        var capabilities = await ZalroLia.Core.Protocol.FrameReader.ReadAsync(stream, cancellationToken).ConfigureAwait(false) ??
            throw new EndOfStreamException("设备授权/能力交换阶段连接已关闭；请检查对端身份授权或等待自动配对重连。");
        if (!capabilities.TryGetPeerCapabilities(out var remotePermissions))
            throw new AuthenticationException("对端能力声明无效。");
        // Compared against the caller-supplied lastRemoteSequence, not the sequence of this
        // phase's own frames.
        if (capabilities.Sequence <= lastRemoteSequence) throw new AuthenticationException("对端能力声明序列无效。");
        var remoteHeader = new byte[2];
        await stream.ReadExactlyAsync(remoteHeader, cancellationToken).ConfigureAwait(false);
        int nameLength = BinaryPrimitives.ReadUInt16BigEndian(remoteHeader);
        // Accepts 1–256 bytes, covering the sender's 192-byte maximum.
        if (nameLength is < 1 or > 256) throw new AuthenticationException("对端设备名称长度无效。");
        var nameBytes = new byte[nameLength];
        await stream.ReadExactlyAsync(nameBytes, cancellationToken).ConfigureAwait(false);
        string remoteName;
        // The throwing decoder rejects malformed bytes instead of substituting U+FFFD.
        try { remoteName = new UTF8Encoding(false, throwOnInvalidBytes: true).GetString(nameBytes); }
        catch (DecoderFallbackException exception) { throw new AuthenticationException("对端设备名称不是有效 UTF-8。", exception); }
        // The remote name passes the same trim, length and control-character rules, so a name of
        // only spaces fails.
        remoteName = NormalizeDeviceName(remoteName);
        string? remoteHostName = null;
        // Both sides must use the same exchangeHostName value, or these reads fall out of step
        // with the peer's writes.
        if (exchangeHostName)
        {
            await stream.ReadExactlyAsync(remoteHeader, cancellationToken).ConfigureAwait(false);
            int hostLength = BinaryPrimitives.ReadUInt16BigEndian(remoteHeader);
            // 253 is the maximum length of a DNS host name.
            if (hostLength is < 1 or > 253)
                throw new AuthenticationException("对端机器名长度无效。");
            var hostBytes = new byte[hostLength];
            await stream.ReadExactlyAsync(hostBytes, cancellationToken).ConfigureAwait(false);
            // Bytes above 0x7F are rejected first because ASCII decoding would quietly turn them
            // into '?'.
            if (hostBytes.Any(b => b > 0x7F)) throw new AuthenticationException("对端机器名编码无效。");
            remoteHostName = ZalroLia.Core.Networking.PeerHostName.Normalize(System.Text.Encoding.ASCII.GetString(hostBytes))
                ?? throw new AuthenticationException("对端机器名无效。");
        }
        return new ZalroLia.Core.Transport.PeerCapabilityResult(remotePermissions, capabilities.Sequence, remoteName)
        {
            RemoteHostName = remoteHostName,
            SupportsAnchoredPointer = capabilities.SupportsAnchoredPointer
        };
    }

    /// <summary>
    /// Trims, then requires 1–64 UTF-16 chars with no control characters; the same rule covers
    /// local and remote names.
    /// </summary>
    private static string NormalizeDeviceName(string value)
    {
        var normalized = value.Trim();
        if (normalized.Length is < 1 or > 64 || normalized.Any(char.IsControl))
            throw new AuthenticationException("设备名称长度必须为 1–64 且不能包含控制字符。");
        return normalized;
    }

    /// <summary>
    /// A null frame from ReadAsync means the peer closed the stream, reported as
    /// EndOfStreamException.
    /// </summary>
    private static async Task<ZalroLia.Core.Protocol.InputMessage> ReadRequiredAsync(System.IO.Stream stream, CancellationToken cancellationToken) =>
        await ZalroLia.Core.Protocol.FrameReader.ReadAsync(stream, cancellationToken).ConfigureAwait(false) ??
        throw new EndOfStreamException("设备身份交换期间连接已关闭。");
}
