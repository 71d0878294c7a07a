using System.Collections.Immutable;

namespace ZalroLia.Core.Licensing;

/// <summary>
/// The engine's stored state: the signed envelopes as received, the per-licence revision high
/// water, the clock guard and the recovery and revocation floors. Schema 1 carries no binding
/// records; schema 2 is written once an unlimited licence is stored.
/// </summary>
public sealed record LicensePersistentState(
    string ProductId,
    string DeviceKeyId,
    IReadOnlyList<string> Envelopes,
    IReadOnlyList<LicenseRevision> Revisions,
    string? RecoveryNonce,
    bool ClockSuspect,
    string? RevocationPayloadDigest,
    DateTimeOffset LastGoodUtc)
{
    public int SchemaVersion { get; init; } = 1;

    public ImmutableArray<LicenseBindingRevision>? BindingRevisions { get; init; }

    public long RecoverySequence { get; init; }

    public long RevocationSequence { get; init; }
}

/// <summary>The highest accepted revision of one licence and its group payload digest.</summary>
public sealed record LicenseRevision(Guid LicenseId, long HighestRevision, string HighestPayloadDigest);

/// <summary>A retired trial licence with the clock state it leaves behind for the self trial.</summary>
internal sealed record RetiredTrialMigration(VerifiedLicense License, DateTimeOffset LastGoodUtc, bool ClockSuspect);

internal static class ClockSkewProtector
{
    /// <summary>
    /// The last-good time a fresh state may start from. Any later seed could lie ahead of a correct
    /// clock and make LicenseTimeGuard start suspect; the guard moves it up to the current time.
    /// </summary>
    internal static DateTimeOffset MaximumPersistableUtc { get; } = DateTimeOffset.UnixEpoch;
}
