namespace ZalroLia.Core.Configuration;

/// <summary>
/// Saves the main page's local settings after typing pauses. A newer draft replaces a waiting one,
/// and one save runs at a time. Awaits keep the caller's context, so persist and onFailure run on
/// the UI thread that scheduled them. The returned task never faults: failures go to onFailure.
/// </summary>
public sealed class LocalSettingsUpdateQueue : IDisposable
{
    private static readonly TimeSpan Delay = TimeSpan.FromMilliseconds(500);
    private readonly Func<LocalSettingsDraft, CancellationToken, Task> persist;
    private readonly Action<Exception> onFailure;
    private readonly SemaphoreSlim writer = new(1, 1);
    private readonly object sync = new();
    private CancellationTokenSource? pending;
    private bool disposed;

    public LocalSettingsUpdateQueue(Func<LocalSettingsDraft, CancellationToken, Task> persist, Action<Exception> onFailure)
    {
        this.persist = persist ?? throw new ArgumentNullException(nameof(persist));
        this.onFailure = onFailure ?? throw new ArgumentNullException(nameof(onFailure));
    }

    public async Task ScheduleAsync(LocalSettingsDraft draft)
    {
        ArgumentNullException.ThrowIfNull(draft);
        CancellationTokenSource current;
        lock (sync)
        {
            if (disposed) return;
            pending?.Cancel();
            pending = current = new CancellationTokenSource();
        }

        try
        {
            await Task.Delay(Delay, current.Token);
            await writer.WaitAsync(current.Token);
            try { await persist(draft, current.Token); }
            finally { writer.Release(); }
        }
        catch (OperationCanceledException) when (current.IsCancellationRequested)
        {
            // Replaced by a newer draft, cancelled or disposed.
        }
        catch (Exception exception)
        {
            onFailure(exception);
        }
        finally
        {
            lock (sync)
            {
                if (ReferenceEquals(pending, current)) pending = null;
            }
            current.Dispose();
        }
    }

    /// <summary>Drops the waiting draft and cancels a save in progress.</summary>
    public void CancelPending()
    {
        lock (sync)
        {
            pending?.Cancel();
            pending = null;
        }
    }

    public void Dispose()
    {
        lock (sync)
        {
            disposed = true;
            pending?.Cancel();
            pending = null;
        }
    }
}
