namespace ZalroLia.Core.Licensing;

public enum LicenseStatus
{
    Unlicensed,
    Trial,
    Licensed,
    NotYetValid,
    Expired,
    ClockSuspect,
    Invalid,
    Revoked,
}

public enum LicenseType
{
    Trial,
    Term,
    Perpetual,
}

/// <summary>Written by name into the roster digest and into JSON.</summary>
public enum BindingAssurance
{
    Software,
    Hardware,
}

/// <summary>
/// One device: DeviceKeyId is the lowercase SHA-256 of the RSA-2048 SubjectPublicKeyInfo, which
/// DevicePublicKey holds as Base64. LicensePolicy.ValidateMember checks all four fields.
/// </summary>
public sealed record LicenseMember(
    string DeviceKeyId,
    string DevicePublicKey,
    string DeviceKeyAlgorithm,
    BindingAssurance BindingAssurance);
