/*
 * Runs manual, startup and automatic update checks against the injected client and publishes each
 * outcome as an immutable UpdateCheckState through the Changed event. A non-blocking gate drops a
 * call while another check runs, and a ten-second window drops repeats. Non-startup automatic
 * checks also wait a day after the last automatic attempt. Automatic checks save their attempt
 * time before querying and can be cancelled by turning the preference off, while Dispose cancels
 * every check. State writes and event raises share one lock, so nothing is published after
 * disposal.
 */
using System.IO;
using System.Text.Json;
using ZalroLia.Core.Updates;

namespace ZalroLia.Windows.Updates;

/// <summary>
/// Immutable view state for the Core-owned manifest update check.
/// </summary>
internal sealed record UpdateCheckState(
    string Message,
    bool Checking = false,
    UpdateRelease? Available = null);

/// <summary>
/// Owns update-check scheduling and bounded cancellation. HTTP and manifest
/// validation remain in Core's update client.
/// </summary>
internal sealed class UpdateCheckController : IDisposable
{
    private readonly UpdateCheckClient client;
    private readonly Version currentVersion;
    private readonly SemaphoreSlim checkGate = new(1, 1);
    private readonly SemaphoreSlim preferenceGate = new(1, 1);
    private readonly CancellationTokenSource lifetime = new();
    private readonly Func<bool?, DateTimeOffset?, CancellationToken, Task> persist;
    private readonly Func<DateTimeOffset> utcNow;
    private readonly object automaticSync = new();
    /// <summary>
    /// Swapped for a fresh source when automatic checks are re-enabled after a cancel, so later
    /// automatic checks are not born cancelled. It is read and replaced only under automaticSync.
    /// </summary>
    private CancellationTokenSource automaticCancellation = new();
    private DateTimeOffset? lastAutomaticAttempt;
    private DateTimeOffset? lastAttempt;
    private int startupCheckRequested;
    private UpdateCheckState state = new("尚未检查更新。");
    private volatile bool disposed;
    private volatile bool automatic;

    internal UpdateCheckController(
        UpdateCheckClient client,
        Version currentVersion,
        Core.Configuration.AppSettings settings,
        Func<bool?, DateTimeOffset?, CancellationToken, Task> persist,
        bool canPersist = true,
        Func<DateTimeOffset>? utcNow = null)
    {
        this.client = client;
        this.currentVersion = currentVersion;
        this.persist = persist;
        this.utcNow = utcNow ?? (() => DateTimeOffset.UtcNow);
        CanPersist = canPersist;
        // Automatic checks stay off when settings cannot be saved, since every automatic check
        // persists its attempt time.
        automatic = settings.AutoCheckForUpdates && canPersist;
        lastAutomaticAttempt = settings.LastAutomaticUpdateCheckUtc;
    }

    internal bool CanPersist { get; }
    internal bool Automatic => automatic;
    internal UpdateCheckState State => Volatile.Read(ref state);
    internal event Action? Changed;

    internal async Task SetAutomaticAsync(bool enabled)
    {
        if (!CanPersist)
            throw new InvalidOperationException("请先恢复程序配置，再保存自动检查选项。");

        await preferenceGate.WaitAsync(lifetime.Token);
        try
        {
            // The save happens before the flag changes. If persist throws, automatic and the
            // cancellation source stay as they were and no event is raised.
            await persist(enabled, null, lifetime.Token);
            lock (automaticSync)
            {
                if (disposed) return;
                automatic = enabled;
                if (!enabled)
                {
                    // Cancelling reaches a running automatic check through its linked token.
                    automaticCancellation.Cancel();
                }
                else if (automaticCancellation.IsCancellationRequested)
                {
                    automaticCancellation = new CancellationTokenSource();
                }
            }
            NotifyChanged();
        }
        finally
        {
            preferenceGate.Release();
        }
    }

    /// <summary>
    /// Performs at most one throttled startup lookup per process while
    /// manual checks remain available.
    /// </summary>
    internal Task CheckOnStartupAsync()
    {
        // Only the first caller reads 0 from the exchange. Startup checks skip the one-day
        // throttle but still need automatic enabled and obey the ten-second window.
        return Interlocked.Exchange(ref startupCheckRequested, 1) == 0
            ? CheckAsync(false, true)
            : Task.CompletedTask;
    }

