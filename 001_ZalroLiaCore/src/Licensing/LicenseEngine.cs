/*
 * Holds this device's signed licence state and works out its status. The constructor loads the
 * saved state, checks each stored envelope against the last good time and loads any stored
 * revocation list. GetSnapshot then derives a status from the verified licences, the revocation
 * flags and the clock guard. The import and recovery methods verify signed input before taking
 * locks, check it against recorded high-water revisions under both locks, and replace fields only
 * after the store save returns. ApplyRevocations and Flush write through PersistCurrentLocked,
 * which records save failures in flags. _gate guards in-memory fields, and wherever both locks are
 * held, _flush is taken first.
 */
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ZalroLia.Core.Licensing;

/// <summary>签名授权唯一状态机。保存签名原证与有界已见修订记录。</summary>
public sealed class LicenseEngine : ILicenseService, ILicenseRevocationService
{
    /// <summary>
    /// _gate guards reads and writes of the fields below. _flush is held across store writes so
    /// that two saves cannot interleave, since PersistCurrentLocked releases _gate while it
    /// performs I/O.
    /// </summary>
    private readonly object _gate = new(), _flush = new();
    public LicenseVerifier Verifier { get; }
    public IDeviceLicenseKey DeviceKey { get; }
    private readonly ILicenseStateStore _store;
    private readonly TimeProvider _time;
    private readonly LicenseTimeGuard _timeGuard;
    /// <summary>
    /// The import and recovery paths replace this only after _store.Save returns. Revocation
    /// updates change it in memory first and save it afterwards.
    /// </summary>
    private LicensePersistentState _persistent;
    /// <summary>
    /// Only envelopes accepted by the current Verifier are held here; retired-trial envelopes are
    /// kept apart. After an import, ApplyBatch sorts them by descending revision and keeps at most
    /// four.
    /// </summary>
    private ImmutableArray<VerifiedLicense> _verified = [];
    private LicenseSnapshot _snapshot;
    /// <summary>
    /// Set when a state load or save failed. While it is set, GetSnapshot reports Invalid unless a
    /// revocation applies.
    /// </summary>
    private bool _persistenceFailed;
    private bool _retiredTrialPayload;
    private ImmutableArray<VerifiedLicense> _retiredTrialLicenses = [];
    private readonly ILicenseRevocationStore? _revocationStore;
    private VerifiedLicenseRevocations? _revocations;
    /// <summary>
    /// _revocationsUnavailable and _revocationLoadFailed also force Invalid and block imports.
    /// _revocationStorageUnavailable marks a received list that has not yet been written, and only
    /// raises NeedsMaintenance.
    /// </summary>
    private bool _revocationsUnavailable;
    private bool _revocationLoadFailed;
    private bool _revocationStorageUnavailable;
    /// <summary>
    /// Caches IsRevoked answers by licence id. It is emptied once it holds 32 entries and whenever
    /// a new list is applied.
    /// </summary>
    private readonly Dictionary<Guid, bool> _revocationDecisions = new();

    /// <summary>
    /// A schema 1 state must carry no binding history. Later schemas need 1 to 16 entries, each for
    /// this state's device key, with revision at least 1, a digest IsHash accepts, and no repeated
    /// (licence, device key) pair. For example, a schema 2 state with an empty list fails.
    /// </summary>
    private static bool IsValidBindingRevisions(LicensePersistentState state)
    {
        if (state.SchemaVersion == 1) return state.BindingRevisions is null;
        if (state.BindingRevisions is not { IsDefaultOrEmpty: false, Length: <= 16 } revisions) return false;
        return revisions.All(r => r is not null && r.LicenseId != Guid.Empty && r.DeviceKeyId == state.DeviceKeyId
                && r.HighestRevision >= 1 && LicensePolicy.IsHash(r.HighestPayloadDigest))
            && revisions.Select(r => (r.LicenseId, r.DeviceKeyId)).Distinct().Count() == revisions.Length;
    }

