using System;
using System.Buffers.Binary;
using System.Globalization;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ZalroLia.Core.Configuration;

namespace ZalroLia.Core.Networking;

public sealed record PairingDevice(
    Guid DeviceId,
    string DeviceName,
    int InputPort,
    int DataPort,
    string CertificateFingerprint)
{
    public PairingLayout? Layout { get; init; }
    public long LayoutRevisionFloor { get; init; }
    public string? HostName { get; init; }
}

public sealed record PairingLayout(
    EdgeSide LocalEdge,
    long Revision);

/// <summary>
/// Holds the peer's details together with the verification code the user confirms during pairing.
/// </summary>
public sealed record PairingConsent(
    PairingDevice Device,
    string VerificationCode);

/// <summary>
/// Pairs two devices over a TLS stream whose certificates are not trusted yet. Wire format, each
/// step written by both sides before reading the other's:
/// 1. a frame (4-byte big-endian length, then UTF-8 JSON <c>{"device":PairingDevice,"commitment":
///    base64 SHA-256 of the nonce}</c>);
/// 2. the 32-byte nonce itself, sent only once the other commitment is in, so neither side can
///    pick its nonce after seeing the other's;
/// 3. one decision byte, 1 to accept and 0 to decline.
/// Both sides derive the six-digit code from the initiator's and the responder's fingerprint and
/// nonce, and persist the other only when both accepted. Every mismatch or decline throws.
/// </summary>
public static class InteractivePairingProtocol
{
    private const int MaximumFrameLength = 16384;
    private const int NonceLength = 32;
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public static async Task ExchangeAsync(
        SslStream stream,
        PairingDevice local,
        bool initiator,
        Guid? expectedRemoteDeviceId,
        Func<PairingConsent, CancellationToken, Task<bool>> confirm,
        Func<PairingDevice, CancellationToken, Task> persist,
        CancellationToken token)
    {
        var nonce = RandomNumberGenerator.GetBytes(NonceLength);
        var body = JsonSerializer.SerializeToUtf8Bytes(new PairingOffer(local, SHA256.HashData(nonce)), Json);
        var frame = new byte[4 + body.Length];
        BinaryPrimitives.WriteInt32BigEndian(frame, body.Length);
        body.CopyTo(frame, 4);
        await stream.WriteAsync(frame, token).ConfigureAwait(false);
        await stream.FlushAsync(token).ConfigureAwait(false);

        await stream.ReadExactlyAsync(frame.AsMemory(0, 4), token).ConfigureAwait(false);
        var length = BinaryPrimitives.ReadInt32BigEndian(frame);
        if (length is < 1 or > MaximumFrameLength)
        {
            throw new InvalidDataException("对端配对信息长度无效。");
        }
        body = new byte[length];
        await stream.ReadExactlyAsync(body, token).ConfigureAwait(false);
        var offer = JsonSerializer.Deserialize<PairingOffer>(body, Json);
        var remote = offer?.Device;
        // The record must name the certificate this TLS session presented, so it cannot claim
        // another device's pinned identity.
        var presented = stream.RemoteCertificate?.GetCertHashString(HashAlgorithmName.SHA256);
        if (remote?.CertificateFingerprint is null || presented is null ||
            !string.Equals(remote.CertificateFingerprint, presented, StringComparison.OrdinalIgnoreCase))
        {
            throw new AuthenticationException("对端配对证书指纹与 TLS 证书不一致。");
        }
        if (remote.DeviceId == Guid.Empty || remote.DeviceId == local.DeviceId ||
            (expectedRemoteDeviceId is { } expected && remote.DeviceId != expected))
        {
            throw new AuthenticationException("对端设备身份与请求配对的设备不一致。");
        }
        if (string.IsNullOrWhiteSpace(remote.DeviceName) || remote.DeviceName.Length > 64 ||
            remote.InputPort is < 1 or > 65535 || remote.DataPort is < 1 or > 65535 ||
            (remote.Layout is { } layout && !Enum.IsDefined(layout.LocalEdge)))
        {
            throw new InvalidDataException("对端配对信息无效。");
        }

        await stream.WriteAsync(nonce, token).ConfigureAwait(false);
        await stream.FlushAsync(token).ConfigureAwait(false);
        var remoteNonce = new byte[NonceLength];
        await stream.ReadExactlyAsync(remoteNonce, token).ConfigureAwait(false);
        if (!CryptographicOperations.FixedTimeEquals(SHA256.HashData(remoteNonce), offer!.Commitment))
        {
            throw new AuthenticationException("对端配对随机数与承诺不一致。");
        }

        var code = initiator
            ? DeriveVerificationCode(local.CertificateFingerprint, nonce, remote.CertificateFingerprint, remoteNonce)
            : DeriveVerificationCode(remote.CertificateFingerprint, remoteNonce, local.CertificateFingerprint, nonce);
        var accepted = await confirm(new PairingConsent(remote, code), token).ConfigureAwait(false);
        await stream.WriteAsync(new[] { accepted ? (byte)1 : (byte)0 }, token).ConfigureAwait(false);
        await stream.FlushAsync(token).ConfigureAwait(false);
        if (!accepted)
        {
            throw new InvalidOperationException("本机已拒绝配对。");
        }
        var decision = new byte[1];
        await stream.ReadExactlyAsync(decision, token).ConfigureAwait(false);
        if (decision[0] != 1)
        {
            throw decision[0] == 0
                ? new InvalidOperationException("对方已拒绝配对。")
                : new InvalidDataException("对端配对确认无效。");
        }
        await persist(remote, token).ConfigureAwait(false);
    }

    /// <summary>Six digits shown as "123 456"; the initiator's fingerprint and nonce come first.</summary>
    private static string DeriveVerificationCode(
        string initiatorFingerprint,
        byte[] initiatorNonce,
        string responderFingerprint,
        byte[] responderNonce)
    {
        var label = Encoding.ASCII.GetBytes(
            $"LanMouse/pairing/v1|{initiatorFingerprint.ToUpperInvariant()}|{responderFingerprint.ToUpperInvariant()}|");
        var hash = SHA256.HashData([.. label, .. initiatorNonce, .. responderNonce]);
        return (BinaryPrimitives.ReadUInt32BigEndian(hash) % 1_000_000).ToString("000 000", CultureInfo.InvariantCulture);
    }

    private sealed record PairingOffer(PairingDevice Device, byte[] Commitment);
}