    internal Task CheckAsync(bool manual) => CheckAsync(manual, false);

    private async Task CheckAsync(bool manual, bool startup)
    {
        // WaitAsync(0) does not wait: if another check holds the gate, this call returns at once
        // instead of queueing.
        if (disposed || (!manual && !automatic) || !await checkGate.WaitAsync(0))
            return;

        try
        {
            // Checked again after taking the gate, because Dispose or SetAutomaticAsync may have
            // run in between.
            if (disposed || (!manual && !automatic)) return;

            var now = utcNow();
            // Example: after an attempt at time t, a call at t+9s returns here, and one at t+10s
            // proceeds. The now >= attempted test ignores a stored time that lies in the future.
            if (lastAttempt is { } attempted && now >= attempted &&
                now - attempted < TimeSpan.FromSeconds(10))
            {
                return;
            }

            if (!manual && !startup && lastAutomaticAttempt is { } automaticAttempt &&
                now >= automaticAttempt && now - automaticAttempt < TimeSpan.FromDays(1))
            {
                return;
            }

            CancellationToken automaticToken;
            lock (automaticSync) automaticToken = automaticCancellation.Token;
            // Manual checks ignore the automatic token, so turning automatic checks off does not
            // cancel them. Both kinds stop when lifetime is cancelled.
            using var cancellation = manual
                ? CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token)
                : CancellationTokenSource.CreateLinkedTokenSource(
                    lifetime.Token,
                    automaticToken);
            if (cancellation.IsCancellationRequested || (!manual && !automatic))
                return;

            var previous = State.Available;
            Change(new UpdateCheckState("正在检查更新…", true, previous));
            // Recorded before the request, so a failed or cancelled check still counts toward the
            // ten-second window.
            lastAttempt = now;
            try
            {
                if (!manual)
                {
                    // If this save fails, the catch blocks report an error and
                    // lastAutomaticAttempt is not updated, though lastAttempt already is.
                    await persist(null, now, cancellation.Token);
                    lastAutomaticAttempt = now;
                }
                var release = await client.CheckAsync(cancellation.Token);
                cancellation.Token.ThrowIfCancellationRequested();
                // A release becomes Available only when its version is strictly higher. An equal
                // or lower version gives the up-to-date message and clears Available.
                Change(release is null
                    ? new UpdateCheckState("官网暂未发布可用版本。")
                    : release.Version > currentVersion
                        ? new UpdateCheckState(
                            $"发现新版本 {release.Version.ToString(3)}，可前往官网下载。",
                            false,
                            release)
                        : new UpdateCheckState("当前已是最新版本（官网未提供更高版本）。"));
            }
            catch (OperationCanceledException)
            {
                if (!disposed)
                {
                    // cancellation.IsCancellationRequested separates a cancel of the lifetime or
                    // automatic token from an OperationCanceledException the client raised while
                    // those tokens were live. Both keep the previously found release.
                    Change(new UpdateCheckState(
                        cancellation.IsCancellationRequested
                            ? "检查已取消，可手动重新检查。"
                            : "检查超时，请稍后手动重试；不影响离线使用。",
                        false,
                        previous));
                }
            }
            catch (Exception ex)
            {
                // InvalidDataException and JsonException get their own message; every other
                // failure shares a generic one.
                var invalidResponse = ex is InvalidDataException or JsonException;
                Change(new UpdateCheckState(
                    invalidResponse
                        ? "更新信息无效，请稍后重试；不影响离线使用。"
                        : "无法完成更新检查，请稍后手动重试；不影响离线使用。",
                    false,
                    previous));
            }
        }
        finally
        {
            checkGate.Release();
        }
    }

    private void Change(UpdateCheckState next)
    {
        lock (automaticSync)
        {
            if (disposed) return;
            Volatile.Write(ref state, next);
            Changed?.Invoke();
        }
    }

    private void NotifyChanged()
    {
        lock (automaticSync)
        {
            if (!disposed) Changed?.Invoke();
        }
    }

    public void Dispose()
    {
        lock (automaticSync)
        {
            if (disposed) return;
            disposed = true;
        }
        // Cancelled outside the lock. Since disposed is already set, Change and NotifyChanged
        // publish nothing more.
        automaticCancellation.Cancel();
        lifetime.Cancel();
        client.Dispose();
    }
}