    /// <summary>
    /// Runs at load. An unlimited licence must have a cached entry with exactly its binding
    /// revision and payload digest, and a missing entry fails too. Other licences are not checked.
    /// </summary>
    private void VerifyBindingCache(VerifiedLicense license)
    {
        if (!license.IsUnlimited) return;
        DeviceBindingPayload binding = license.DeviceBinding;
        LicenseBindingRevision? cached = _persistent.BindingRevisions?.SingleOrDefault(r => r.LicenseId == binding.LicenseId && r.DeviceKeyId == binding.Member.DeviceKeyId);
        if (cached is null || binding.BindingRevision != cached.HighestRevision || license.BindingPayloadDigest != cached.HighestPayloadDigest)
            throw new InvalidDataException("逐设备绑定修订缓存与高水位不一致。");
    }

    /// <summary>
    /// Runs on import and, unlike the load check, allows a missing entry. Example with cached
    /// revision 3: incoming 2 is rejected, 3 with the same digest passes, 3 with another digest is
    /// rejected, and 4 passes.
    /// </summary>
    private void VerifyBindingRevision(VerifiedLicense license)
    {
        if (!license.IsUnlimited) return;
        DeviceBindingPayload binding = license.DeviceBinding;
        LicenseBindingRevision? cached = _persistent.BindingRevisions?.SingleOrDefault(r => r.LicenseId == binding.LicenseId && r.DeviceKeyId == binding.Member.DeviceKeyId);
        if (cached is not null && (binding.BindingRevision < cached.HighestRevision
            || binding.BindingRevision == cached.HighestRevision && license.BindingPayloadDigest != cached.HighestPayloadDigest))
            throw new InvalidDataException("拒绝旧绑定证回退或同绑定修订不同载荷。");
    }

    /// <summary>
    /// Removes this licence and device key's entry, then appends the current revision and digest at
    /// the end. More than 16 entries throws before anything is saved.
    /// </summary>
    private ImmutableArray<LicenseBindingRevision>? UpdatedBindingRevisions(VerifiedLicense license)
    {
        if (!license.IsUnlimited) return _persistent.BindingRevisions;
        DeviceBindingPayload binding = license.DeviceBinding;
        ImmutableArray<LicenseBindingRevision> revisions = [.. (_persistent.BindingRevisions ?? ImmutableArray<LicenseBindingRevision>.Empty)
            .Where(r => r.LicenseId != binding.LicenseId || r.DeviceKeyId != binding.Member.DeviceKeyId),
            new LicenseBindingRevision(binding.LicenseId, binding.Member.DeviceKeyId, binding.BindingRevision, license.BindingPayloadDigest)];
        if (revisions.Length > 16)
            throw new InvalidDataException("本机绑定修订历史数量超限。");
        return revisions;
    }

    /// <summary>发现仍可验证但已退役的开发证。</summary>
    public bool HasRetiredLicenses { get { lock (_gate) return _retiredTrialPayload; } }

    /// <summary>返回仅由每款开发证最终退役名称指定的旧证；绝不包含正式证。可在任何时间点复检。</summary>
    internal RetiredTrialMigration? GetRetiredTrialMigration()
    {
        lock (_gate)
        {
            // Returns null unless every retired envelope is an unrevoked trial and all of them
            // share one licence id and one validity window.
            if (_retiredTrialLicenses.IsEmpty
                || _retiredTrialLicenses.Any(l => IsRevoked(l.Payload.LicenseId) || l.Payload.LicenseType != LicenseType.Trial)
                || _retiredTrialLicenses.Select(l => l.Payload.LicenseId).Distinct().Count() != 1
                || _retiredTrialLicenses.Select(l => (l.Payload.ValidFromUtc, l.Payload.ValidUntilUtc)).Distinct().Count() != 1)
                return null;
            // Observe advances the guard, so the last good time and suspect flag returned are
            // current. Of the matching envelopes, the highest revision is carried over.
            _timeGuard.Observe();
            return new RetiredTrialMigration(
                _retiredTrialLicenses.OrderByDescending(l => l.Payload.Revision).First(),
                _timeGuard.LastGoodUtc,
                _timeGuard.IsSuspect);
        }
    }

