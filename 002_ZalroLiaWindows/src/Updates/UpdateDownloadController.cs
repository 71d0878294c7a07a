/*
 * Tracks one update candidate newer than the running version, downloads and verifies its
 * installer, then launches it on request. ObserveRelease sets or clears the candidate,
 * DownloadAsync fetches it, and InstallAsync launches the result; all three share the candidate,
 * ready installer and published state under one lock. A single-permit gate lets only one download
 * or install run at a time, and extra calls return instead of waiting. Automatic downloads depend
 * on a persisted preference. They are throttled per candidate, and a candidate change restarts
 * them.
 */
using System.IO;
using ZalroLia.Core.Updates;

namespace ZalroLia.Windows.Updates;

internal sealed class UpdateDownloadController : IDisposable
{
    private readonly IInstallerUpdateWorkflow workflow;
    private readonly Func<bool, CancellationToken, Task> persist;
    private readonly Version currentVersion;
    /// <summary>
    /// Taken with a zero timeout, so a second download or install started while one runs returns at
    /// once instead of queueing.
    /// </summary>
    private readonly SemaphoreSlim operationGate = new(1, 1);
    /// <summary>
    /// Serializes SetAutomaticAsync calls, so the persisted value and the in-memory flag change in
    /// the same order.
    /// </summary>
    private readonly SemaphoreSlim preferenceGate = new(1, 1);
    private readonly CancellationTokenSource lifetime = new();
    private readonly object sync = new();
    /// <summary>
    /// The running operation's source, compared by reference in each finally so only the operation
    /// that set it clears it.
    /// </summary>
    private CancellationTokenSource? active;
    /// <summary>
    /// True only while an automatically started download runs, so turning automatic off cancels
    /// that download but not a manual one.
    /// </summary>
    private bool automaticFlight;
    private bool automatic;
    private bool disposed;
    /// <summary>
    /// Replaced as a whole and read through Volatile, so State can be read without taking the lock.
    /// </summary>
    private UpdateDownloadState state = new("", false, false, 0, 0, false, false);
    private UpdateRelease? candidate;
    private IReadyInstallerUpdate? ready;
    private UpdateRelease? lastAutomaticCandidate;
    /// <summary>
    /// Together with lastAutomaticCandidate, limits automatic attempts to one per candidate per
    /// day.
    /// </summary>
    private DateTimeOffset lastAutomaticAttempt;

    internal UpdateDownloadController(
        IInstallerUpdateWorkflow workflow,
        Version currentVersion,
        bool automatic,
        Func<bool, CancellationToken, Task> persist,
        bool canPersist = true)
    {
        this.workflow = workflow;
        this.currentVersion = currentVersion;
        this.persist = persist;
        CanPersist = canPersist;
        // Automatic mode is forced off when the preference cannot be saved.
        this.automatic = automatic && canPersist;
    }

    internal bool CanPersist { get; }
    internal bool Automatic { get { lock (sync) return automatic; } }
    internal UpdateDownloadState State => Volatile.Read(ref state);
    internal bool HasCandidate { get { lock (sync) return candidate != null; } }
    internal event Action? Changed;

    internal void ObserveRelease(UpdateRelease? release)
    {
        lock (sync)
        {
            if (disposed) return;
            // A release that is not newer is treated as no release; a null release stays null
            // because the lifted comparison is false.
            if (release?.Version <= currentVersion) release = null;
            // On a candidate change, any running operation is cancelled, the verified installer is
            // dropped, and the state returns to idle.
            if (candidate != release)
            {
                active?.Cancel();
                candidate = release;
                ready = null;
                Change(new("", false, false, 0, 0, false, false));
            }
        }
        // Started without awaiting; DownloadAsync checks every condition again under the lock.
        if (release != null && Automatic) _ = DownloadAsync(false);
    }

    internal async Task SetAutomaticAsync(bool enabled)
    {
        if (!CanPersist) throw new InvalidOperationException("请先恢复配置，再保存自动下载选项。");
        await preferenceGate.WaitAsync(lifetime.Token);
        try
        {
            // Saved before the flag changes, so if saving throws, the in-memory flag stays as it
            // was.
            await persist(enabled, lifetime.Token);
            lock (sync)
            {
                if (disposed) return;
                automatic = enabled;
                if (!enabled && automaticFlight) active?.Cancel();
            }
            Changed?.Invoke();
        }
        finally { preferenceGate.Release(); }
    }

    internal void CancelDownload()
    {
        lock (sync) if (State.Downloading) active?.Cancel();
    }

