/*
 * Holds a device binding's fields as an immutable record; every property is required, so an
 * instance cannot be created without setting each one.
 */
using System.Security.Cryptography;
using System.Text.Json;
namespace ZalroLia.Core.Licensing;

public sealed record DeviceBindingPayload
{
    public required string Kind { get; init; }
    public required string ProductId { get; init; }
    public required Guid LicenseId { get; init; }
    public required Guid GroupId { get; init; }
    public required string CustomerRef { get; init; }
    public required long GroupRevision { get; init; }
    public required string GroupPayloadDigest { get; init; }
    /// <summary>
    /// Compared by name and type with LicenseBindingRevision.HighestRevision, which is also a long.
    /// </summary>
    public required long BindingRevision { get; init; }
    public required LicenseMember Member { get; init; }
    public required string RequestRef { get; init; }
    public required DateTimeOffset IssuedAtUtc { get; init; }
    public required int MinVerifierVersion { get; init; }
    public required int PolicyVersion { get; init; }
}
