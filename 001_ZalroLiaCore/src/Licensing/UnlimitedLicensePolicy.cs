namespace ZalroLia.Core.Licensing;

/// <summary>
/// Shape rules for the v2 unlimited group and its per-device binding. The verifier maps a bundle
/// onto a perpetual licence, so a group must itself be perpetual.
/// </summary>
public static class UnlimitedLicensePolicy
{
    private const string GroupKind = "unlimited-group";
    private const string BindingKind = "device-binding";

    public static void Validate(UnlimitedGroupPayload p)
    {
        var policy = LicensePolicy.Default;
        // A group with no predecessor names revision 0 and an empty digest; a group that follows a
        // roster licence names that licence's revision and roster digest.
        if (p is null || p.Kind != GroupKind || !IsCommon(p.ProductId, p.PolicyVersion, p.MinVerifierVersion, p.LicenseId, p.GroupId, p.CustomerRef, p.IssuedAtUtc)
            || p.Revision < 1 || p.ValidFromUtc.Offset != TimeSpan.Zero || p.UpdatePolicy != policy.UpdatePolicy
            || !(p.PredecessorRevision == 0 && p.PredecessorRosterDigest == "" || p.PredecessorRevision >= 1 && LicensePolicy.IsHash(p.PredecessorRosterDigest)))
            throw new InvalidDataException("无限组授权产品、版本、修订或字段无效。");
        if (p.LicenseType != LicenseType.Perpetual || p.TermYears != 0 || p.ValidUntilUtc is not null)
            throw new InvalidDataException("无限组授权必须为永久授权。");
        if (p.Entitlements.IsDefaultOrEmpty || p.Entitlements.Length != policy.Entitlements.Length
            || !p.Entitlements.Order(StringComparer.Ordinal).SequenceEqual(policy.Entitlements.Order(StringComparer.Ordinal)))
            throw new InvalidDataException("无限组授权权益无效。");
    }

    public static void Validate(DeviceBindingPayload p)
    {
        if (p is null || p.Kind != BindingKind || !IsCommon(p.ProductId, p.PolicyVersion, p.MinVerifierVersion, p.LicenseId, p.GroupId, p.CustomerRef, p.IssuedAtUtc)
            || p.GroupRevision < 1 || p.BindingRevision < 1 || !LicensePolicy.IsHash(p.GroupPayloadDigest) || !LicensePolicy.IsHash(p.RequestRef))
            throw new InvalidDataException("设备绑定证产品、版本、修订或字段无效。");
        LicensePolicy.ValidateMember(p.Member);
    }

    /// <summary>Ties a binding to the exact group payload it was issued for.</summary>
    public static void ValidateBinding(UnlimitedGroupPayload group, string groupPayloadDigest, DeviceBindingPayload binding)
    {
        if (binding.ProductId != group.ProductId || binding.LicenseId != group.LicenseId || binding.GroupId != group.GroupId
            || binding.CustomerRef != group.CustomerRef || binding.GroupRevision != group.Revision
            || binding.GroupPayloadDigest != groupPayloadDigest)
            throw new InvalidDataException("设备绑定证与无限组授权不匹配。");
    }

    private static bool IsCommon(string productId, int policyVersion, int minVerifierVersion, Guid licenseId, Guid groupId, string customerRef, DateTimeOffset issuedAtUtc)
    {
        var policy = LicensePolicy.Default;
        return productId == policy.ProductId && policyVersion == policy.PolicyVersion
            && minVerifierVersion >= 1 && minVerifierVersion <= policy.VerifierVersion
            && licenseId != Guid.Empty && groupId != Guid.Empty
            && customerRef is { Length: >= 1 and <= 128 } && issuedAtUtc.Offset == TimeSpan.Zero;
    }
}
