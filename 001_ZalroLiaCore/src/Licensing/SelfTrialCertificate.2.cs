/*
 * Builds, checks and tracks trial certificates that a device signs with its own key. Create starts
 * a new trial, and CreateFromRetiredTrial carries over an existing trial license with its original
 * identity and period. Verify checks the certificate's fixed shape, then checks the RSA SHA-256
 * PKCS#1 signature against the public key embedded in the certificate's member, over the same JSON
 * bytes UnsignedBytes produces for signing. ValidateState binds a saved state to a member, and
 * ValidateTransition stops a later state from undoing an earlier one.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace ZalroLia.Core.Licensing;

/// <summary>主控自行签发的内置试用凭据；只能绑定其原设备公钥。</summary>
public sealed record SelfTrialCertificate(
    int FormatVersion,
    string ProductId,
    Guid TrialId,
    LicenseMember Member,
    DateTimeOffset StartedUtc,
    DateTimeOffset ExpiresUtc,
    string Signature);

/// <summary>
/// Saved trial progress: LastGoodUtc may never fall below the certificate start, and PeerKeyId,
/// when set, must be a hash that differs from the own device key id.
/// </summary>
public sealed record SelfTrialState(
    SelfTrialCertificate Certificate,
    string? PeerKeyId,
    DateTimeOffset LastGoodUtc,
    bool ClockSuspect);

public sealed record SelfTrialGrant(SelfTrialCertificate Certificate, string PeerKeyId);

public static class SelfTrialProof
{
    public static SelfTrialCertificate Create(IDeviceLicenseKey key, DateTimeOffset startedUtc)
    {
        // Runs before signing, so a policy other than 72 hours and 2 seats never yields a
        // certificate.
        RequireFixed();
        // Signature stays empty while the payload is built; UnsignedBytes leaves it out, so
        // signing and verifying hash the same bytes. A start at 00:00 UTC gives an expiry 72 hours
        // later.
        var unsigned = new SelfTrialCertificate(
            1, LicensePolicy.Default.ProductId, Guid.NewGuid(), key.Member, startedUtc,
            startedUtc.AddHours(LicensePolicy.Default.TrialHours), "");
        return unsigned with { Signature = Convert.ToBase64String(key.Sign(UnsignedBytes(unsigned))) };
    }

    /// <summary>升级或重装时原样承接旧设备试用；禁止改换凭据或重置到期时间。</summary>
    internal static SelfTrialCertificate CreateFromRetiredTrial(IDeviceLicenseKey key, VerifiedLicense retired)
    {
        RequireFixed();
        var payload = retired.Payload;
        LicensePolicy.Default.Validate(payload);
        // Only a Trial license whose member list contains this device's member can be carried
        // over.
        if (payload.LicenseType != LicenseType.Trial || !payload.Members.Contains(key.Member))
        {
            throw new InvalidDataException("只能承接原本机绑定的固定三天试用。");
        }

        // Reuses the old LicenseId as TrialId and the old validity range, so a reinstall keeps the
        // original expiry rather than restarting the 72 hours.
        var unsigned = new SelfTrialCertificate(
            1, payload.ProductId, payload.LicenseId, key.Member, payload.ValidFromUtc, payload.ValidUntilUtc!.Value, "");
        return unsigned with { Signature = Convert.ToBase64String(key.Sign(UnsignedBytes(unsigned))) };
    }

    public static void Verify(SelfTrialCertificate? certificate)
    {
        RequireFixed();
        // Both times need a zero UTC offset, and the span must equal TrialHours exactly, so an
        // expiry one second off fails.
        if (certificate is null || certificate.Member is null || certificate.FormatVersion != 1 ||
            certificate.ProductId != LicensePolicy.Default.ProductId || certificate.TrialId == Guid.Empty ||
            certificate.StartedUtc.Offset != TimeSpan.Zero ||
            certificate.ExpiresUtc.Offset != TimeSpan.Zero ||
            certificate.StartedUtc == default || certificate.ExpiresUtc - certificate.StartedUtc !=
                TimeSpan.FromHours(LicensePolicy.Default.TrialHours))
        {
            throw new InvalidDataException("内置试用凭据必须为固定三天。");
        }
        LicensePolicy.ValidateMember(certificate.Member);
        // A 256-byte signature encodes to 344 Base64 characters, so any other length is rejected
        // before decoding.
        if (certificate.Signature is null || certificate.Signature.Length != 344)
        {
            throw new CryptographicException("试用设备签名大小无效。");
        }
        using var rsa = RSA.Create();
        // The key comes from the certificate itself, so a valid signature only shows that the
        // holder of that member's key signed it.
        rsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(certificate.Member.DevicePublicKey), out _);
        if (!rsa.VerifyData(UnsignedBytes(certificate), Convert.FromBase64String(certificate.Signature),
            HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
        {
            throw new CryptographicException("试用设备签名无效。");
        }
    }

    public static void ValidateState(SelfTrialState? state, LicenseMember member)
    {
        if (state is null)
        {
            throw new InvalidDataException("试用状态为空。");
        }
        Verify(state.Certificate);
        // The peer key id may not equal the device's own key id, so a device cannot pair with
        // itself.
        if (state.Certificate.Member != member || state.LastGoodUtc.Offset != TimeSpan.Zero ||
            state.LastGoodUtc < state.Certificate.StartedUtc ||
            state.PeerKeyId is not null && (!LicensePolicy.IsHash(state.PeerKeyId) || state.PeerKeyId == member.DeviceKeyId))
        {
            throw new InvalidDataException("试用锚点与原设备绑定不一致。");
        }
    }

    public static void ValidateTransition(SelfTrialState? previous, SelfTrialState next)
    {
        if (next?.Certificate is null)
        {
            throw new InvalidDataException("试用状态凭据为空。");
        }
        // Compares against the certificate's own member, so this checks only internal consistency
        // of the next state.
        ValidateState(next, next.Certificate.Member!);
        if (previous is not null)
        {
            // The certificate must stay the same, LastGoodUtc may only move forward, ClockSuspect
            // can be set but not cleared, and a bound peer cannot change, though null may become a
            // value.
            if (previous.Certificate != next.Certificate || next.LastGoodUtc < previous.LastGoodUtc ||
                previous.ClockSuspect && !next.ClockSuspect ||
                previous.PeerKeyId is not null && previous.PeerKeyId != next.PeerKeyId)
            {
                throw new InvalidDataException("不能重置试用期限、时钟状态或原对端绑定。");
            }
        }
    }

    private static void RequireFixed()
    {
        if (LicensePolicy.Default.TrialHours != 72 ||
            LicensePolicy.Default.TrialSeats != 2)
        {
            throw new InvalidDataException("内置试用规则与固定三天/两台不符。");
        }
    }

    /// <summary>
    /// Property order and the format tag are part of the signed bytes; changing either, or
    /// LicenseJson.Options, makes every existing signature fail.
    /// </summary>
    private static byte[] UnsignedBytes(SelfTrialCertificate certificate) => JsonSerializer.SerializeToUtf8Bytes(
        new
        {
            format = "LanMouse/self-trial/certificate/v1",
            certificate.FormatVersion,
            certificate.ProductId,
            certificate.TrialId,
            certificate.Member,
            certificate.StartedUtc,
            certificate.ExpiresUtc,
        }, LicenseJson.Options);
}
