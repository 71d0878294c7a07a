using System.Collections.Immutable;

namespace ZalroLia.Core.Licensing;

/// <summary>The vendor's signed revocation list; LicenseRevocationProtocol.Verify checks it.</summary>
public sealed record LicenseRevocationPayload(
    int SchemaVersion,
    string ProductId,
    string Purpose,
    long Sequence,
    DateTimeOffset IssuedAtUtc,
    ImmutableArray<string> RevokedLicenseTags);

/// <summary>
/// A revocation list whose signature and shape were verified. Only LicenseRevocationProtocol.Verify
/// produces this; PayloadDigest is taken from the verified payload bytes.
/// </summary>
public sealed record VerifiedLicenseRevocations(
    LicenseRevocationPayload Payload,
    string Envelope,
    string PayloadDigest);
