using ZalroLia.Core.Protocol;

namespace ZalroLia.Windows.Input;

/// <summary>
/// One worker thread that runs incoming messages and posted actions strictly in arrival order.
/// A pause is a barrier: everything queued before it still runs, everything after it waits until
/// the matching resume. A peer can be paused the same way on its own; its later messages wait while
/// the other peers' messages pass.
/// </summary>
internal sealed class InputProcessingWorker : IDisposable
{
    private sealed record WorkItem(long Ticket, Guid? PeerId, InputMessage Message, Guid Session, Action? Action);

    private readonly Action<Guid, InputMessage, Guid> process;
    private readonly int maxQueuedMessages;
    private readonly object sync = new();
    private readonly List<WorkItem> queue = [];
    private readonly Dictionary<Guid, int> queuedPerPeer = [];
    private readonly Dictionary<Guid, long> pausedPeers = [];
    private readonly Thread thread;
    private long nextTicket;
    private long holdAfterTicket = long.MaxValue;
    private WorkItem? running;
    private bool disposed;

    internal InputProcessingWorker(Action<Guid, InputMessage, Guid> process, int maxQueuedMessages)
    {
        this.process = process;
        this.maxQueuedMessages = maxQueuedMessages;
        thread = new Thread(Run) { IsBackground = true, Name = "ZalroLia input worker" };
        thread.Start();
    }

    internal event Action<Exception>? Faulted;

    /// <summary>Raised on the thread pool when one peer has too many messages waiting; they are dropped.</summary>
    internal event Action<Guid, Guid>? Overloaded;

    internal void Enqueue(Guid peerId, InputMessage message, Guid licenseSession)
    {
        lock (sync)
        {
            if (disposed) return;
            queuedPerPeer.TryGetValue(peerId, out int queued);
            if (queued >= maxQueuedMessages)
            {
                queue.RemoveAll(item => item.PeerId == peerId);
                queuedPerPeer.Remove(peerId);
                ThreadPool.QueueUserWorkItem(_ => Overloaded?.Invoke(peerId, licenseSession));
                return;
            }
            queuedPerPeer[peerId] = queued + 1;
            queue.Add(new(++nextTicket, peerId, message, licenseSession, null));
            Monitor.PulseAll(sync);
        }
    }

    internal void Post(Action action)
    {
        lock (sync)
        {
            if (disposed) return;
            queue.Add(new(++nextTicket, null, default, Guid.Empty, action));
            Monitor.PulseAll(sync);
        }
    }

    /// <summary>Lets all work queued so far finish, then holds later work. False on timeout; the hold stays.</summary>
    internal bool Pause(TimeSpan timeout)
    {
        lock (sync)
        {
            holdAfterTicket = Math.Min(holdAfterTicket, nextTicket);
            long barrier = holdAfterTicket;
            return WaitUntil(timeout, () => !queue.Any(item => item.Ticket <= barrier && IsRunnable(item)) &&
                (running is null || running.Ticket > barrier));
        }
    }

    internal void Resume()
    {
        lock (sync)
        {
            holdAfterTicket = long.MaxValue;
            Monitor.PulseAll(sync);
        }
    }

    /// <summary>The same barrier for one peer's messages only.</summary>
    internal bool PausePeer(Guid peerId, TimeSpan timeout)
    {
        lock (sync)
        {
            if (!pausedPeers.ContainsKey(peerId)) pausedPeers[peerId] = nextTicket;
            long barrier = pausedPeers[peerId];
            return WaitUntil(timeout, () =>
                !queue.Any(item => item.PeerId == peerId && item.Ticket <= barrier && IsRunnable(item)) &&
                running?.PeerId != peerId);
        }
    }

    internal void ResumePeer(Guid peerId)
    {
        lock (sync)
        {
            if (pausedPeers.Remove(peerId)) Monitor.PulseAll(sync);
        }
    }

    /// <summary>Drops the peer's queued messages and any pause on it.</summary>
    internal void ForgetPeer(Guid peerId)
    {
        lock (sync)
        {
            queue.RemoveAll(item => item.PeerId == peerId);
            queuedPerPeer.Remove(peerId);
            pausedPeers.Remove(peerId);
            Monitor.PulseAll(sync);
        }
    }

    public void Dispose()
    {
        lock (sync)
        {
            if (disposed) return;
            disposed = true;
            queue.Clear();
            queuedPerPeer.Clear();
            Monitor.PulseAll(sync);
        }
        if (Thread.CurrentThread != thread) thread.Join(TimeSpan.FromSeconds(2));
    }

    /// <summary>Called with sync held.</summary>
    private bool IsRunnable(WorkItem item) =>
        item.Ticket <= holdAfterTicket &&
        (item.PeerId is not { } peerId || !pausedPeers.TryGetValue(peerId, out long barrier) || item.Ticket <= barrier);

    /// <summary>Called with sync held; the wait releases it.</summary>
    private bool WaitUntil(TimeSpan timeout, Func<bool> done)
    {
        long deadline = Environment.TickCount64 + (long)timeout.TotalMilliseconds;
        while (!done())
        {
            long remaining = deadline - Environment.TickCount64;
            if (remaining <= 0 || disposed) return done();
            Monitor.Wait(sync, TimeSpan.FromMilliseconds(remaining));
        }
        return true;
    }

    private void Run()
    {
        while (true)
        {
            WorkItem item;
            lock (sync)
            {
                int index;
                while ((index = disposed ? -1 : queue.FindIndex(IsRunnable)) < 0)
                {
                    if (disposed) return;
                    Monitor.Wait(sync);
                }
                item = queue[index];
                queue.RemoveAt(index);
                if (item.PeerId is { } peerId && queuedPerPeer.TryGetValue(peerId, out int queued))
                {
                    if (queued <= 1) queuedPerPeer.Remove(peerId);
                    else queuedPerPeer[peerId] = queued - 1;
                }
                running = item;
            }
            try
            {
                if (item.Action is { } action) action();
                else process(item.PeerId!.Value, item.Message, item.Session);
            }
            catch (Exception exception)
            {
                Faulted?.Invoke(exception);
            }
            finally
            {
                lock (sync)
                {
                    running = null;
                    Monitor.PulseAll(sync);
                }
            }
        }
    }
}
