namespace ZalroLia.Core.Licensing;

// A data-only signed failsafe. It never contains device capacity, update rights, or remote
// control permissions.
public sealed record SelfTrialCertificate(
    int FormatVersion,
    string ProductId,
    Guid TrialId,
    LicenseMember Member,
    DateTimeOffset StartedUtc,
    DateTimeOffset ExpiresUtc,
    string Signature);