    public LicenseEngine(LicenseVerifier verifier, IDeviceLicenseKey deviceKey, ILicenseStateStore store, TimeProvider? time = null, ILicenseRevocationStore? revocationStore = null, LicenseVerifier? retiredVerifier = null)
    { Verifier = verifier; DeviceKey = deviceKey; _store = store; _revocationStore = revocationStore; _time = time ?? TimeProvider.System; var (valid, tampered) = LoadState(store); _persistent = valid ?? new LicensePersistentState(LicensePolicy.Default.ProductId, deviceKey.Member.DeviceKeyId, Array.Empty<string>(), Array.Empty<LicenseRevision>(), null, false, null, ClockSkewProtector.MaximumPersistableUtc); _timeGuard = new(_time, _persistent.LastGoodUtc, _persistent.ClockSuspect); _snapshot = new(LicenseStatus.Invalid, 0, null, "授权状态损坏；付费功能已关闭。") { ObservedUtc = _persistent.LastGoodUtc };
        if (valid is null && tampered is null)
        {
            // 首次启动不生成机器码。普通查询不触碰操作密钥，也不能隐式创建持久机器身份。
            _snapshot = new(LicenseStatus.Unlicensed, 0, null, "尚未导入厂商授权证书") { ObservedUtc = time is null ? DateTimeOffset.UtcNow : time.GetUtcNow() };
        }
        else if (valid is null)
        {
            // A state that failed to load keeps GetSnapshot at Invalid until a later successful
            // save clears the flag.
            _persistenceFailed = true;
            _snapshot = new(LicenseStatus.Invalid, 0, null, "授权状态已损坏；付费功能已关闭。") { ObservedUtc = time is null ? DateTimeOffset.UtcNow : time.GetUtcNow() };
        }
        if (valid is not null)
        {
            // Stored envelopes are checked against the last good time, not the current clock, so a
            // wound-back clock does not change the result at load. Envelopes that only the retired
            // trust accepts are kept apart: they block a new trial and may carry a retired trial over.
            _retiredTrialLicenses = retiredVerifier is null ? [] : [.. valid.Envelopes.Where(e => TryVerify(Verifier, e) is null).Select(e => TryVerify(retiredVerifier, e)).OfType<VerifiedLicense>()];
            _retiredTrialPayload = !_retiredTrialLicenses.IsEmpty;
            // Verify is not wrapped here, so any exception it raises leaves the constructor rather
            // than dropping a licence.
            _verified = valid.Envelopes.Where(e => !_retiredTrialLicenses.Any(l => l.Envelope == e)).Select(e => Verifier.Verify(e, now: _timeGuard.LastGoodUtc)).ToImmutableArray();
            // This device's member entry must appear in every held licence.
            if (_verified.Any(l => !l.Payload.Members.Contains(DeviceKey.Member)))
                throw new InvalidDataException("授权设备身份不一致。");
            // When a recovery nonce is present, it must be 64 lowercase hex characters, the form
            // CreateRecoveryRequest makes from 32 random bytes.
            if (!IsValidBindingRevisions(_persistent) || _persistent.RecoveryNonce is not null && !IsLowerHex(_persistent.RecoveryNonce) || _persistent.RecoverySequence < 0)
                throw new InvalidDataException("授权绑定记录、恢复请求或恢复序号无效。");
            // This runs after the distinctness check, so SingleOrDefault in VerifyBindingCache
            // meets at most one entry per pair.
            foreach (VerifiedLicense license in _verified) VerifyBindingCache(license);
            // Revocations are loaded before the first snapshot, so a revoked licence is not
            // reported as valid at startup.
            LoadStoredRevocations();
            _snapshot = GetSnapshot();
        }
        // Load returns either a state or an error, never both. So once a state has loaded, an
        // Invalid status here comes from the revocation flags and the persistence flag is cleared.
        if (_snapshot.Status == LicenseStatus.Invalid) _persistenceFailed = tampered is not null || valid is null;
    }

