/*
 * Holds the signed fields of a group license payload as an immutable record; every property is
 * required, so each object initializer must set all of them.
 */
using System;
using System.Collections.Immutable;

namespace ZalroLia.Core.Licensing;

public sealed record UnlimitedGroupPayload
{
    public required string Kind { get; init; }
    public required string ProductId { get; init; }
    public required Guid LicenseId { get; init; }
    public required Guid GroupId { get; init; }
    public required string CustomerRef { get; init; }
    public required long Revision { get; init; }
    public required DateTimeOffset IssuedAtUtc { get; init; }
    public required LicenseType LicenseType { get; init; }
    public required int TermYears { get; init; }
    public required DateTimeOffset ValidFromUtc { get; init; }
    /// <summary>
    /// Required yet nullable: callers must assign it explicitly, even when the license has no end
    /// date.
    /// </summary>
    public required DateTimeOffset? ValidUntilUtc { get; init; }
    public required ImmutableArray<string> Entitlements { get; init; }
    public required string UpdatePolicy { get; init; }
    public required int MinVerifierVersion { get; init; }
    public required int PolicyVersion { get; init; }
    public required string PredecessorRosterDigest { get; init; }
    public required long PredecessorRevision { get; init; }
}
