using System.Collections.Immutable;

namespace ZalroLia.Core.Licensing;

/// <summary>
/// Decides whether an import batch may follow the licences held now. The engine checks devices,
/// revocation and the per-licence high water itself.
/// </summary>
internal static class LicenseRevisionTransition
{
    public static void Validate(ImmutableArray<VerifiedLicense> current, ImmutableArray<VerifiedLicense> incoming, DateTimeOffset now)
    {
        if (incoming.IsDefaultOrEmpty) throw new InvalidDataException("导入批次为空。");
        LicensePayload first = incoming[0].Payload;
        // A batch is revisions of one licence, so the engine can order it by revision.
        if (incoming.Any(l => !SameLicence(l.Payload, first)))
            throw new InvalidDataException("一次导入只能包含同一授权的修订。");
        // Another licence may replace the held one only once every held revision has ended.
        if (current.Any(l => !SameLicence(l.Payload, first) && (l.Payload.ValidUntilUtc ?? DateTimeOffset.MaxValue) > now))
            throw new InvalidDataException("当前授权仍有效或待生效，不能改换为其他授权编号、设备组或客户。");
        ImmutableArray<VerifiedLicense> all = [.. current.Where(l => SameLicence(l.Payload, first)), .. incoming];
        foreach (VerifiedLicense next in incoming)
        {
            foreach (VerifiedLicense other in all.Where(o => !o.IsUnlimited && !next.IsUnlimited && o.Payload.Revision < next.Payload.Revision))
            {
                // A changed roster needs a higher epoch, and a later revision never lowers it.
                if (next.Payload.RosterEpoch < other.Payload.RosterEpoch
                    || next.Payload.RosterEpoch == other.Payload.RosterEpoch && next.Payload.RosterDigest != other.Payload.RosterDigest)
                    throw new InvalidDataException("设备名册变更须提高名册纪元，且不得回退。");
            }
            // Moving from a roster licence to an unlimited group must name the roster it replaces.
            VerifiedLicense? roster = all.Where(o => !o.IsUnlimited && o.Payload.Revision < next.Payload.Revision).MaxBy(o => o.Payload.Revision);
            if (next.IsUnlimited && roster is not null
                && (next.UnlimitedGroup!.PredecessorRevision != roster.Payload.Revision || next.UnlimitedGroup.PredecessorRosterDigest != roster.Payload.RosterDigest))
                throw new InvalidDataException("无限组授权未承接当前设备名册。");
        }
    }

    private static bool SameLicence(LicensePayload a, LicensePayload b)
        => a.LicenseId == b.LicenseId && a.GroupId == b.GroupId && a.CustomerRef == b.CustomerRef;
}
