/*
 * Data types for the licensing core: a recovery request payload, a point-in-time snapshot of
 * license state with derived feature gates, a verified license with its payload, envelope and
 * digests, and the peer hello and admission records. PeerLicenseLease records the local snapshot
 * generation when it is created. Each call then compares it with the live snapshot from the local
 * license service, so a lease stops allowing paid features once the generation moves on.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZalroLia.Core.Licensing;

public sealed record LicenseRecoveryPayload(
    int PolicyVersion,
    string ProductId,
    string Purpose,
    string DeviceKeyId,
    Guid LicenseId,
    long ExpectedRevision,
    string RequestNonce,
    long RecoverySequence,
    string AllowedStateChange,
    DateTimeOffset TrustedUtc);

public sealed record LicenseSnapshot(
    LicenseStatus Status,
    long Generation,
    VerifiedLicense? License,
    string Description)
{
    public DateTimeOffset ObservedUtc { get; init; }

    public SelfTrialGrant? SelfTrial { get; init; }

    public bool RequiresLicenseMigration { get; init; }

    /// <summary>True while an accepted revocation list or a new clock-suspect mark is not yet stored; a Flush stores it.</summary>
    public bool NeedsMaintenance { get; init; }

    /// <summary>
    /// Only Licensed and Trial allow paid features, and updates and support follow the same rule,
    /// so any other status denies all three.
    /// </summary>
    public bool AllowsPaidFeatures => Status is LicenseStatus.Licensed or LicenseStatus.Trial;
    public bool AllowsUpdates => AllowsPaidFeatures;
    public bool AllowsSupport => AllowsPaidFeatures;
}

public sealed class VerifiedLicense
{
    internal VerifiedLicense(LicensePayload payload, string envelope, string digest)
    {
        Payload = payload;
        Envelope = envelope;
        PayloadDigest = digest;
        // The group digest starts out equal to the payload digest, and an internal object
        // initializer can replace it.
        GroupPayloadDigest = digest;
    }

    public LicensePayload Payload { get; }
    public string Envelope { get; }
    public string PayloadDigest { get; }

    public bool IsUnlimited => UnlimitedGroup is not null;
    public UnlimitedGroupPayload? UnlimitedGroup { get; internal init; }
    public DeviceBindingPayload? DeviceBinding { get; internal init; }
    public string GroupPayloadDigest { get; internal init; }
    public string BindingPayloadDigest { get; internal init; }
}

internal sealed record LicensePeerHello(
    int FormatVersion,
    string Channel,
    Guid DeviceId,
    string Nonce,
    LicenseMember Member,
    string? License)
{
    /// <summary>
    /// When SelfTrial is null it is left out of the serialized JSON rather than written as null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public SelfTrialGrant? SelfTrial { get; init; }
}

internal sealed record SelfTrialAdmission(bool Accepted, string? PeerKeyId);

public sealed class PeerLicenseLease
{
    private readonly ILicenseService? local;
    private readonly VerifiedLicense? remote;
    private readonly LicenseMember? remoteMember;
    private readonly SelfTrialGrant? remoteTrial;
    /// <summary>
    /// This is the snapshot generation captured at lease creation; CanUsePaidFeatures returns false
    /// as soon as the live snapshot reports a different generation.
    /// </summary>
    private readonly long generation;
    public Guid SessionToken { get; } = Guid.NewGuid();
    public string? RemoteDeviceKeyId => remoteMember?.DeviceKeyId;

    internal PeerLicenseLease(ILicenseService local, VerifiedLicense? remote,
        LicenseMember remoteMember, long generation, SelfTrialGrant? remoteTrial = null)
    {
        this.local = local;
        this.remote = remote;
        this.remoteMember = remoteMember;
        this.generation = generation;
        this.remoteTrial = remoteTrial;
    }

    public bool CanUsePaidFeatures()
    {
        if (local is null || remoteMember is null) return false;
        var s = local.GetSnapshot();
        if (!s.AllowsPaidFeatures || s.Generation != generation) return false;
        // Time checks use the snapshot's observation time so they agree with the snapshot itself,
        // and fall back to the current UTC time only when ObservedUtc was never set.
        var now = s.ObservedUtc == default ? DateTimeOffset.UtcNow : s.ObservedUtc;
        // In a trial session the status must be Trial and the two trials must name each other: the
        // local trial's PeerKeyId equals the remote device key, and the remote trial's PeerKeyId
        // equals the local key. The time must also fall in the half-open range from StartedUtc to
        // ExpiresUtc.
        if (remoteTrial is not null)
        {
            return s.Status == LicenseStatus.Trial
                && s.SelfTrial is { } ownTrial
                && ownTrial.PeerKeyId == remoteMember.DeviceKeyId
                && remoteTrial.PeerKeyId == local.DeviceKey.Member.DeviceKeyId
                && now >= remoteTrial.Certificate.StartedUtc
                && now < remoteTrial.Certificate.ExpiresUtc;
        }
        if (remote is null || s.License is not { } mine) return false;
        // Pairing an unlimited license with a roster license is denied. Two unlimited licenses
        // need the same license, group, customer and group digest, each binding must name its own
        // device, and the only time check is the remote ValidFromUtc.
        if (mine.IsUnlimited || remote.IsUnlimited)
        {
            return mine.IsUnlimited && remote.IsUnlimited
                && mine.UnlimitedGroup!.LicenseId == remote.UnlimitedGroup!.LicenseId
                && mine.UnlimitedGroup.GroupId == remote.UnlimitedGroup.GroupId
                && mine.UnlimitedGroup.CustomerRef == remote.UnlimitedGroup.CustomerRef
                && mine.GroupPayloadDigest == remote.GroupPayloadDigest
                && mine.DeviceBinding!.Member == local.DeviceKey.Member
                && remote.DeviceBinding!.Member == remoteMember
                && now >= remote.UnlimitedGroup.ValidFromUtc;
        }
        // For roster licenses, a missing ValidUntilUtc leaves the remote license open-ended. Both
        // payloads must share identity, roster epoch and digest, and each roster must list the
        // other device.
        return now >= remote.Payload.ValidFromUtc
            && (remote.Payload.ValidUntilUtc is not { } until || now < until)
            && mine.Payload.LicenseId == remote.Payload.LicenseId
            && mine.Payload.CustomerRef == remote.Payload.CustomerRef
            && mine.Payload.GroupId == remote.Payload.GroupId
            && mine.Payload.RosterEpoch == remote.Payload.RosterEpoch
            && mine.Payload.RosterDigest == remote.Payload.RosterDigest
            && mine.Payload.Members.Contains(remoteMember)
            && remote.Payload.Members.Contains(local.DeviceKey.Member);
    }

    public bool CanRelayRevocations()
    {
        // Relaying is refused in trial sessions and whenever either side has no verified license.
        if (local is null || remote is null || remoteMember is null || remoteTrial is not null
            || local.GetSnapshot().License is not { } mine) return false;
        var self = local.DeviceKey.Member;
        // A peer showing the local device's own key id is rejected.
        if (self.DeviceKeyId == remoteMember.DeviceKeyId
            || mine.Payload.LicenseId != remote.Payload.LicenseId
            || mine.Payload.GroupId != remote.Payload.GroupId
            || mine.Payload.CustomerRef != remote.Payload.CustomerRef)
            return false;
        // Each license only has to cover its own device, through its binding or its roster. Unlike
        // CanUsePaidFeatures, there is no generation or time check here.
        var mineCoveredMe = mine.IsUnlimited ? mine.DeviceBinding!.Member == self : mine.Payload.Members.Contains(self);
        var remoteCoveredPeer = remote.IsUnlimited ? remote.DeviceBinding!.Member == remoteMember : remote.Payload.Members.Contains(remoteMember);
        return mineCoveredMe && remoteCoveredPeer;
    }
}
