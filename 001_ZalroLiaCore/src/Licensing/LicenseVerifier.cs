/*
 * Checks signed license material against a fixed set of trusted P-256 public keys. VerifyRaw is
 * the shared core: it parses an envelope, chooses the key by keyId and the purpose the caller asks
 * for, checks the signature over LicenseSignature.BuildInput, and returns the raw payload bytes.
 * The typed methods parse those bytes and apply policy checks. Verify treats a JSON object with a
 * "group" property as a v2 bundle and converts it into the same VerifiedLicense shape as a v1
 * license. All digests are taken over the exact signed bytes.
 */
using System.Collections.Immutable;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ZalroLia.Core.Licensing;

public sealed class LicenseVerifier
{
    private readonly ImmutableDictionary<(string KeyId, string Purpose), string> trustedKeys;

    public LicenseVerifier(IEnumerable<LicenseTrustKey> keys)
    {
        // ToImmutableDictionary throws on a duplicate (KeyId, Purpose) pair; one key id may appear
        // under several purposes.
        trustedKeys = keys.ToImmutableDictionary(
            k => (k.KeyId, k.Purpose),
            k => k.PublicKey);
    }

    public VerifiedLicense Verify(string envelope)
    {
        // Roster detection parses the text first, so malformed JSON or text outside the 32 KiB
        // bound throws here.
        if (IsRosterBundle(envelope))
        {
            return VerifyUnlimitedBundle(envelope);
        }

        var payloadBytes = VerifyRaw(envelope, "license");
        var payload = LicenseJson.Read<LicensePayload>(payloadBytes, 20 * 1024);
        LicensePolicy.Default.Validate(payload);
        // For a v1 license the group digest equals the payload digest, so callers can read
        // GroupPayloadDigest for either kind.
        return new VerifiedLicense(payload, envelope, LicensePolicy.Hash(payloadBytes))
        {
            GroupPayloadDigest = LicensePolicy.Hash(payloadBytes),
        };
    }

    /// <summary>
    /// Verifies as of a reference instant, such as the last good time when stored envelopes are
    /// reloaded. No check in Verify reads the clock, so the result is the same at any instant.
    /// </summary>
    public VerifiedLicense Verify(string envelope, DateTimeOffset now) => Verify(envelope);

    public LicenseRecoveryPayload VerifyRecovery(string envelope)
    {
        var payload = LicenseJson.Read<LicenseRecoveryPayload>(
            VerifyRaw(envelope, "recovery"),
            32 * 1024);
        // Every field of a clock-recovery instruction must match the current policy, product and
        // purpose, and its ids, nonces and counters must be non-empty or positive.
        if (payload.PolicyVersion != LicensePolicy.Default.PolicyVersion
            || payload.ProductId != LicensePolicy.Default.ProductId
            || payload.Purpose != "clock-recovery"
            || payload.AllowedStateChange != "ResetClock"
            || !LicensePolicy.IsHash(payload.DeviceKeyId)
            || !LicensePolicy.IsHash(payload.RequestNonce)
            || payload.LicenseId == Guid.Empty
            || payload.ExpectedRevision < 1
            || payload.RecoverySequence < 1
            || payload.TrustedUtc.Offset != TimeSpan.Zero)
        {
            throw new InvalidDataException("时钟恢复指令无效。");
        }

        return payload;
    }

    /// <summary>
    /// Uses the format-1 limits: 32 KiB envelopes and 20 KiB payloads.
    /// </summary>
    public byte[] VerifyRaw(string envelope, string purpose) =>
        VerifyRaw(envelope, purpose, 1, 32 * 1024, 20 * 1024);