    public LicenseSnapshot GetSnapshot()
    {
        lock (_gate)
        {
            DateTimeOffset now = _timeGuard.Observe();
            // A licence is active from ValidFromUtc up to, but not including, ValidUntilUtc, and a
            // null end never expires. If revision 2 starts next month and revision 1 is active
            // now, revision 1 is effective.
            VerifiedLicense? effective = _verified.Where(l => l.Payload.ValidFromUtc <= now && (l.Payload.ValidUntilUtc ?? DateTimeOffset.MaxValue) > now)
                .OrderByDescending(l => l.Payload.Revision).FirstOrDefault();
            LicenseStatus status;
            // Statuses are tried in priority order. Revocation of any held or retired licence
            // outranks storage failures, which outrank a suspect clock.
            if (_verified.Any(l => IsRevoked(l.Payload.LicenseId)) || _retiredTrialLicenses.Any(l => IsRevoked(l.Payload.LicenseId))) status = LicenseStatus.Revoked;
            else if (_persistenceFailed || _revocationsUnavailable || _revocationLoadFailed) status = LicenseStatus.Invalid;
            else if (_timeGuard.IsSuspect) status = LicenseStatus.ClockSuspect;
            else if (effective is not null) status = effective.Payload.LicenseType == LicenseType.Trial ? LicenseStatus.Trial : LicenseStatus.Licensed;
            else if (_verified.IsEmpty) status = LicenseStatus.Unlicensed;
            else if (_verified.Any(l => now < l.Payload.ValidFromUtc)) status = LicenseStatus.NotYetValid;
            else status = LicenseStatus.Expired;
            // With no active licence, the snapshot still names the highest revision, so an expired
            // or pending licence stays visible.
            effective ??= _verified.OrderByDescending(l => l.Payload.Revision).FirstOrDefault();
            // Generation rises only when the status or effective payload changes. checked makes an
            // overflow throw instead of wrapping.
            if (status != _snapshot.Status || effective?.PayloadDigest != _snapshot.License?.PayloadDigest)
                _snapshot = new LicenseSnapshot(status, checked(_snapshot.Generation + 1), effective, Description(status));
            // Migration is needed only when retired trial envelopes are all that remain.
            bool migration = _retiredTrialPayload && _verified.IsEmpty;
            return _snapshot with
            {
                ObservedUtc = now,
                RequiresLicenseMigration = migration,
                NeedsMaintenance = _revocationStorageUnavailable || _revocationsUnavailable || _timeGuard.IsSuspect != _persistent.ClockSuspect,
                Description = migration && status == LicenseStatus.Unlicensed ? "旧开发授权已退役；请导出本机请求并导入正式授权，不能重新开启试用。" : _snapshot.Description
            };
        }
    }

    /// <summary>导入授权原文或厂商修订更新包。</summary>
    public void Import(string envelope)
    {
        // An update package is routed to ImportMany. Otherwise one envelope is verified before any
        // lock is taken.
        ImmutableArray<string>? revisions = LicenseVerifier.ReadRevisionUpdate(envelope);
        if (revisions is not null) { ImportMany(revisions.Value); return; }
        VerifiedLicense license = Verifier.Verify(envelope);
        ApplyBatch(ImmutableArray.Create(license));
    }

    /// <summary>原子验证并导入一组签名授权。</summary>
    public void ImportMany(IEnumerable<string> envelopes)
    {
        // The envelopes are packed into an update package and read back, so a batch goes through
        // the same parsing as an imported package.
        string array = LicenseSignature.CreateRevisionUpdate(envelopes);
        var batch = (LicenseVerifier.ReadRevisionUpdate(array)!.Value).Select(Verifier.Verify).ToImmutableArray();
        ApplyBatch(batch);
    }

