namespace ZalroLia.Core.Licensing;

/// <summary>The device's non-exportable RSA-2048 key; Sign is PKCS#1 v1.5 over SHA-256.</summary>
public interface IDeviceLicenseKey
{
    LicenseMember Member { get; }

    byte[] Sign(ReadOnlySpan<byte> data);
}

public interface ILicenseService
{
    IDeviceLicenseKey DeviceKey { get; }

    LicenseSnapshot GetSnapshot();
}

public interface ISelfTrialLicenseService : ILicenseService
{
    LicenseVerifier Verifier { get; }

    bool CanStartTrial { get; }

    void StartTrial();

    bool TryBindTrialPeer(LicenseMember peer);
}

public interface ILicenseRevocationService
{
    event Action? RevocationsChanged;

    bool ApplyRevocations(string envelope);

    VerifiedLicenseRevocations? GetRevocations();
}

/// <summary>
/// Load returns null only when no state was ever saved; a damaged or unreadable state throws.
/// </summary>
public interface ILicenseStateStore
{
    LicensePersistentState? Load();

    void Save(LicensePersistentState state);
}

/// <summary>Load returns null only when no trial was ever started; a damaged anchor throws.</summary>
public interface ISelfTrialStore
{
    SelfTrialState? Load();

    void Save(SelfTrialState state);
}

/// <summary>Holds the last signed revocation list as its original envelope text.</summary>
public interface ILicenseRevocationStore
{
    string? Load();

    void Save(string envelope);
}
