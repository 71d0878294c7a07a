using System.Security.Cryptography;
using System.Text.Json;
using ZalroLia.Core.Licensing;

namespace ZalroLia.Core.Tests;

public sealed class LicensingTests
{
    [Fact]
    public void SelfTrialStartsOnceAndSurvivesRestart()
    {
        using var key = new TestDeviceKey();
        var states = new StateStore();
        var trials = new TrialStore();
        var service = new SelfTrialLicenseService(new LicenseEngine(new LicenseVerifier([]), key, states), trials);
        Assert.True(service.CanStartTrial);
        service.StartTrial();
        Assert.Equal(LicenseStatus.Trial, service.GetSnapshot().Status);
        Assert.True(service.GetSnapshot().AllowsPaidFeatures);
        Assert.Throws<InvalidOperationException>(service.StartTrial);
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
        string envelope = LicenseSignature.Sign(payload, "vendor", "license", forger);
        var verifier = new LicenseVerifier([new LicenseTrustKey("vendor", "license", Convert.ToBase64String(vendor.ExportSubjectPublicKeyInfo()))]);
        var states = new StateStore();
        var engine = new LicenseEngine(verifier, key, states);

        Assert.Throws<CryptographicException>(() => engine.Import(envelope));
        Assert.Equal(LicenseStatus.Unlicensed, engine.GetSnapshot().Status);
        Assert.Null(states.Load());
    }

    internal sealed class TestDeviceKey : IDeviceLicenseKey, IDisposable
    {
        private readonly RSA rsa = RSA.Create(2048);

        public TestDeviceKey()
        {
            byte[] spki = rsa.ExportSubjectPublicKeyInfo();
            Member = new LicenseMember(LicensePolicy.Hash(spki), Convert.ToBase64String(spki), "RSA2048-SHA256", BindingAssurance.Software);
        }

        public LicenseMember Member { get; }

        public byte[] Sign(ReadOnlySpan<byte> data) => rsa.SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);

        public void Dispose() => rsa.Dispose();
    }

    /// <summary>Keeps the JSON that the Windows stores write, so a reload goes through LicenseJson.</summary>
    internal sealed class StateStore : ILicenseStateStore
    {
        private byte[]? json;
        public LicensePersistentState? Load() => json is null ? null : LicenseJson.Read<LicensePersistentState>(json, 256 * 1024);
        public void Save(LicensePersistentState state) => json = JsonSerializer.SerializeToUtf8Bytes(state, LicenseJson.Options);
    }

    internal sealed class TrialStore : ISelfTrialStore
    {
        private byte[]? json;
        public SelfTrialState? Load() => json is null ? null : LicenseJson.Read<SelfTrialState>(json, 8192);
        public void Save(SelfTrialState state) => json = JsonSerializer.SerializeToUtf8Bytes(state, LicenseJson.Options);
    }
}