    private byte[] VerifyRaw(
        string signedTokenJson,
        string purpose,
        int expectedVersion,
        int maximumEnvelopeBytes,
        int maximumPayloadBytes)
    {
        // The character count is checked before encoding and parsing, which bounds the work spent
        // on oversized input.
        if (signedTokenJson is null || signedTokenJson.Length > maximumEnvelopeBytes)
        {
            throw new InvalidDataException("签名文件过大。");
        }

        var envelopeBytes = Encoding.UTF8.GetBytes(signedTokenJson);
        var envelope = LicenseJson.Read<SignedLicenseEnvelope>(envelopeBytes, maximumEnvelopeBytes);
        // Because the lookup uses the purpose the caller requests, an envelope is checked only
        // against a key registered for that purpose. The signed bytes also include the purpose, so
        // a signature made for another purpose fails.
        if (envelope.FormatVersion != expectedVersion
            || envelope.KeyId is null
            || !trustedKeys.TryGetValue((envelope.KeyId, purpose), out var base64Key)
            || envelope.Payload is null
            || envelope.Signature is null)
        {
            throw new InvalidDataException("未知格式、用途或厂商签名密钥。");
        }

        // Convert.FromBase64String throws FormatException on invalid base64, which surfaces here
        // as a different exception type.
        var payloadBytes = Convert.FromBase64String(envelope.Payload);
        var signature = Convert.FromBase64String(envelope.Signature);
        // A P-256 signature in P1363 format is exactly 64 bytes.
        if (payloadBytes.Length == 0 || payloadBytes.Length > maximumPayloadBytes || signature.Length != 64)
        {
            throw new InvalidDataException("签名载荷长度无效。");
        }

        using var key = ECDsa.Create();
        var publicKey = Convert.FromBase64String(base64Key);
        key.ImportSubjectPublicKeyInfo(publicKey, out var consumed);
        var parameters = key.KeySize == 256 ? key.ExportParameters(false) : default;
        // The trusted key must be one SubjectPublicKeyInfo with no trailing bytes, be on P-256,
        // and verify over input rebuilt from the envelope's version and keyId and the requested
        // purpose.
        if (consumed != publicKey.Length
            || key.KeySize != 256
            || parameters.Curve.Oid.Value != "1.2.840.10045.3.1.7"
            || !key.VerifyData(
                LicenseSignature.BuildInput(
                    envelope.FormatVersion,
                    envelope.KeyId,
                    purpose,
                    payloadBytes),
                signature,
                HashAlgorithmName.SHA256,
                DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
        {
            throw new CryptographicException("厂商签名不正确。");
        }

        return payloadBytes;
    }

    public VerifiedUnlimitedGroup VerifyUnlimitedGroup(string envelope)
    {
        // The v2 limits match SignV2: envelopes up to 12,288 bytes and payloads up to 8192 bytes.
        var raw = VerifyRaw(envelope, "license", 2, 12_288, 8192);
        var payload = LicenseJson.Read<UnlimitedGroupPayload>(raw, 8192);
        UnlimitedLicensePolicy.Validate(payload);
        return new VerifiedUnlimitedGroup(payload, envelope, LicensePolicy.Hash(raw));
    }

    public VerifiedDeviceBinding VerifyDeviceBinding(string envelope)
    {
        var raw = VerifyRaw(envelope, "license", 2, 12_288, 8192);
        var payload = LicenseJson.Read<DeviceBindingPayload>(raw, 8192);
        UnlimitedLicensePolicy.Validate(payload);
        return new VerifiedDeviceBinding(
            payload,
            envelope,
            LicensePolicy.Hash(raw));
    }

    private static bool IsRosterBundle(string text)
    {
        // MaxDepth 16 limits nesting before any typed read.
        using var document = JsonDocument.Parse(CandidateBytes(text), new JsonDocumentOptions { MaxDepth = 16 });
        return document.RootElement.ValueKind == JsonValueKind.Object
            && document.RootElement.TryGetProperty("group", out _);
    }

    internal static ImmutableArray<string>? ReadRevisionUpdate(string envelope)
    {
        var bytes = CandidateBytes(envelope);
        using var document = JsonDocument.Parse(
            bytes,
            new JsonDocumentOptions { MaxDepth = 16 });
        // Null means the text is not a revision update, so the caller can try another format; an
        // update with a "licenses" property that breaks the rules throws instead.
        if (document.RootElement.ValueKind != JsonValueKind.Object
            || !document.RootElement.TryGetProperty("licenses", out _))
        {
            return null;
        }

        var update = LicenseJson.Read<LicenseRevisionUpdate>(bytes, 32 * 1024);
        // The entry rules match CreateRevisionUpdate: version 2 and one to four entries, each 1 to
        // 32 KiB when UTF-8 encoded.
        if (update.FormatVersion != 2
            || update.Licenses.IsDefaultOrEmpty
            || update.Licenses.Length > 4
            || update.Licenses.Any(e => e is null || Encoding.UTF8.GetByteCount(e) is < 1 or > 32 * 1024))
        {
            throw new InvalidDataException("原子修订包格式或证书数量无效。");
        }

        return update.Licenses;
    }

    private VerifiedLicense VerifyUnlimitedBundle(string bundle)
    {
        var value = LicenseJson.Read<UnlimitedLicenseBundle>(CandidateBytes(bundle), 32 * 1024);
        if (value.FormatVersion != 2)
        {
            throw new InvalidDataException("无限组包格式版本无效。");
        }

        var group = VerifyUnlimitedGroup(value.Group);
        var binding = VerifyDeviceBinding(value.Binding);
        // Group and binding are verified independently first; ValidateBinding then ties the
        // binding to this group's payload and digest.
        UnlimitedLicensePolicy.ValidateBinding(group.Payload, group.PayloadDigest, binding.Payload);
        // The bundle is mapped onto the v1 payload shape as a perpetual license with no end date,
        // TermYears and SeatLimit of 0, RosterEpoch equal to the revision, and a single member and
        // request taken from the binding.
        var normalized = new LicensePayload
        {
            ProductId = group.Payload.ProductId,
            LicenseId = group.Payload.LicenseId,
            GroupId = group.Payload.GroupId,
            CustomerRef = group.Payload.CustomerRef,
            Revision = group.Payload.Revision,
            RosterEpoch = group.Payload.Revision,
            RosterDigest = group.PayloadDigest,
            IssuedAtUtc = group.Payload.IssuedAtUtc,
            RequestRefs = new[] { binding.Payload.RequestRef }.ToImmutableArray(),
            LicenseType = LicenseType.Perpetual,
            TermYears = 0,
            ValidFromUtc = group.Payload.ValidFromUtc,
            ValidUntilUtc = null,
            SeatLimit = 0,
            Members = Enumerable.Repeat(binding.Payload.Member, 1).ToImmutableArray(),
            Entitlements = group.Payload.Entitlements,
            UpdatePolicy = group.Payload.UpdatePolicy,
            MinVerifierVersion = group.Payload.MinVerifierVersion,
            PolicyVersion = group.Payload.PolicyVersion,
        };
        // PayloadDigest here hashes the whole bundle text, while the group and binding digests
        // keep the hashes of their own signed payloads.
        return new VerifiedLicense(normalized, bundle, LicensePolicy.Hash(CandidateBytes(bundle)))
        {
            UnlimitedGroup = group.Payload,
            DeviceBinding = binding.Payload,
            GroupPayloadDigest = group.PayloadDigest,
            BindingPayloadDigest = binding.PayloadDigest,
        };
    }

    private static byte[] CandidateBytes(string text)
    {
        // An empty string encodes to zero bytes and fails the second check, so any accepted text
        // is 1 to 32 KiB in both characters and bytes.
        if (text is null || text.Length > 32 * 1024)
        {
            throw new InvalidDataException("授权文件大小无效。");
        }

        var result = Encoding.UTF8.GetBytes(text);
        return result.Length is < 1 or > 32 * 1024
            ? throw new InvalidDataException("授权文件超过32KiB边界。")
            : result;
    }
}
