namespace ZalroLia.Windows.Input;

/// <summary>
/// Runs send once at each delay, counted in milliseconds from the request. A request made while
/// a run is still going is merged into that run.
/// </summary>
internal sealed class WakeRetryScheduler(Action send, IReadOnlyList<int> delaysMilliseconds)
{
    private int running;

    internal void Request()
    {
        if (Interlocked.Exchange(ref running, 1) != 0) return;
        _ = Task.Run(async () =>
        {
            try
            {
                int elapsed = 0;
                foreach (int delay in delaysMilliseconds)
                {
                    if (delay > elapsed)
                    {
                        await Task.Delay(delay - elapsed).ConfigureAwait(false);
                        elapsed = delay;
                    }
                    send();
                }
            }
            finally
            {
                Volatile.Write(ref running, 0);
            }
        });
    }
}
