/*
 * Produces the signed JSON envelopes and bundles that LicenseVerifier reads back. Sign and SignV2
 * serialize a payload with LicenseJson.Options and sign the bytes from BuildInput with a P-256
 * key, then wrap payload and signature as base64. BuildInput is shared with the verifier, so both
 * sides sign and check identical bytes. Format 1 allows 20 KiB payloads; format 2 allows 8192-byte
 * payloads in envelopes of at most 12,288 bytes. The bundle and revision-update builders wrap
 * existing envelopes in a 32 KiB package.
 */
using System.Buffers.Binary;
using System.Collections.Immutable;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZalroLia.Core.Licensing;

public sealed record SignedLicenseEnvelope(
    [property: JsonPropertyName("formatVersion")] int FormatVersion,
    [property: JsonPropertyName("keyId")] string KeyId,
    [property: JsonPropertyName("payload")] string Payload,
    [property: JsonPropertyName("signature")] string Signature);


public static class LicenseSignature
{
    public const int MaximumEnvelopeBytes = 32 * 1024;

    public const int MaximumPayloadBytes = 20 * 1024;


    public static string Sign<T>(
        T payload,
        string keyId,
        string purpose,
        ECDsa key)
    {
        // Parameters are exported only for 256-bit keys, and the short-circuit means the default
        // value is never read; a wrong size or curve throws before anything is signed.
        var parameters = key.KeySize == 256 ? key.ExportParameters(false) : default;
        if (key.KeySize != 256 || parameters.Curve.Oid.Value != "1.2.840.10045.3.1.7")
        {
            throw new CryptographicException("厂商签名要求 P-256。");
        }

        var data = JsonSerializer.SerializeToUtf8Bytes(payload, LicenseJson.Options);
        if (data.Length > MaximumPayloadBytes)
        {
            throw new InvalidDataException("签名载荷过大。");
        }

        var input = BuildInput(1, keyId, purpose, data);
        // IEEE P1363 format gives a fixed 64-byte r‖s signature for P-256, which is the exact
        // length LicenseVerifier demands.
        var signature = key.SignData(
            input,
            HashAlgorithmName.SHA256,
            DSASignatureFormat.IeeeP1363FixedFieldConcatenation);

        var envelope = new SignedLicenseEnvelope(
            1,
            keyId,
            Convert.ToBase64String(data),
            Convert.ToBase64String(signature));

        return JsonSerializer.Serialize(envelope, LicenseJson.Options);
    }

    /// <summary>
    /// Builds the signed bytes: the UTF-8 context with purpose and keyId ended by NUL, then the
    /// version and payload length as 4-byte big-endian integers, then the payload. A 100-byte
    /// payload therefore yields the context length plus 108 bytes. Since keyId is limited to
    /// letters, digits, '-' and '_', and purpose to three fixed words, the fields cannot run into
    /// each other. Changing the version, purpose or keyId changes the bytes, so a signature made
    /// for one combination fails under another.
    /// </summary>
    internal static byte[] BuildInput(int version, string keyId, string purpose, ReadOnlySpan<byte> payload)
    {
        if (keyId is not { Length: >= 1 and <= 64 }
            || !keyId.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_')
            || purpose is not ("license" or "recovery" or "release"))
        {
            throw new InvalidDataException("签名用途或 keyId 无效。");
        }

        var context = System.Text.Encoding.UTF8.GetBytes($"LanMouse/offline/{purpose}\0{keyId}\0");
        var result = new byte[context.Length + 8 + payload.Length];
        context.CopyTo(result, 0);
        BinaryPrimitives.WriteInt32BigEndian(result.AsSpan(context.Length), version);
        BinaryPrimitives.WriteInt32BigEndian(result.AsSpan(context.Length + 4), payload.Length);
        payload.CopyTo(result.AsSpan(context.Length + 8));
        return result;
    }

    /// <summary>
    /// Policy validation runs before signing, so an invalid group payload is never signed.
    /// </summary>
    public static string SignUnlimitedGroup(UnlimitedGroupPayload payload, string keyId, ECDsa key)
    {
        UnlimitedLicensePolicy.Validate(payload);
        return SignV2(payload, keyId, key);
    }

    public static string SignDeviceBinding(DeviceBindingPayload payload, string keyId, ECDsa key)
    {
        UnlimitedLicensePolicy.Validate(payload);
        return SignV2(payload, keyId, key);
    }

    public static string CreateUnlimitedBundle(string groupEnvelope, string bindingEnvelope)
    {
        ValidateV2EnvelopeSize(groupEnvelope);
        ValidateV2EnvelopeSize(bindingEnvelope);
        return SerializeBounded(new UnlimitedLicenseBundle(2, groupEnvelope, bindingEnvelope));
    }

    public static string CreateRevisionUpdate(IEnumerable<string> envelopes)
    {
        ArgumentNullException.ThrowIfNull(envelopes);
        // Take(5) reads at most five items, so an oversized sequence is still bounded while more
        // than four can be detected and rejected.
        var licenses = envelopes.Take(5).ToImmutableArray();
        if (licenses.Length is < 1 or > 4
            || licenses.Any(e => e is null || Encoding.UTF8.GetByteCount(e) > MaximumEnvelopeBytes))
        {
            throw new InvalidDataException(
                "原子修订包必须包含一至四张有界厂商证。");
        }

        return SerializeBounded(
            new LicenseRevisionUpdate(2, licenses));
    }

    /// <summary>
    /// Version 2 always signs under the "license" purpose, matching how LicenseVerifier checks
    /// group and binding envelopes.
    /// </summary>
    private static string SignV2<T>(T payload, string keyId, ECDsa key)
    {
        var parameters = key.KeySize == 256 ? key.ExportParameters(false) : default;
        if (key.KeySize != 256 || parameters.Curve.Oid.Value != "1.2.840.10045.3.1.7")
        {
            throw new CryptographicException("厂商签名要求P-256。");
        }

        var data = JsonSerializer.SerializeToUtf8Bytes(payload, LicenseJson.Options);
        // Empty payloads are also refused, so a v2 payload holds 1 to 8192 bytes.
        if (data.Length is 0 or > 8192)
        {
            throw new InvalidDataException("v2签名载荷过大。");
        }

        var signature = key.SignData(
            BuildInput(2, keyId, "license", data),
            HashAlgorithmName.SHA256,
            DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        var result = JsonSerializer.Serialize(
            new SignedLicenseEnvelope(
                2,
                keyId,
                Convert.ToBase64String(data),
                Convert.ToBase64String(signature)),
            LicenseJson.Options);
        // The finished envelope is re-checked, so signing never returns an envelope larger than
        // 12,288 bytes, which CreateUnlimitedBundle and the verifier would reject.
        ValidateV2EnvelopeSize(result);
        return result;
    }

    private static void ValidateV2EnvelopeSize(string? value)
    {
        if (value is null || Encoding.UTF8.GetByteCount(value) is < 1 or >12_288)
        {
            throw new InvalidDataException("v2单签证书长度无效。");
        }
    }

    /// <summary>
    /// The limit counts UTF-8 bytes of the serialized text, not characters.
    /// </summary>
    private static string SerializeBounded<T>(T value)
    {
        var text = JsonSerializer.Serialize(value, LicenseJson.Options);
        if (Encoding.UTF8.GetByteCount(text) > MaximumEnvelopeBytes)
        {
            throw new InvalidDataException("授权更新包超过32KiB边界。");
        }

        return text;
    }
}