    internal async Task DownloadAsync(bool manual)
    {
        if (!await operationGate.WaitAsync(0)) return;
        UpdateRelease? release = null;
        CancellationTokenSource? cancellation = null;
        try
        {
            lock (sync)
            {
                // Returns without work if disposed, if there is no candidate, if it is already
                // downloaded, if an operation is under way, or if the call is automatic but the
                // mode is off.
                if (disposed || candidate == null || ready != null || State.Started || !manual && !automatic) return;
                release = candidate;
                var now = DateTimeOffset.UtcNow;
                // An automatic attempt for release R fails at 10:00; another automatic call at
                // 20:00 returns here, and a manual call still proceeds. The >= check lets a clock
                // moved backwards allow a retry.
                if (!manual && release == lastAutomaticCandidate && now >= lastAutomaticAttempt && now - lastAutomaticAttempt < TimeSpan.FromDays(1)) return;
                if (!manual)
                {
                    lastAutomaticCandidate = release;
                    lastAutomaticAttempt = now;
                }

                // Linked to lifetime, so Dispose cancels it too.
                cancellation = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
                active = cancellation;
                automaticFlight = !manual;
                // Published under the lock, so a candidate change cannot be overwritten by it.
                Change(new("正在验证发行签名并下载安装包…", true, false, 0, release.SizeBytes, false, false));
            }

            var progress = new Progress<long>(count =>
            {
                // Late reports after cancellation or a candidate change are ignored. With 512 of
                // 2048 bytes done, the message shows 25%, and Math.Min caps it at 100.
                lock (sync)
                    if (!disposed && active == cancellation && candidate == release && !cancellation.IsCancellationRequested && State.Downloading && ready == null)
                        Change(new($"正在下载 {release.Version.ToString(3)}：{Math.Min(100, count * 100 / release.SizeBytes)}%", true, false, count, release.SizeBytes, false, false));
            });
            var result = await workflow.DownloadAsync(release, progress, cancellation.Token);
            // A result that arrives after cancellation is discarded rather than kept.
            cancellation.Token.ThrowIfCancellationRequested();
            lock (sync)
            {
                // If the candidate changed while downloading, the result is dropped without
                // touching the newer state.
                if (disposed || candidate != release) return;
                if (result.Release != release) throw new InvalidDataException("下载对象与候选版本不一致。");
                ready = result;
                Change(new($"{release.Version.ToString(3)} 已下载并通过厂商验签，点击“安装更新”开始安装。", false, false, release.SizeBytes, release.SizeBytes, true, false));
            }
        }
        catch (OperationCanceledException)
        {
            // The status is written only if the candidate is unchanged, so the idle state set by
            // ObserveRelease is not overwritten.
            lock (sync) if (candidate == release) Change(new("下载已取消或超时，可手动重试；不影响当前使用。", false, false, 0, 0, false, false));
        }
        catch (Exception)
        {
            lock (sync) if (candidate == release) Change(new("下载或厂商验签失败，可重试或前往官网下载；未执行任何安装程序。", false, false, 0, 0, false, false));
        }
        finally
        {
            lock (sync)
            {
                if (active == cancellation) { active = null; automaticFlight = false; }
                cancellation?.Dispose();
            }
            operationGate.Release();
            // A candidate change during the run had its own automatic start rejected by the gate,
            // so it is started again here once the gate is free.
            lock (sync) if (!disposed && release != null && candidate != null && candidate != release && automatic) _ = DownloadAsync(false);
        }
    }

    internal async Task InstallAsync()
    {
        if (!await operationGate.WaitAsync(0)) return;
        IReadyInstallerUpdate? installer = null;
        CancellationTokenSource? cancellation = null;
        try
        {
            lock (sync)
            {
                // Checked again here because the candidate may have changed since the download
                // finished.
                if (disposed || ready == null || State.Started || ready.Release != candidate || ready.Release.Version <= currentVersion) return;
                installer = ready;
                cancellation = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
                active = cancellation;
                automaticFlight = false;
            }
            // Keeps the existing progress fields and only adds the message and the installing
            // flag.
            Change(State with { Message = "正在复验并准备受保护的安装副本…", Installing = true });
            await installer.LaunchAsync(cancellation.Token);
            lock (sync)
                if (candidate == installer.Release) Change(new("已打开安装向导；请按向导完成更新。取消安装不会修改当前版本。", false, false, 0, 0, false, true));
        }
        catch (OperationCanceledException)
        {
            lock (sync) if (installer != null && candidate == installer.Release)
                    Change(new("安装准备已取消；当前版本未变。", false, false, 0, 0, ready != null, false));
        }
        catch (Exception)
        {
            lock (sync) if (installer != null && candidate == installer.Release)
                { ready = null; Change(new("无法安全启动安装，请重新下载或前往官网；当前程序未被替换。", false, false, 0, 0, false, false)); }
        }
        finally
        {
            lock (sync)
            {
                if (active == cancellation) { active = null; automaticFlight = false; }
                cancellation?.Dispose();
            }
            operationGate.Release();
        }
    }

    /// <summary>
    /// The lock is re-entrant, so this works from callers that already hold it; after disposal
    /// nothing is published.
    /// </summary>
    private void Change(UpdateDownloadState next)
    {
        lock (sync)
        {
            if (disposed) return;
            Volatile.Write(ref state, next);
        }
        Changed?.Invoke();
    }

    public void Dispose()
    {
        lock (sync)
        {
            // Set before cancelling, so the handlers of cancelled operations publish no state.
            disposed = true;
            active?.Cancel();
        }
        lifetime.Cancel();
        workflow.Dispose();
    }
}
