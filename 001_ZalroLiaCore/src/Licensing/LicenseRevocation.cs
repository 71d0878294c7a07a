/*
 * Authenticates and orders a product's license revocation list. Tag hashes a license id into a
 * 64-character lowercase hex tag, the same format Verify requires of every listed tag. Verify
 * accepts a list only if LicenseVerifier validates its signature under the "release" purpose.
 * ValidateSuccessor then decides whether a newly verified list may replace the one held before.
 */
using System.Collections.Immutable;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ZalroLia.Core.Updates;

namespace ZalroLia.Core.Licensing;

public static class LicenseRevocationProtocol
{
    public const int MaximumTags = 256;

    public static Uri Endpoint { get; } = new(UpdateEndpoints.Website, "api/v1/client-policy.json");

    public static string Tag(Guid licenseId)
    {
        if (licenseId == Guid.Empty)
        {
            throw new ArgumentException("撤销标记需要非空授权编号。", nameof(licenseId));
        }

        // NUL separators and the product id keep the hashed input unambiguous, so the same license
        // id gives a different tag for another product.
        var input = "ZalroLia/license-revocation/order/v1\0"
            + LicensePolicy.Default.ProductId + "\0"
            + licenseId.ToString("D").ToLowerInvariant();
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(input)));
    }

    public static VerifiedLicenseRevocations Verify(string envelope, LicenseVerifier verifier)
    {
        var payloadBytes = verifier.VerifyRaw(envelope, "release");
        var payload = LicenseJson.Read<LicenseRevocationPayload>(payloadBytes, 20 * 1024);
        if (payload.SchemaVersion != 1
            || payload.ProductId != LicensePolicy.Default.ProductId
            || payload.Purpose != "license-revocations"
            || payload.Sequence < 1
            || payload.IssuedAtUtc == default
            || payload.IssuedAtUtc.Offset != TimeSpan.Zero
            || payload.RevokedLicenseTags.IsDefault
            || payload.RevokedLicenseTags.Length > MaximumTags)
        {
            throw new InvalidDataException("厂商授权撤销清单格式无效。");
        }

        string? previous = null;
        foreach (var tag in payload.RevokedLicenseTags)
        {
            // Each tag must be 64 lowercase hex characters and compare ordinally greater than the
            // one before, so the list is strictly ascending with no duplicates; a repeated tag
            // compares equal (0) and fails.
            if (tag is not { Length: 64 }
                || tag.Any(c => c is not (>= '0' and <= '9' or >= 'a' and <= 'f'))
                || previous is not null && string.CompareOrdinal(previous, tag) >= 0)
            {
                throw new InvalidDataException("撤销标记必须为排序唯一的小写 SHA256。");
            }

            previous = tag;
        }

        // The digest covers the exact signed payload bytes, which ValidateSuccessor compares when
        // two lists share a sequence.
        return new(payload, envelope, LicensePolicy.Hash(payloadBytes));
    }

    public static void ValidateSuccessor(
        VerifiedLicenseRevocations? previous,
        VerifiedLicenseRevocations next,
        long minimumSequence = 0)
    {
        // Monotonicity prevents the old empty policy from rolling back a true issuer stop.
        if (minimumSequence < 0
            || next.Payload.Sequence < minimumSequence
            || (previous is not null
                && (next.Payload.Sequence < previous.Payload.Sequence
                    || next.Payload.Sequence == previous.Payload.Sequence
                        && next.PayloadDigest != previous.PayloadDigest
                    || next.Payload.Sequence > previous.Payload.Sequence
                        && !previous.Payload.RevokedLicenseTags.All(
                            next.Payload.RevokedLicenseTags.Contains))))
        {
            // Rejected: a negative or unmet minimum, a lower sequence, equal sequences with
            // different bytes, or a higher sequence dropping an earlier tag; previous sequence 3
            // with {a, b} then sequence 4 with {a} fails.
            throw new InvalidDataException(
                "撤销清单回退、同序号载荷变化或遗漏历史标记。");
        }
    }
}

/// <summary>
/// LicenseVerifier looks up PublicKey, a base64 SubjectPublicKeyInfo, by the KeyId and Purpose
/// pair.
/// </summary>
public sealed record LicenseTrustKey(string KeyId, string Purpose, string PublicKey);
