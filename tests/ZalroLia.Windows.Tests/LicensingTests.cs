using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ZalroLia.Core.Licensing;
using ZalroLia.Windows.Licensing;
using static ZalroLia.Core.Tests.LicensingTests;

namespace ZalroLia.Windows.Tests;

public sealed class LicensingTests
{
    [Fact]
    public void ShippedTrustIsValidAndATrustMissingAPurposeIsRefused()
    {
        // The shipped trust must be the development profile, and building its verifier must not
        // throw.
        Assert.Equal("development", VendorLicenseTrust.DistributionProfile);
        VendorLicenseTrust.CreateVerifier();

        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        string publicKey = Convert.ToBase64String(key.ExportSubjectPublicKeyInfo());
        // This document has license and release keys but no recovery key, so the migration
        // verifier must refuse it with InvalidDataException.
        var noRecovery = new VendorTrustDocument([new("a", "license", publicKey), new("b", "release", publicKey)]);
        Assert.Throws<InvalidDataException>(() => VendorLicenseTrust.CreateRetiredMigrationVerifier(noRecovery, noRecovery));
    }

    [Fact]
    public void ReleaseCheckRefusesAFolderWithoutASignedManifest()
    {
        string directory = Directory.CreateTempSubdirectory().FullName;
        try
        {
            string image = Path.Combine(directory, "ZalroLia.exe");
            File.WriteAllBytes(image, [(byte)'M', (byte)'Z', 0, 0]);
            // The manifest gives the image's real length and SHA-256, so only the missing
            // signature can make the check fail.
            var manifest = new ReleaseManifest(1, "runtime", LicensePolicy.Default.ProductId, "win-x64", "1.0.0", "development",
                DateTimeOffset.UtcNow, [new("ZalroLia.exe", 4, Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(image))))]);
            File.WriteAllText(Path.Combine(directory, ReleaseManifest.FileName), JsonSerializer.Serialize(manifest, LicenseJson.Options));

            // An unsigned manifest is refused while it is being read, as a JsonException or a
            // subtype of it.
            Assert.ThrowsAny<JsonException>(() => ReleaseIntegrityGuard.VerifyImage(image, VendorLicenseTrust.CreateVerifier(), CommercialIdentity.Current));
        }
        finally { Directory.Delete(directory, true); }
    }

    [Fact]
    public void PresentationShowsTrialTimeLeftAndRevokedAsBlocked()
    {
        using var device = new TestDeviceKey();
        var trial = new SelfTrialLicenseService(new LicenseEngine(VendorLicenseTrust.CreateVerifier(), device, new StateStore()), new TrialStore());
        trial.StartTrial();
        var started = LicensePresentation.Create(trial.GetSnapshot(), device.Member.DeviceKeyId);
        Assert.Equal("试用中", started.State);
        // A trial just started on this device shows one device and three days left.
        Assert.Equal("试用中 · 1 台\n剩余 3 天", started.QuickStatus);

        // A revoked snapshot with no device key id must still report paid features as stopped.
        var revoked = LicensePresentation.Create(new LicenseSnapshot(LicenseStatus.Revoked, 1, null, "此授权已被发行方撤销。"));
        Assert.Equal("此授权已取消", revoked.State);
        Assert.Contains("付费功能：已停止（此授权已取消）", revoked.Details);
    }
}
