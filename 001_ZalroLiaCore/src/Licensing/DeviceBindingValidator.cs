using System.Security.Cryptography;
using System.Text.Json;

namespace ZalroLia.Core.Licensing;

/// <summary>
/// Envelopes arrive here unverified; only the verifier turns them into VerifiedUnlimitedGroup and
/// VerifiedDeviceBinding.
/// </summary>
public sealed record UnlimitedLicenseBundle(int FormatVersion, string Group, string Binding);

/// <summary>
/// ImmutableArray is a struct: a default value is not empty, and reading Length or enumerating it
/// throws, so check IsDefault first.
/// </summary>
public sealed record LicenseRevisionUpdate(
    int FormatVersion,
    System.Collections.Immutable.ImmutableArray<string> Licenses);

/// <summary>
/// A Group envelope that has been fully signature-verified, including its shape
/// policy, against the verifier's pinned Licensing trust. Only the verifier
/// produces this; it MUST NOT be constructed from an unverified envelope.
/// The canonical Group payload bytes are carried alongside the decoded payload
/// so group_payload_digest is derived from the verified bytes, never from a
/// re-serialization of the decoded object.
/// </summary>
public sealed record VerifiedUnlimitedGroup(
    UnlimitedGroupPayload Payload,
    string Envelope,
    string PayloadDigest);

/// <summary>
/// A Binding envelope that has been fully signature-verified against the
/// verifier's pinned Licensing trust (full binding checks are applied at the
/// call site). Only the verifier produces this; it MUST NOT be constructed from
/// an unverified envelope.
/// </summary>
public sealed record VerifiedDeviceBinding(
    DeviceBindingPayload Payload,
    string Envelope,
    string PayloadDigest);

/// <summary>
/// The highest accepted binding_revision for a given License and Device Key.
/// Carries no payload — the anti-rollback floor for device-bound entitlement.
/// </summary>
public sealed record LicenseBindingRevision(
    Guid LicenseId,
    string DeviceKeyId,
    long HighestRevision,
    string HighestPayloadDigest);
