/*
 * Builds licence verifiers from JSON trust documents embedded in the assembly. Each document holds
 * public keys and a distribution profile. The resource is read again on every access. Validate
 * enforces the document's structure and requires every key to be a complete P-256 public key. The
 * retired-migration verifier exists only in a production build, and only when the retired
 * development trust shares no key identity or public key with the active trust.
 */
using System.IO;
using System.Collections.Immutable;
using System.Security.Cryptography;
using ZalroLia.Core.Licensing;

namespace ZalroLia.Windows.Licensing;

internal sealed record VendorTrustDocument(ImmutableArray<LicenseTrustKey> Keys, string DistributionProfile = "development");

internal static class VendorLicenseTrust {
    /// <summary>
    /// The profile is read without calling Validate.
    /// </summary>
    internal static string DistributionProfile {
        get {
            VendorTrustDocument document = ReadTrust();
            return document.DistributionProfile;
        }
    }

    private static VendorTrustDocument ReadTrust(string resourceName = "ZalroLia.Windows.Licensing.vendor-trust.json") {
        using Stream stream = typeof(VendorLicenseTrust).Assembly.GetManifestResourceStream(resourceName)
            ?? throw new InvalidDataException("发行缺少内嵌厂商信任表。");
        using MemoryStream memory = new(); stream.CopyTo(memory);
        return LicenseJson.Read<VendorTrustDocument>(memory.ToArray(), 32 * 1024);
    }

    internal static LicenseVerifier CreateVerifier() {
        VendorTrustDocument document = ReadTrust();
        Validate(document);
        return new LicenseVerifier(document.Keys);
    }

    internal static LicenseVerifier? CreateRetiredMigrationVerifier() {
        VendorTrustDocument active = ReadTrust();
        Validate(active);
        // Outside production there is no retired trust to migrate from, so callers get null.
        if (active.DistributionProfile != "production") return null;
        return CreateRetiredMigrationVerifier(active, ReadTrust("ZalroLia.RetiredVendorTrust.json"));
    }

    /// <summary>
    /// Takes both documents directly, so the isolation rules can be applied to any pair.
    /// </summary>
    internal static LicenseVerifier? CreateRetiredMigrationVerifier(VendorTrustDocument active, VendorTrustDocument retired) {
        Validate(active);
        if (active.DistributionProfile != "production") return null;
        Validate(retired);
        // && binds tighter than ||. Two keys collide if they share both purpose and KeyId, or if
        // their public-key digests match whatever the purpose.
        if (retired.DistributionProfile != "development" || active.Keys.Any(a => retired.Keys.Any(r =>
            a.Purpose == r.Purpose && a.KeyId == r.KeyId || PublicKeyDigest(a) == PublicKeyDigest(r))))
            throw new InvalidDataException("生产与退役开发信任必须隔离。");
        return new LicenseVerifier(retired.Keys);
    }

    private static void Validate(VendorTrustDocument trust) {
        // The rules are: the profile is development or production; there are 1 to 32 keys; each
        // KeyId is 1 to 64 characters of ASCII letters, digits, '-' or '_'; each key is non-blank;
        // each purpose is license, recovery or release; (KeyId, Purpose) pairs are unique; and all
        // three purposes appear.
        if (trust.DistributionProfile is not ("development" or "production") || trust.Keys.IsDefaultOrEmpty || trust.Keys.Length > 32
            || trust.Keys.Any(k => k is null || k.KeyId is null or { Length: < 1 or > 64 } || !k.KeyId.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_')
                || string.IsNullOrWhiteSpace(k.PublicKey) || k.Purpose is not ("license" or "recovery" or "release"))
            || trust.Keys.Select(k => (k.KeyId, k.Purpose)).Distinct().Count() != trust.Keys.Length
            || !new[] { "license", "recovery", "release" }.All(p => trust.Keys.Any(k => k.Purpose == p)))
            throw new InvalidDataException("发行信任表不完整。");
        foreach (LicenseTrustKey key in trust.Keys) {
            using ECDsa dsa = ECDsa.Create();
            // Malformed base64 throws a FormatException here, not InvalidDataException.
            byte[] spki = Convert.FromBase64String(key.PublicKey);
            dsa.ImportSubjectPublicKeyInfo(spki, out int bytesRead);
            // bytesRead must cover the whole array, which rejects trailing bytes. The 256-bit size
            // and the named-curve OID check together require a P-256 key.
            if (bytesRead != spki.Length || dsa.KeySize != 256 || dsa.ExportParameters(false).Curve.Oid.Value != "1.2.840.10045.3.1.7")
                throw new InvalidDataException("厂商信任公钥必须为完整P-256公钥。");
        }
    }

    /// <summary>
    /// Hashes the decoded key bytes, so keys that differ only in base64 text still compare as
    /// equal.
    /// </summary>
    private static string PublicKeyDigest(LicenseTrustKey key) => LicensePolicy.Hash(Convert.FromBase64String(key.PublicKey));
}
