/*
 * Assembles the Windows licensing stack and exposes it as trial, revocation and snapshot services.
 * Open builds storage, device key, revocation store, LicenseEngine, integrity guard and trial
 * service in that order. On failure it returns the object in an error state instead of throwing.
 * GetSnapshot combines the trial or engine snapshot with the integrity verdict and renumbers
 * generations so callers see a change when either part changes. lifetimeSync guards trial start,
 * revocation calls, event delivery, flushing and disposal; snapshots use their own lock and read
 * disposed through Volatile.
 */
using System;
using System.Threading;
using ZalroLia.Core.Licensing;

namespace ZalroLia.Windows.Licensing;

internal sealed class WindowsLicenseRuntime
    : ISelfTrialLicenseService, ILicenseRevocationService, IDisposable
{
    LicenseEngine? engine;
    /// <summary>
    /// Setting Engine moves the RevocationsChanged subscription from the old engine to the new one,
    /// so assigning null also unsubscribes.
    /// </summary>
    internal LicenseEngine? Engine
    {
        get => engine;
        private set
        {
            if (engine is not null)
                engine.RevocationsChanged -= Engine_RevocationsChanged;
            engine = value;
            if (engine is not null)
                engine.RevocationsChanged += Engine_RevocationsChanged;
        }
    }

    public LicenseVerifier Verifier { get; }
    /// <summary>
    /// Reported as the snapshot description while no engine is available; Open replaces it with the
    /// failure reason when initialization fails.
    /// </summary>
    string? error = "授权尚未初始化。";
    readonly object lifetimeSync = new();
    readonly object snapshotSync = new();
    ReleaseIntegrityGuard? integrity;
    /// <summary>
    /// Generation numbers handed to callers, separate from the engine's own numbering.
    /// </summary>
    long publishedGeneration;
    /// <summary>
    /// Start values -1 and null never match a real snapshot, so the first GetSnapshot publishes
    /// generation 1.
    /// </summary>
    long previousEngineGeneration = -1;
    bool? previousIntegrityAccepted;
    WindowsLicenseStorage? storage;
    WindowsDeviceLicenseKey? device;
    SelfTrialLicenseService? trials;
    WindowsLicenseRevocationStore? revocations;
    bool disposed;
    readonly bool verifierReady;

    /// <summary>
    /// If the trust table fails, the verifier has no keys and verifierReady stays false; Open then
    /// stops before touching storage.
    /// </summary>
    WindowsLicenseRuntime()
    {
        try
        {
            Verifier = VendorLicenseTrust.CreateVerifier();
            verifierReady = true;
        }
        catch (Exception ex)
        {
            Verifier = new LicenseVerifier(Array.Empty<LicenseTrustKey>());
            error = "发行信任表无法校验：" + ex.Message;
        }
    }

    /// <summary>
    /// Throws with the current error text when no device key is open.
    /// </summary>
    public IDeviceLicenseKey DeviceKey => device
        ?? throw new InvalidOperationException(error);

    internal static WindowsLicenseRuntime Open()
    {
        var runtime = new WindowsLicenseRuntime();
        try
        {
            if (!runtime.verifierReady)
                throw new InvalidOperationException(runtime.error);
            // Only the application's own entry assembly may open the real machine license
            // directory.
            if (System.Reflection.Assembly.GetEntryAssembly() != typeof(Program).Assembly)
                throw new InvalidOperationException("测试宿主不初始化真实机器授权目录。");
            runtime.storage = new WindowsLicenseStorage(WindowsLicenseStorage.MachineDirectory, null);
            runtime.device = WindowsDeviceLicenseKey.Open(runtime.storage);
            // Created after storage because it checks the storage directory and keeps using that
            // storage.
            runtime.revocations = new WindowsLicenseRevocationStore(runtime.storage);
            runtime.Engine = new LicenseEngine(
                runtime.Verifier,
                runtime.device,
                runtime.storage,
                retiredVerifier: VendorLicenseTrust.CreateRetiredMigrationVerifier(),
                revocationStore: runtime.revocations);
            runtime.integrity = new ReleaseIntegrityGuard(runtime.Verifier);
            // Retired trial migration is allowed only while the integrity guard accepts the
            // release; the lambda reads the verdict each time it is called.
            runtime.trials = new SelfTrialLicenseService(
                runtime.Engine,
                new WindowsSelfTrialStore(null, false),
                allowRetiredTrialMigration: () => runtime.integrity?.Verdict.Accepted == true);
        }
        catch (Exception ex)
        {
            // Detaches the engine and disposes the device and storage, leaving a runtime whose
            // snapshots report Invalid with this message.
            runtime.error = "授权初始化失败：" + ex.Message;
            runtime.Engine = null;
            runtime.device?.Dispose();
            runtime.device = null;
            runtime.storage?.Dispose();
            runtime.storage = null;
            runtime.revocations = null;
        }
        return runtime;
    }

    public LicenseSnapshot GetSnapshot()
    {
        lock (snapshotSync)
        {
            LicenseEngine? currentEngine = Engine;
            if (currentEngine is null || Volatile.Read(ref disposed))
            {
                return new LicenseSnapshot(
                    LicenseStatus.Invalid,
                    publishedGeneration,
                    null,
                    error);
            }
            // The trial service's snapshot is used when it exists, otherwise the engine's.
            LicenseSnapshot snap = trials?.GetSnapshot() ?? currentEngine.GetSnapshot();
            ReleaseIntegrityVerdict integrityVerdict = integrity?.Verdict
                ?? new ReleaseIntegrityVerdict(false, "发行信任尚未校验。");
            // Example: previously engine generation 3 with integrity rejected; a snapshot with
            // generation 3 and integrity accepted still raises publishedGeneration, say from 4 to
            // 5.
            if (previousEngineGeneration != snap.Generation ||
                previousIntegrityAccepted != integrityVerdict.Accepted)
            {
                // Throws on overflow instead of wrapping to a lower generation.
                publishedGeneration = checked(publishedGeneration + 1);
                previousEngineGeneration = snap.Generation;
                previousIntegrityAccepted = integrityVerdict.Accepted;
            }
            // A failed or pending integrity check overrides any license status with Invalid.
            if (!integrityVerdict.Accepted)
            {
                return snap with
                {
                    Status = LicenseStatus.Invalid,
                    Generation = publishedGeneration,
                    Description = integrityVerdict.Description,
                };
            }
            return snap with { Generation = publishedGeneration };
        }
    }

    /// <summary>
    /// Uses the integrity-adjusted status, so a release that is not yet accepted reports Invalid
    /// and cannot start a trial.
    /// </summary>
    public bool CanStartTrial =>
        GetSnapshot().Status == LicenseStatus.Unlicensed && trials?.CanStartTrial == true;
    public void StartTrial()
    {
        lock (lifetimeSync)
        {
            // Checked again under lifetimeSync, so Dispose cannot run between the check and the
            // start.
            if (!CanStartTrial)
                throw new InvalidOperationException("当前程序或授权状态不允许开启试用。");
            trials!.StartTrial();
        }
    }

    public bool TryBindTrialPeer(LicenseMember peer)
    {
        // A remote identity can never create a product-starting trial.  It may
        // only continue a trial the activated local license already authorized.
        lock (lifetimeSync)
            return GetSnapshot().Status == LicenseStatus.Trial && trials?.TryBindTrialPeer(peer) == true;
    }

    internal bool ApplyRevocations(string envelope)
    {
        lock (lifetimeSync)
        {
            // Returns false instead of throwing when disposed or never initialized.
            if (disposed || Engine is null)
                return false;
            return Engine.ApplyRevocations(envelope);
        }
    }
    bool ILicenseRevocationService.ApplyRevocations(string envelope)
        => ApplyRevocations(envelope);
    public VerifiedLicenseRevocations? GetRevocations()
    {
        // The object is immutable.  Lock acquisition orders this read against a
        // concurrent publication, so callers can use it without another lock.
        lock (lifetimeSync)
            return disposed ? null : Engine?.GetRevocations();
    }
    public event Action? RevocationsChanged;

    void Engine_RevocationsChanged()
    {
        lock (lifetimeSync)
        {
            if (disposed)
                return;
            // Handlers are invoked one by one so an exception in one still lets the rest run;
            // holding lifetimeSync keeps Dispose from clearing them mid-delivery.
            Action? changed = RevocationsChanged;
            if (changed is null)
                return;
            foreach (Action handler in changed.GetInvocationList())
            {
                try { handler(); }
                // A listener is untrusted once it runs in-process. Failing to
                // propagate is still fail-safe because every consumer evaluates
                // the pinned, authenticated file on a later snapshot or send.
                catch (Exception) { }
            }
        }
    }

    public void Dispose()
    {
        lock (lifetimeSync)
        {
            if (disposed)
                return;
            // disposed is set first, so GetSnapshot, which reads it without lifetimeSync, reports
            // Invalid at once.
            Volatile.Write(ref disposed, true);
            integrity?.Dispose();
            integrity = null;
            // Pending state is flushed before teardown; the finally block releases everything even
            // if the flush throws, and that exception still propagates.
            try
            {
                if (trials is not null)
                    trials.Flush();
                else
                    Engine?.Flush();
            }
            finally
            {
                trials = null;
                // Clearing Engine also unsubscribes from its RevocationsChanged event.
                Engine = null;
                revocations = null;
                RevocationsChanged = null;
                device?.Dispose();
                device = null;
                storage?.Dispose();
                storage = null;
            }
        }
    }

    /// <summary>
    /// Paid features may keep running offline only while the current snapshot allows them.
    /// </summary>
    internal bool CanOperateOffline => GetSnapshot().AllowsPaidFeatures;

    /// <summary>
    /// Retries storing the licence and revocation state off the UI thread.
    /// </summary>
    internal Task RunMaintenanceAsync() => Task.Run(Flush);

    /// <summary>
    /// Does nothing after disposal; flushes the trial service when present, otherwise the engine,
    /// under the same lock as Dispose.
    /// </summary>
    internal void Flush()
    {
        lock (lifetimeSync)
        {
            if (disposed)
                return;
            if (trials is not null)
                trials.Flush();
            else
                Engine?.Flush();
        }
    }
}
