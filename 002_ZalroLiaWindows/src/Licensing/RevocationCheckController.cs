/*
 * Runs a licence revocation check once at start and then once a day. Each server response is
 * passed to the apply callback, and a short status string records the outcome. Start launches the
 * loop at most once. CheckAsync may also be called directly and lets only one check run at a time.
 * The client is disposed exactly once: by the loop when it ends, or by Dispose if the loop never
 * started.
 */
using ZalroLia.Core.Licensing;
using System.Threading.Tasks;
using System.Threading;

namespace ZalroLia.Windows.Licensing;

internal sealed class RevocationCheckController : IDisposable {
    private readonly LicenseRevocationClient client;
    private readonly Func<string, bool> apply;
    /// <summary>
    /// Waits between checks. When none is supplied it defaults to Task.Delay, and a replacement
    /// lets the caller control the waiting.
    /// </summary>
    private readonly Func<TimeSpan, CancellationToken, Task> delay;
    private readonly CancellationTokenSource lifetime = new();
    private readonly SemaphoreSlim singleFlight = new(1, 1);
    private readonly object sync = new();
    private Task? loop;
    /// <summary>
    /// Holds NotChecked, Unavailable, Applied, Unchanged, Canceled or Failed.
    /// </summary>
    private string lastResult = "NotChecked";
    private bool disposed;

    internal RevocationCheckController(LicenseRevocationClient client, Func<string, bool> apply,
        Func<TimeSpan, CancellationToken, Task>? delay = null) {
        this.client = client; this.apply = apply; this.delay = delay ?? Task.Delay;
    }

    internal string LastResult => Volatile.Read(ref lastResult);

    internal Task Completion { get {
        lock (sync) return loop ?? Task.CompletedTask;
    } }

    /// <summary>
    /// Repeated calls, and calls after Dispose, do nothing.
    /// </summary>
    internal void Start() {
        lock (sync) {
            if (disposed || loop is not null) return;
            loop = Task.Run(RunAsync);
        }
    }

    internal async Task CheckAsync() {
        // A zero timeout means that a call made while another check is running returns at once and
        // leaves LastResult unchanged.
        if (!await singleFlight.WaitAsync(TimeSpan.Zero).ConfigureAwait(false)) return;
        try {
            lock (sync) if (disposed) return;
            string? response = await client.CheckAsync(lifetime.Token).ConfigureAwait(false);
            lock (sync) {
                // This is checked again after the await, so a response that arrives after Dispose
                // is not applied. apply runs under the lock, which keeps it from overlapping with
                // Dispose.
                if (disposed || lifetime.IsCancellationRequested) return;
                // A null response becomes Unavailable. Otherwise apply returning true becomes
                // Applied, and false becomes Unchanged.
                Volatile.Write(ref lastResult, response is null ? "Unavailable" : apply(response) ? "Applied" : "Unchanged");
            }
        } catch (OperationCanceledException) { Volatile.Write(ref lastResult, "Canceled"); }
        catch (Exception) { Volatile.Write(ref lastResult, "Failed"); }
        finally { singleFlight.Release(); }
    }

    /// <summary>
    /// A cancelled delay ends the loop quietly. The finally block disposes the client whichever way
    /// the loop ends.
    /// </summary>
    private async Task RunAsync() {
        try {
            await CheckAsync().ConfigureAwait(false);
            while (!lifetime.IsCancellationRequested) {
                await delay(TimeSpan.FromDays(1), lifetime.Token).ConfigureAwait(false);
                await CheckAsync().ConfigureAwait(false);
            }
        } catch (OperationCanceledException) {
        } catch (Exception) { Volatile.Write(ref lastResult, "Failed"); }
        finally { client.Dispose(); }
    }

    public void Dispose() {
        lock (sync) {
            if (disposed) return;
            disposed = true;
            lifetime.Cancel();
            // Once the loop has started, its finally block owns disposal of the client.
            if (loop is null) client.Dispose();
        }
    }
}