    private void ApplyBatch(ImmutableArray<VerifiedLicense> incoming)
    {
        // Device checks run outside the locks. One batch may not hold two envelopes with the same
        // revision number, even for different licence ids.
        foreach (VerifiedLicense license in incoming) VerifyDevice(license);
        if (incoming.Select(l => l.Payload.Revision).Distinct().Count() != incoming.Length)
            throw new InvalidDataException("原子更新包含重复授权修订。");
        lock (_flush) lock (_gate)
        {
            DateTimeOffset now = _timeGuard.Observe();
            // Imports are refused while a confirmed revocation list is unsaved or failed to load,
            // so a licence cannot be added past an unknown revocation.
            if (_revocationsUnavailable || _revocationLoadFailed)
                throw new InvalidDataException("已确认撤销状态尚未可靠保存，请恢复存储后再导入新证。");
            if (incoming.Any(l => IsRevoked(l.Payload.LicenseId))) throw new InvalidDataException("该授权编号已被厂商撤销，所有修订均不可再次导入。");
            foreach (VerifiedLicense license in incoming)
            {
                // Each licence id has a high-water revision. If 5 is recorded, 4 is rejected, 5 is
                // accepted only with the same group digest, and 6 is accepted.
                LicenseRevision? previous = _persistent.Revisions.SingleOrDefault(r => r.LicenseId == license.Payload.LicenseId);
                if (previous is not null && (license.Payload.Revision < previous.HighestRevision
                    || license.Payload.Revision == previous.HighestRevision && license.GroupPayloadDigest != previous.HighestPayloadDigest))
                    throw new InvalidDataException("拒绝降级或同组修订不同载荷。");
                VerifyBindingRevision(license);
            }
            // Once every held licence is revoked, only a currently active non-trial licence is
            // accepted, and the revoked ones are dropped.
            bool allRevoked = !_verified.IsEmpty && _verified.All(l => IsRevoked(l.Payload.LicenseId));
            if (allRevoked && (incoming.Any(l => l.Payload.LicenseType == LicenseType.Trial)
                || !incoming.Any(l => l.Payload.ValidFromUtc <= now && (l.Payload.ValidUntilUtc ?? DateTimeOffset.MaxValue) > now)))
                throw new InvalidDataException("撤销后须导入包含本机原密钥且当前有效的新购买授权，不能恢复试用或仅导入未来证。");
            ImmutableArray<VerifiedLicense> current = allRevoked ? [] : _verified;
            LicenseRevisionTransition.Validate(current, incoming, now);
            // Held licences survive if they are not being reimported and have not expired at the
            // current time.
            IEnumerable<VerifiedLicense> revised = current
                .Where(l => !incoming.Any(n => n.PayloadDigest == l.PayloadDigest) && (l.Payload.ValidUntilUtc ?? DateTimeOffset.MaxValue) > now);
            // Example: three held licences plus two incoming ones make five, and the lowest
            // revision is dropped.
            ImmutableArray<VerifiedLicense> next = revised.Concat(incoming)
                .OrderByDescending(l => l.Payload.Revision).Take(4).ToImmutableArray();
            // An import may not leave the device without cover it had a moment ago.
            if (_verified.Any(l => l.Payload.ValidFromUtc <= now && (l.Payload.ValidUntilUtc ?? DateTimeOffset.MaxValue) > now)
                && !next.Any(l => l.Payload.ValidFromUtc <= now && (l.Payload.ValidUntilUtc ?? DateTimeOffset.MaxValue) > now))
                throw new InvalidDataException("待生效证不得挤出当前有效证。");
            // Only the highest incoming revision updates the licence and binding history. A batch
            // with revisions 7 and 8 records 8.
            VerifiedLicense latest = incoming.MaxBy(l => l.Payload.Revision)!;
            ImmutableArray<LicenseRevision> revisions = [.. _persistent.Revisions.Where(r => r.LicenseId != latest.Payload.LicenseId), new(latest.Payload.LicenseId, latest.Payload.Revision, latest.GroupPayloadDigest)];
            if (revisions.Length > 16)
                throw new InvalidDataException("许可历史数量超限。");
            // An unlimited licence moves the schema to 2, and UpdatedBindingRevisions then
            // supplies at least one entry, as IsValidBindingRevisions requires.
            LicensePersistentState persistent = _persistent with { Envelopes = next.Select(l => l.Envelope).ToImmutableArray(), Revisions = revisions, LastGoodUtc = _timeGuard.LastGoodUtc, ClockSuspect = _timeGuard.IsSuspect, SchemaVersion = latest.IsUnlimited ? 2 : _persistent.SchemaVersion, BindingRevisions = UpdatedBindingRevisions(latest) };
            // If Save throws, no field below has changed and the exception reaches the caller.
            _store.Save(persistent);
            _persistent = persistent;
            _verified = next;
            _retiredTrialPayload = false;
            _retiredTrialLicenses = [];
            _persistenceFailed = false;
            // Generation rises even if the status and effective licence stay the same, so
            // observers see the import.
            _snapshot = _snapshot with { Generation = checked(_snapshot.Generation + 1) };
        }
    }

