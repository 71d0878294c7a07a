/*
 * Holds the product's licence rules, read once from an embedded JSON resource into Default, and
 * checks licence payloads and device members against them. Validate runs field, seat, member,
 * roster and expiry checks in turn, each group throwing InvalidDataException with its own message.
 * It calls ValidateMember for every member, ComputeRosterDigest to compare the roster and
 * GetExpiry to recompute the end date. Hash and IsHash define the lowercase 64-character hex
 * SHA-256 form used for key ids, request refs and digests.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text;

namespace ZalroLia.Core.Licensing;

public sealed record LicensePolicy(
    string ProductId,
    int PolicyVersion,
    int VerifierVersion,
    int TrialHours,
    int TrialSeats,
    ImmutableArray<int> PaidSeats,
    ImmutableArray<int> TermYears,
    ImmutableArray<string> Entitlements,
    string UpdatePolicy)
{
    /// <summary>
    /// Load runs during static initialisation, so a missing or unreadable resource surfaces as a
    /// TypeInitializationException on first use of Default.
    /// </summary>
    public static LicensePolicy Default { get; } = Load();
    public static string Hash(ReadOnlySpan<byte> bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));
    /// <summary>
    /// Only lowercase hex passes, so an uppercase digest is rejected, and null gives false.
    /// </summary>
    public static bool IsHash(string? value) => value?.Length == 64 && value.All(static c => (char.IsAsciiDigit(c) || c is >= 'a' and <= 'f'));

    private static LicensePolicy Load()
    {
        using var stream = typeof(LicensePolicy).Assembly.GetManifestResourceStream("ZalroLia.Core.Licensing.license-policy.json")
            ?? throw new InvalidOperationException("缺少授权规则。");
        return System.Text.Json.JsonSerializer.Deserialize<LicensePolicy>(stream, LicenseJson.Options)
            ?? throw new InvalidOperationException("授权规则无效。");
    }

    /// <summary>
    /// Trial and perpetual terms require years to be 0; for example a Term of 2 years, when 2 is
    /// listed in TermYears, ends at start plus two years, while a perpetual licence yields null,
    /// meaning no end.
    /// </summary>
    public DateTimeOffset? GetExpiry(LicenseType type, int years, DateTimeOffset start) => type switch
    {
        LicenseType.Trial when years == 0 => start.AddHours(TrialHours),
        LicenseType.Term when TermYears.Contains(years) => start.AddYears(years),
        LicenseType.Perpetual when years == 0 => null,
        _ => throw new InvalidDataException("不支持的授权期限。"),
    };

    public void Validate(LicensePayload p)
    {
        if (p.ProductId != ProductId || p.PolicyVersion != PolicyVersion || p.MinVerifierVersion < 1 || p.MinVerifierVersion > VerifierVersion
            || p.LicenseId == Guid.Empty || p.GroupId == Guid.Empty || p.Revision < 1 || p.RosterEpoch < 1
            || p.IssuedAtUtc.Offset != TimeSpan.Zero || p.ValidFromUtc.Offset != TimeSpan.Zero || (p.ValidUntilUtc?.Offset ?? TimeSpan.Zero) != TimeSpan.Zero
            || p.CustomerRef is not { Length: >= 1 and <= 128 } || p.UpdatePolicy != UpdatePolicy
            || p.RequestRefs.IsDefaultOrEmpty || p.RequestRefs.Length is > 5 || p.RequestRefs.Any(x => x is null || x.Length != 64 || !IsHash(x))
            || p.RequestRefs.Distinct(StringComparer.Ordinal).Count() != p.RequestRefs.Length)
            throw new InvalidDataException("授权产品、版本、修订或字段无效。");
        // A trial must have exactly TrialSeats seats and a paid type a seat limit listed in
        // PaidSeats; members must fit within the limit and never repeat a key id.
        if (!Enum.IsDefined(p.LicenseType) || (p.LicenseType != LicenseType.Trial && !PaidSeats.Contains(p.SeatLimit))
            || (p.LicenseType == LicenseType.Trial && p.SeatLimit != TrialSeats)
            || p.Members.IsDefaultOrEmpty || p.Members.Length > p.SeatLimit || p.Members.Any(m => m is null) || p.Members.Select(m => m.DeviceKeyId).Distinct(StringComparer.Ordinal).Count() != p.Members.Length)
            throw new InvalidDataException("授权档位或绑定总设备数无效。");
        foreach (var member in p.Members) ValidateMember(member);
        // Entitlements must match the policy's list in content and count, in any order.
        if (p.RosterDigest != ComputeRosterDigest(p.Members) || p.Entitlements.IsDefaultOrEmpty
            || p.Entitlements.Length != Entitlements.Length
            || !p.Entitlements.Order(StringComparer.Ordinal).SequenceEqual(Entitlements.Order(StringComparer.Ordinal)))
            throw new InvalidDataException("名册摘要或权益无效。");
        // For a perpetual licence ValidUntilUtc must be null, and then both lifted comparisons
        // with null are false, so only the equality check can reject it.
        if (p.ValidUntilUtc != GetExpiry(p.LicenseType, p.TermYears, p.ValidFromUtc)
            || p.IssuedAtUtc > p.ValidUntilUtc || p.ValidUntilUtc <= p.ValidFromUtc)
            throw new InvalidDataException("授权固定期限无效。");
    }

    public static void ValidateMember(LicenseMember? m)
    {
        if (m is null || m.DeviceKeyAlgorithm != "RSA2048-SHA256" || !Enum.IsDefined(m.BindingAssurance)
            || m.DevicePublicKey is null || m.DevicePublicKey.Length > 1024 || !IsHash(m.DeviceKeyId))
            throw new InvalidDataException("设备公钥或保证等级无效。");
        var bytes = Convert.FromBase64String(m.DevicePublicKey);
        using var rsa = RSA.Create();
        rsa.ImportSubjectPublicKeyInfo(bytes, out var read);
        // The import must consume every byte, the key must be 2048 bits with exponent 65537, and
        // the key id must equal the SHA-256 of the exact encoded key.
        if (read != bytes.Length || rsa.KeySize != 2048 || m.DeviceKeyId != Hash(bytes) || !rsa.ExportParameters(false).Exponent!.SequenceEqual(new byte[] { 1, 0, 1 }))
            throw new InvalidDataException("设备绑定摘要或算法不匹配。");
    }

    /// <summary>
    /// Sorting by key id makes the digest independent of roster order; each member becomes one
    /// '|'-joined line and lines are joined with newlines.
    /// </summary>
    public static string ComputeRosterDigest(IEnumerable<LicenseMember> members)
        => Hash(Encoding.UTF8.GetBytes(string.Join('\n', members.OrderBy(m => m.DeviceKeyId, StringComparer.Ordinal).Select(m => $"{m.DeviceKeyId}|{m.DeviceKeyAlgorithm}|{m.BindingAssurance}|{m.DevicePublicKey}"))));
}
