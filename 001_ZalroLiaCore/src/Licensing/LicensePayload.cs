/*
 * Holds an issued license's contents as an immutable record. Every property is `required` and
 * `init`-only, so each object initializer must set all of them, and the payload cannot be changed
 * after it is built.
 */
using System;
using System.Collections.Immutable;

namespace ZalroLia.Core.Licensing;

public sealed record LicensePayload
{
    public required string ProductId { get; init; }
    public required Guid LicenseId { get; init; }
    public required Guid GroupId { get; init; }
    public required string CustomerRef { get; init; }
    public required long Revision { get; init; }
    public required long RosterEpoch { get; init; }
    public required string RosterDigest { get; init; }
    public required DateTimeOffset IssuedAtUtc { get; init; }
    public required ImmutableArray<string> RequestRefs { get; init; }
    public required LicenseType LicenseType { get; init; }
    public required int TermYears { get; init; }
    public required DateTimeOffset ValidFromUtc { get; init; }
    /// <summary>
    /// It is required but nullable, so callers must assign it explicitly, and null is an allowed
    /// value.
    /// </summary>
    public required DateTimeOffset? ValidUntilUtc { get; init; }
    public required int SeatLimit { get; init; }
    /// <summary>
    /// Uses the same `LicenseMember` type that device requests carry as their snapshot.
    /// </summary>
    public required ImmutableArray<LicenseMember> Members { get; init; }
    public required ImmutableArray<string> Entitlements { get; init; }
    public required string UpdatePolicy { get; init; }
    public required int MinVerifierVersion { get; init; }
    public required int PolicyVersion { get; init; }
}