    /// <summary>
    /// Each call makes a new request id and signs it with the device key, without touching the
    /// stored state or the locks.
    /// </summary>
    public DeviceLicenseRequest CreateRequest() => LicenseRequestProof.Sign(new DeviceLicenseRequest(1, LicensePolicy.Default.ProductId, Guid.NewGuid(), DeviceKey.Member, _time.GetUtcNow(), ""), DeviceKey);

    public LicenseRecoveryRequest CreateRecoveryRequest()
    {
        lock (_flush) lock (_gate)
        {
            // The request names the highest held revision, and ImportRecovery must later match it.
            VerifiedLicense? license = _verified.OrderByDescending(l => l.Payload.Revision).FirstOrDefault() ?? throw new InvalidDataException("没有可恢复的原绑定授权。");
            // A pending nonce is reused and saved before the request is returned, so an answer to
            // an earlier request still fits. The sequence asked for is the stored one plus one.
            string nonce = _persistent.RecoveryNonce ?? Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
            var persisted = _persistent with { RecoveryNonce = nonce };
            _store.Save(persisted);
            _persistent = persisted;
            var unsigned = new LicenseRecoveryRequest(1, LicensePolicy.Default.ProductId, DeviceKey.Member.DeviceKeyId, license.Payload.LicenseId, license.Payload.Revision, nonce, checked(_persistent.RecoverySequence + 1), "");
            return LicenseRequestProof.Sign(unsigned, DeviceKey);
        }
    }

    public void ImportRecovery(string envelope)
    {
        LicenseRecoveryPayload recovery = Verifier.VerifyRecovery(envelope);
        lock (_flush) lock (_gate)
        {
            if (_revocationsUnavailable || _revocationLoadFailed) throw new InvalidDataException("撤销状态尚不可用，时钟恢复不能绕过授权校验。");
            VerifiedLicense? license = _verified.OrderByDescending(l => l.Payload.Revision).FirstOrDefault();
            // The answer must name the newest licence, the pending nonce and the next sequence,
            // and its trusted time may not come before that licence was issued.
            if (license is null || recovery.DeviceKeyId != DeviceKey.Member.DeviceKeyId || recovery.LicenseId != license.Payload.LicenseId
                || recovery.ExpectedRevision != license.Payload.Revision || recovery.RequestNonce != _persistent.RecoveryNonce
                || recovery.RecoverySequence != _persistent.RecoverySequence + 1 || recovery.TrustedUtc < license.Payload.IssuedAtUtc)
                throw new InvalidDataException("恢复绑定、修订或一次性请求不匹配。");
            // Example: with a trusted time of 10:00:00, a system clock at 10:01:30 passes and one
            // at 10:02:01 fails, in either direction.
            if ((_time.GetUtcNow() - recovery.TrustedUtc).Duration() > TimeSpan.FromMinutes(2))
                throw new InvalidDataException("请先校正系统 UTC 时间至恢复指令指定时间附近。");
            // Clearing the nonce and advancing the sequence means the same answer cannot be
            // applied twice.
            var persisted = _persistent with { LastGoodUtc = recovery.TrustedUtc, ClockSuspect = false, RecoveryNonce = null, RecoverySequence = recovery.RecoverySequence };
            _store.Save(persisted);
            // The clock guard is reset only after the save succeeds.
            _timeGuard.Restore(recovery.TrustedUtc);
            _persistent = persisted;
            _persistenceFailed = false;
            _snapshot = _snapshot with { Generation = checked(_snapshot.Generation + 1) };
        }
    }

    /// <summary>持久化当前授权与撤销状态。</summary>
    public void Flush() { lock (_flush) PersistCurrentLocked(); }

