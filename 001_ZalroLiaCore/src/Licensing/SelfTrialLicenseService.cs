/*
 * Merges the formal license engine's snapshot with a locally stored self trial into one snapshot,
 * with its own generation counter. All mutable state sits behind one lock, and every time reading
 * goes through the time guard, whose last-good time and suspect flag are persisted with the trial
 * record. GetSnapshot first lets a retired formal trial migrate into local trial state, then picks
 * the effective status. Every write goes through Save, which validates the transition and turns a
 * recoverable failure into a permanent invalid state.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace ZalroLia.Core.Licensing;

// Preserves the licensed snapshot cache on file-state failures, but never fabricates a new
// trial: corrupt or denied trial state is a stable invalid state, not a clean trial/expired state.
public sealed class SelfTrialLicenseService : ISelfTrialLicenseService
{
    private readonly object gate = new();
    private readonly LicenseEngine licenses;
    private readonly ISelfTrialStore store;
    private readonly TimeProvider time;
    /// <summary>
    /// When null, retired trial data is neither used to seed the clock nor migrated.
    /// </summary>
    private readonly Func<bool>? allowRetiredTrialMigration;
    private LicenseTimeGuard clock;
    private SelfTrialState? state;
    /// <summary>
    /// Once set, this message is never cleared in this class, so the service stays Invalid.
    /// </summary>
    private string? invalid;
    /// <summary>
    /// Counter reported in snapshots, separate from formal.Generation; checked arithmetic makes
    /// overflow throw.
    /// </summary>
    private long generation;
    /// <summary>
    /// These cached values start empty; snapshotStatus null never equals a status, so the first
    /// GetSnapshot always increments generation.
    /// </summary>
    private long snapshotVersion = -1;
    private LicenseStatus? snapshotStatus;
    private string? snapshotTrialPeer;
    private Guid? snapshotTrialId;

    public IDeviceLicenseKey DeviceKey => licenses.DeviceKey;
    public LicenseVerifier Verifier => licenses.Verifier;

    public SelfTrialLicenseService(LicenseEngine licenses, ISelfTrialStore store, TimeProvider? time = null,
        Func<bool>? allowRetiredTrialMigration = null)
    {
        this.licenses = licenses;
        this.store = store;
        this.time = time ?? TimeProvider.System;
        this.allowRetiredTrialMigration = allowRetiredTrialMigration;
        // A record that fails validation is dropped and marked invalid instead of allowing a fresh
        // trial.
        try { state = store.Load(); if (state is not null) SelfTrialProof.ValidateState(state, DeviceKey.Member); }
        catch (Exception ex) when (Recoverable(ex)) { state = null; invalid = "本机试用记录不可用，请联系支持或导入正式授权。"; }
        var retired = allowRetiredTrialMigration is not null ? licenses.GetRetiredTrialMigration() : null;
        // Seeds the guard from the stored last-good time, else the retired trial's, else the
        // current time.
        clock = new(this.time, state?.LastGoodUtc ?? retired?.LastGoodUtc ?? this.time.GetUtcNow(), state?.ClockSuspect ?? retired?.ClockSuspect ?? false);
    }

    public bool CanStartTrial
    {
        get
        {
            // GetSnapshot takes the same lock; C# locks are reentrant, so this and the calls from
            // StartTrial and TryBindTrialPeer do not deadlock.
            lock (gate) return state is null && invalid is null && !licenses.HasRetiredLicenses && GetSnapshot().Status == LicenseStatus.Unlicensed;
        }
    }

    public void StartTrial()
    {
        lock (gate)
        {
            if (!CanStartTrial) throw new InvalidOperationException("本机不能重复开启试用；已有授权请按原授权使用。");
            var now = clock.Observe();
            Save(new SelfTrialState(SelfTrialProof.Create(DeviceKey, now), null, clock.LastGoodUtc, false));
        }
    }

    public LicenseSnapshot GetSnapshot()
    {
        LicenseSnapshot formal;
        DateTimeOffset now;
        LicenseStatus effective;
        SelfTrialGrant? grant;
        lock (gate)
        {
            formal = licenses.GetSnapshot();
            now = clock.Observe();
            // Migration can replace the clock, so time is observed again afterwards.
            formal = RequireLicenseMigration(formal, now);
            now = clock.Observe();
            // A known-tampered formal fact must not be softened back into an un-trialled/trial
            // state. ClockSuspect remains eligible to preserve its local same-device trial failsafe.
            bool migration = formal.License is not null || formal.Status is LicenseStatus.Invalid or LicenseStatus.Revoked || (state is null && invalid is null && formal.RequiresLicenseMigration);
            // Order matters: invalid wins, then clock suspicion, then no trial, then expiry; with
            // ExpiresUtc 10:00 and now 10:00 the status is Expired.
            effective = migration ? formal.Status : invalid is not null ? LicenseStatus.Invalid :
                clock.IsSuspect || formal.Status == LicenseStatus.ClockSuspect ? LicenseStatus.ClockSuspect :
                state is null ? LicenseStatus.Unlicensed : now >= state.Certificate.ExpiresUtc ? LicenseStatus.Expired : LicenseStatus.Trial;
            grant = migration || state is null ? null : new(state.Certificate, state.PeerKeyId);
            if (snapshotVersion != formal.Generation || snapshotStatus != effective || snapshotTrialPeer != grant?.PeerKeyId ||
                snapshotTrialId != grant?.Certificate.TrialId)
            {
                checked { generation++; }
                snapshotVersion = formal.Generation; snapshotStatus = effective; snapshotTrialPeer = grant?.PeerKeyId;
                snapshotTrialId = grant?.Certificate.TrialId;
            }
            if (migration) return formal with { Generation = generation };
        }
        // Invalid without migration only arises when invalid is set, which the null-forgiving
        // operator relies on.
        string description = (effective switch
        {
            LicenseStatus.Trial => state?.PeerKeyId is null ? "本机三天试用有效；首次连接固定另一台试用电脑。" : "本机三天试用有效；两台试用电脑已固定，不可更换。",
            LicenseStatus.Expired => "本机三天试用已结束，不能重开；请导入正式授权。",
            LicenseStatus.ClockSuspect => "试用时间异常，试用已停止；请联系支持或导入正式授权。",
            LicenseStatus.Invalid => invalid,
            _ => "可在授权管理开启一次三天试用，或导入正式授权。",
        })!;
        return new(effective, generation, null, description) { ObservedUtc = now, SelfTrial = grant, NeedsMaintenance = formal.NeedsMaintenance };
    }

    private LicenseSnapshot RequireLicenseMigration(LicenseSnapshot source, DateTimeOffset now)
    {
        // Migration runs only with no local trial, no invalid flag, and a formal request for it.
        if (state is not null || invalid is not null || !source.RequiresLicenseMigration) return source;
        if (source.Status is LicenseStatus.Invalid or LicenseStatus.Revoked || allowRetiredTrialMigration?.Invoke() is not true)
            return source;
        var retired = licenses.GetRetiredTrialMigration();
        if (retired is null) return source;
        var payload = retired.License.Payload;
        // A future timestamp is expected while the formal validFrom hold is still pending;
        // preserve the residual trial until then.
        if (now < payload.ValidFromUtc || time.GetUtcNow() < payload.ValidFromUtc)
            return source.Status == LicenseStatus.ClockSuspect ? source :
                source with { Status = LicenseStatus.NotYetValid, Description = "原试用尚未到固定生效时间；届时承接原期限，不能重新开启试用。" };
        try
        {
            var proof = SelfTrialProof.CreateFromRetiredTrial(DeviceKey, retired.License);
            var peer = payload.Members.SingleOrDefault(m => m.DeviceKeyId != DeviceKey.Member.DeviceKeyId)?.DeviceKeyId;
            // Takes the later last-good time and ORs every suspect flag, so migration never
            // rewinds time or clears suspicion.
            var newState = new SelfTrialState(proof, peer,
                retired.LastGoodUtc > clock.LastGoodUtc ? retired.LastGoodUtc : clock.LastGoodUtc,
                retired.ClockSuspect || clock.IsSuspect || source.Status == LicenseStatus.ClockSuspect);
            Save(newState);
            clock = new(time, newState.LastGoodUtc, newState.ClockSuspect);
        }
        catch (Exception ex) when (Recoverable(ex))
        {
            invalid = "原试用记录无法安全承接，试用未开放；请检查存储权限或导入正式授权。";
        }
        // The unmodified source is returned; the next call sees the saved state and skips
        // migration.
        return source;
    }

    public bool TryBindTrialPeer(LicenseMember peer)
    {
        if (peer is null) throw new InvalidDataException("试用对端设备为空。");
        LicensePolicy.ValidateMember(peer);
        lock (gate)
        {
            var g = GetSnapshot();
            // A peer binds once; the same peer again returns true without saving, a different one
            // returns false.
            if (g.Status != LicenseStatus.Trial || g.SelfTrial is null || state is null || peer.DeviceKeyId == DeviceKey.Member.DeviceKeyId ||
                (state.PeerKeyId is not null && state.PeerKeyId != peer.DeviceKeyId)) return false;
            if (state.PeerKeyId is null) Save(state with { PeerKeyId = peer.DeviceKeyId, LastGoodUtc = clock.LastGoodUtc });
            return true;
        }
    }

    public void Flush()
    {
        licenses.Flush();
        lock (gate)
        {
            // The guard is observed before the early return so it still advances.
            clock.Observe();
            if (state is null || invalid is not null) return;
            var next = state with { LastGoodUtc = clock.LastGoodUtc, ClockSuspect = clock.IsSuspect };
            if (next == state) return;
            // A failed save is swallowed here, but Save has already set invalid.
            try { Save(next); } catch (Exception ex) when (Recoverable(ex)) { }
        }
    }

    private void Save(SelfTrialState value)
    {
        // state is assigned only after the store write succeeds, so a failure keeps the old record
        // in memory, sets invalid and rethrows.
        try { SelfTrialProof.ValidateTransition(state, value); store.Save(value); state = value; }
        catch (Exception ex) when (Recoverable(ex))
        {
            invalid = "试用记录无法可靠保存，试用已停止；请联系支持或导入正式授权。"; throw;
        }
    }

    /// <summary>
    /// Only these exception types become the invalid state; anything else propagates unchanged.
    /// </summary>
    private static bool Recoverable(Exception ex) => ex is
        InvalidDataException or IOException or UnauthorizedAccessException or
        CryptographicException or JsonException or FormatException or ArgumentException;
}
