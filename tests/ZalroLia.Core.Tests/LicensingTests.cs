using System.Security.Cryptography;
using ZalroLia.Core.Licensing;

namespace ZalroLia.Core.Tests;

public sealed partial class LicensingTests
{
    [Fact]
    public void SelfTrialStartsOnceAndSurvivesRestart()
    {
        using var key = new TestDeviceKey();
        var states = new StateStore();
        var trials = new TrialStore();
        // The verifier trusts no keys, because a self-trial needs no signed licence.
        var service = new SelfTrialLicenseService(new LicenseEngine(new LicenseVerifier([]), key, states), trials);
        Assert.True(service.CanStartTrial);
        service.StartTrial();
        Assert.Equal(LicenseStatus.Trial, service.GetSnapshot().Status);
        Assert.True(service.GetSnapshot().AllowsPaidFeatures);
        Assert.Throws<InvalidOperationException>(service.StartTrial);
        // Flush writes the state into the stores before they are reopened below.
        service.Flush();

        // A restart reads both stores back from their JSON and keeps the one trial.
        var reopened = new SelfTrialLicenseService(new LicenseEngine(new LicenseVerifier([]), key, states), trials);
        Assert.Equal(LicenseStatus.Trial, reopened.GetSnapshot().Status);
        Assert.False(reopened.CanStartTrial);
    }

    [Fact]
    public void LicenceFromUntrustedKeyIsRefused()
    {
        using var key = new TestDeviceKey();
        using var vendor = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var forger = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var policy = LicensePolicy.Default;
        var now = DateTimeOffset.UtcNow;
        var payload = new LicensePayload
        {
            ProductId = policy.ProductId, LicenseId = Guid.NewGuid(), GroupId = Guid.NewGuid(), CustomerRef = "c",
            Revision = 1, RosterEpoch = 1, RosterDigest = LicensePolicy.ComputeRosterDigest([key.Member]), IssuedAtUtc = now,
            RequestRefs = [LicensePolicy.Hash([1])], LicenseType = LicenseType.Term, TermYears = policy.TermYears[0],
            ValidFromUtc = now, ValidUntilUtc = now.AddYears(policy.TermYears[0]), SeatLimit = policy.PaidSeats[0],
            Members = [key.Member], Entitlements = policy.Entitlements, UpdatePolicy = policy.UpdatePolicy,
            MinVerifierVersion = 1, PolicyVersion = policy.PolicyVersion,
        };
        // The forger signs under the vendor's key names, so only the signature check can tell them
        // apart.
        string envelope = LicenseSignature.Sign(payload, "vendor", "license", forger);
        var verifier = new LicenseVerifier([new LicenseTrustKey("vendor", "license", Convert.ToBase64String(vendor.ExportSubjectPublicKeyInfo()))]);
        var states = new StateStore();
        var engine = new LicenseEngine(verifier, key, states);

        Assert.Throws<CryptographicException>(() => engine.Import(envelope));
        Assert.Equal(LicenseStatus.Unlicensed, engine.GetSnapshot().Status);
        // The refused import leaves nothing saved.
        Assert.Null(states.Load());
    }
}
