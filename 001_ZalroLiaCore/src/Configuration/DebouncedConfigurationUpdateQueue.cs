namespace ZalroLia.Core.Configuration;

/// <summary>
/// Saves a setting typed on the main page (the local settings draft, the pairing code) after typing
/// pauses, or at once when asked. A newer value replaces a waiting one, and one save runs at a time.
/// Awaits keep the caller's context, so persist and onFailure run on the UI thread that scheduled
/// them. The returned task never faults: failures go to onFailure.
/// </summary>
public sealed class DebouncedConfigurationUpdateQueue<T> : IDisposable
{
    private static readonly TimeSpan Delay = TimeSpan.FromMilliseconds(500);
    private readonly Func<T, CancellationToken, Task> persist;
    private readonly Action<Exception> onFailure;
    private readonly SemaphoreSlim writer = new(1, 1);
    private readonly object sync = new();
    private CancellationTokenSource? pending;
    private bool disposed;

    public DebouncedConfigurationUpdateQueue(Func<T, CancellationToken, Task> persist, Action<Exception> onFailure)
    {
        this.persist = persist ?? throw new ArgumentNullException(nameof(persist));
        this.onFailure = onFailure ?? throw new ArgumentNullException(nameof(onFailure));
    }

    /// <summary>With immediate the value is saved without waiting for the pause.</summary>
    public async Task ScheduleAsync(T value, bool immediate = false)
    {
        CancellationTokenSource current;
        lock (sync)
        {
            if (disposed) return;
            pending?.Cancel();
            pending = current = new CancellationTokenSource();
        }

        try
        {
            if (!immediate) await Task.Delay(Delay, current.Token);
            await writer.WaitAsync(current.Token);
            try { await persist(value, current.Token); }
            finally { writer.Release(); }
        }
        catch (OperationCanceledException) when (current.IsCancellationRequested)
        {
            // Replaced by a newer value, cancelled or disposed.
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

    /// <summary>Drops the waiting value and cancels a save in progress.</summary>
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