    private void PersistCurrentState()
    {
        LicensePersistentState persisted = _persistent with { LastGoodUtc = _timeGuard.LastGoodUtc, ClockSuspect = _timeGuard.IsSuspect };
        try { _store.Save(persisted); _persistent = persisted; _persistenceFailed = false; } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException) { _persistenceFailed = true; }
    }

    /// <summary>
    /// This is checked before any lock is taken, so a licence for another device fails without
    /// touching state.
    /// </summary>
    private void VerifyDevice(VerifiedLicense license)
    {
        if (!license.Payload.Members.Contains(DeviceKey.Member)) throw new InvalidDataException("许可证不包含本机原设备密钥或保证等级。");
    }

    /// <summary>
    /// Any status not listed, including Unlicensed, gets the default text.
    /// </summary>
    private static string Description(LicenseStatus status) => status switch
    {
        LicenseStatus.Trial => "三天试用有效。", LicenseStatus.Licensed => "设备组授权有效。", LicenseStatus.NotYetValid => "厂商固定启用日期尚未到达。",
        LicenseStatus.Expired => "授权到期：付费功能及更新已停止。", LicenseStatus.ClockSuspect => "检测到时钟异常：付费功能已停止，请校时并导入原绑定恢复指令。",
        LicenseStatus.Invalid => "授权状态无法可靠保存，付费功能已停止。", LicenseStatus.Revoked => "此授权已被发行方撤销，付费功能已停止；请联系发行方或导入有效的新购买授权。", _ => "尚未导入厂商授权证书。"
    };

    /// <summary>
    /// Raised after a new revocation list is applied and saved, outside both locks.
    /// </summary>
    public event Action? RevocationsChanged;
    public VerifiedLicenseRevocations? GetRevocations() { lock (_gate) return _revocations; }

    /// <summary>由启动流程先解码一次有界撤销清单，用于在新授权写入前初始化基线。</summary>
    private void LoadStoredRevocations()
    {
        // With no revocation store, loading is allowed only if no revocation sequence was ever
        // recorded.
        if (_revocationStore is null)
        {
            if (_persistent.RevocationSequence > 0)
                throw new InvalidDataException("已有撤销水位，但缺少可验证的撤销存档；授权不可恢复。");
            return;
        }
        try
        {
            string? envelope = _revocationStore.Load();
            if (envelope is null)
            {
                // A missing archive while a sequence is recorded counts as a load failure, which
                // forces Invalid.
                _revocationLoadFailed = _persistent.RevocationSequence > 0;
                return;
            }
            VerifiedLicenseRevocations stored = LicenseRevocationProtocol.Verify(envelope, Verifier);
            ValidateSameSequence(stored);
            _revocations = stored;
            // The archive's sequence and digest are adopted in memory and written at the next
            // save.
            _persistent = _persistent with { RevocationSequence = stored.Payload.Sequence, RevocationPayloadDigest = stored.PayloadDigest };
        }
        catch (Exception ex) when (IsUnavailable(ex) || ex is ArgumentException) { _revocationLoadFailed = true; }
    }

    /// <summary>
    /// With no list, nothing is revoked. Otherwise the list's tags are compared with
    /// Tag(licenseId), not with raw ids.
    /// </summary>
    private bool IsRevoked(Guid licenseId)
    {
        if (_revocations is null) return false;
        if (_revocationDecisions.TryGetValue(licenseId, out bool revoked)) return revoked;
        bool result = _revocations.Payload.RevokedLicenseTags.Contains(LicenseRevocationProtocol.Tag(licenseId));
        if (_revocationDecisions.Count >= 32) _revocationDecisions.Clear();
        _revocationDecisions[licenseId] = result;
        return result;
    }

    /// <summary>验证并持久化厂商撤销清单；同序号重复到达时返回 false。</summary>
    public bool ApplyRevocations(string envelope)
    {
        // The list is verified before any lock is taken.
        VerifiedLicenseRevocations incoming = LicenseRevocationProtocol.Verify(envelope, Verifier);
        Action? changed;
        lock (_flush)
        {
            lock (_gate)
            {
                ValidateSameSequence(incoming);
                // A list arriving again with the same sequence returns false without saving or
                // notifying.
                if (_revocations?.Payload.Sequence == incoming.Payload.Sequence) return false;
                _revocations = incoming;
                _revocationDecisions.Clear();
                // The list is marked as unsaved so PersistCurrentLocked writes its envelope. The
                // mark is cleared only after that write succeeds.
                _revocationStorageUnavailable = true;
                _persistent = _persistent with { RevocationSequence = incoming.Payload.Sequence, RevocationPayloadDigest = incoming.PayloadDigest };
            }
            PersistCurrentLocked();
        }
        // Handlers run one by one outside both locks, so a slow handler cannot hold up readers.
        changed = RevocationsChanged;
        if (changed is not null)
            foreach (Action handler in changed.GetInvocationList())
                try { handler(); } catch (Exception) { } // 通知失败不能改变已完成的验证或持久化；下一次检查会重新计算状态。
        return true;
    }

    /// <summary>
    /// The caller must hold _flush. Values are copied under _gate, both saves run without _gate,
    /// and the outcome is recorded under _gate afterwards.
    /// </summary>
    private void PersistCurrentLocked()
    {
        LicensePersistentState persisted;
        VerifiedLicenseRevocations? revocations;
        bool pending;
        lock (_gate)
        {
            _timeGuard.Observe();
            persisted = _persistent with { LastGoodUtc = _timeGuard.LastGoodUtc, ClockSuspect = _timeGuard.IsSuspect };
            revocations = _revocations;
            // Only a held list that has not been saved, or whose last save failed, is written
            // again.
            pending = revocations is not null && (_revocationStorageUnavailable || _revocationsUnavailable);
        }
        bool failed = false;
        if (pending)
        {
            try
            {
                if (_revocationStore is null) throw new InvalidDataException("授权撤销存储未配置。");
                _revocationStore.Save(revocations!.Envelope);
                lock (_gate) _revocationStorageUnavailable = false;
            }
            catch (Exception ex) when (IsUnavailable(ex)) { failed = true; }
        }
        // The state is saved even if the revocation save failed, and either failure marks the
        // whole flush as failed.
        try { _store.Save(persisted); }
        catch (Exception ex) when (IsUnavailable(ex)) { failed = true; }
        lock (_gate)
        {
            _persistent = persisted;
            // Revocations count as unavailable only when a list is held. A full success also
            // clears an earlier load failure.
            _revocationsUnavailable = failed && revocations is not null;
            _persistenceFailed = failed;
            if (!failed && revocations is not null) _revocationLoadFailed = false;
        }
    }

    /// <summary>
    /// 厂商企业撤销清单的严格 N/N+1 单调性。等序号只在原子持久化已丢失且载荷摘要
    /// 完全一致时允许用于同发行方自恢复；否则滚动同样载荷会制造无限且不可整理
    /// 的水位、保存失败与通知，并破坏稳健发行者转换。
    /// </summary>
    private void ValidateSameSequence(VerifiedLicenseRevocations incoming)
    {
        // Besides ValidateSuccessor, an equal sequence must carry the recorded digest. If sequence
        // 5 was saved with digest X, a sequence 5 list with digest Y is rejected.
        LicenseRevocationProtocol.ValidateSuccessor(_revocations, incoming, _persistent.RevocationSequence);
        if (incoming.Payload.Sequence == _persistent.RevocationSequence
            && _persistent.RevocationPayloadDigest is not null
            && incoming.PayloadDigest != _persistent.RevocationPayloadDigest)
            throw new InvalidDataException("撤销清单与原同序号摘要不一致。");
    }
    /// <summary>
    /// A missing state reads as (null, null); a damaged or unreadable one as (null, the failure).
    /// </summary>
    private static (LicensePersistentState? Valid, Exception? Tampered) LoadState(ILicenseStateStore store)
    {
        try { return (store.Load(), null); }
        catch (Exception ex) when (IsUnavailable(ex)) { return (null, ex); }
    }
    /// <summary>
    /// Failures of the types IsUnavailable lists give null, and other exceptions propagate.
    /// </summary>
    private VerifiedLicense? TryVerify(LicenseVerifier verifier, string envelope)
    {
        try { return verifier.Verify(envelope, now: _timeGuard.LastGoodUtc); }
        catch (Exception ex) when (IsUnavailable(ex)) { return null; }
    }
    private static bool IsLowerHex(string? value) => value is { Length: 64 } && value.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');
    /// <summary>
    /// Storage, crypto, parse and data errors all count as failures that the callers record instead
    /// of crashing.
    /// </summary>
    private static bool IsUnavailable(Exception ex) => ex is IOException or UnauthorizedAccessException or CryptographicException or InvalidDataException or JsonException or FormatException;
}
