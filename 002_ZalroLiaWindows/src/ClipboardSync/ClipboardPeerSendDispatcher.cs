/*
 * Delivers clipboard content to a set of peers through two shared worker tasks, keeping at most
 * one pending and one active send per peer. Enqueue records each peer's newest revision, replaces
 * any older pending job, cancels that peer's in-flight send and queues the peer on a ready queue
 * signalled by a semaphore. Workers take ready peers and run the send delegate under one token
 * linked to disposal, supersession, permission, the caller and a timeout. All slot state is
 * guarded by one lock, and cancellations fire after it is released.
 */
using ZalroLia.Core.Clipboard;

namespace ZalroLia.Windows.ClipboardSync;

internal sealed class ClipboardPeerSendDispatcher : IAsyncDisposable
{
    /// <summary>
    /// Sets the worker count, so at most two peers send at the same time.
    /// </summary>
    internal const int ParallelSendLimit = 2;
    /// <summary>
    /// Caps how many distinct content objects, compared by reference, the incoming job and all
    /// pending and active jobs may hold together.
    /// </summary>
    internal const int RetainedSnapshotLimit = 3;
    internal static readonly TimeSpan PeerSendTimeout = TimeSpan.FromSeconds(30);
    private readonly Dictionary<Guid, PeerSlot> peers;
    private readonly Task[] workers;
    private readonly Func<SendJob, CancellationToken, Task<bool>> send;
    private readonly Action<Guid, bool> failed;
    private readonly TimeSpan timeout;
    private readonly object sync = new();
    private readonly Queue<PeerSlot> ready = [];
    private readonly SemaphoreSlim available = new(0);
    private readonly CancellationTokenSource lifetime = new();
    private bool disposed;

    internal ClipboardPeerSendDispatcher(
        IEnumerable<Guid> peerIds,
        Func<SendJob, CancellationToken, Task<bool>> send,
        Action<Guid, bool> failed,
        TimeSpan? timeout = null)
    {
        // A slot starts at revision 0, so only positive revisions are accepted.
        peers = peerIds.Distinct().ToDictionary(id => id, _ => new PeerSlot());
        this.send = send;
        this.failed = failed;
        this.timeout = timeout ?? PeerSendTimeout;
        if (this.timeout <= TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(timeout));
        // Workers start here and run until DisposeAsync cancels the lifetime token.
        workers = Enumerable.Range(0, ParallelSendLimit)
            .Select(_ => Task.Run(WorkAsync)).ToArray();
    }

    /// <summary>
    /// The returned task is true only after a successful send that nothing overtook; rejected,
    /// replaced or dropped jobs give false.
    /// </summary>
    internal Task<bool> Enqueue(Guid peerId, ClipboardContent content, long revision, Guid session,
        CancellationToken permissionEpoch, CancellationToken cancellationToken,
        ClipboardDeliveryMode deliveryMode = ClipboardDeliveryMode.ControlPlane,
        int controlGeneration = 0, Guid? transferId = null)
    {
        CancellationTokenSource? superseded = null;
        var job = new SendJob(peerId, content, revision, session, permissionEpoch, cancellationToken)
        {
            DeliveryMode = deliveryMode,
            ControlGeneration = controlGeneration,
            TransferId = transferId
        };
        lock (sync)
        {
            // Revisions must rise strictly per peer: with the slot at 5, revision 5 or 4 is
            // refused and 6 goes on.
            if (disposed || !peers.TryGetValue(peerId, out var slot) || slot.Removed
                || revision <= slot.Revision || permissionEpoch.IsCancellationRequested
                || cancellationToken.IsCancellationRequested)
                return Task.FromResult(false);

            // The revision is stored even if the job is dropped below, so an in-flight older send
            // still ends with false.
            slot.Revision = revision;
            slot.Pending?.Completion.TrySetResult(false);
            slot.Pending = null;
            superseded = slot.ActiveCancellation;
            // Over the cap, pending jobs on other peers with a lower revision are dropped to free
            // content.
            if (SnapshotCount(content) > RetainedSnapshotLimit)
            {
                foreach (var peer in peers.Values)
                {
                    if (peer.Removed) continue;
                    var pending = peer.Pending;
                    if (pending is not null && pending.Revision < revision)
                    {
                        peer.Pending = null;
                        pending.Completion.TrySetResult(false);
                    }
                }
            }
            // Counts again after the drops, e.g. active A and B, older pending C and incoming D
            // make 4, and dropping C gives 3, so D is kept.
            if (SnapshotCount(content) > RetainedSnapshotLimit)
            {
                job.Completion.TrySetResult(false);
            }
            else
            {
                slot.Pending = job;
                // An active slot is queued again by its worker when the send ends, and a Ready
                // slot is already queued, so no slot sits in the queue twice.
                if (slot.Active is null && !slot.Ready) MakeReady(slot);
            }
        }
        Cancel(superseded);
        return job.Completion.Task;
    }

    /// <summary>
    /// Refuses Guid.Empty, a live peer or a disposed dispatcher; a removed slot is revived with its
    /// revision reset to 0.
    /// </summary>
    internal bool AddPeer(Guid peerId)
    {
        if (peerId == Guid.Empty) return false;
        lock (sync)
        {
            if (disposed) return false;
            if (peers.TryGetValue(peerId, out var slot))
            {
                if (!slot.Removed) return false;
                slot.Removed = false;
                slot.Revision = 0;
                return true;
            }
            return peers.TryAdd(peerId, new());
        }
    }

    /// <summary>
    /// The slot stays in the dictionary, marked Removed, and its active send is cancelled outside
    /// the lock.
    /// </summary>
    internal void RemovePeer(Guid peerId)
    {
        CancellationTokenSource? active = null;
        lock (sync)
        {
            if (!peers.TryGetValue(peerId, out var slot) || slot.Removed) return;
            slot.Removed = true;
            slot.Revision = 0;
            slot.Pending?.Completion.TrySetResult(false);
            slot.Pending = null;
            active = slot.ActiveCancellation;
        }
        Cancel(active);
    }

    private int SnapshotCount(ClipboardContent incoming)
    {
        // Reference comparison counts content shared by several peers once.
        var distinct = new HashSet<ClipboardContent>(ReferenceEqualityComparer.Instance) { incoming };
        foreach (var peer in peers.Values)
        {
            if (peer.Removed) continue;
            if (peer.Active is not null) distinct.Add(peer.Active.Content);
            if (peer.Pending is not null) distinct.Add(peer.Pending.Content);
        }
        return distinct.Count;
    }

    /// <summary>
    /// Runs only under the lock; each queued slot gets exactly one semaphore release.
    /// </summary>
    private void MakeReady(PeerSlot slot)
    {
        slot.Ready = true;
        ready.Enqueue(slot);
        available.Release();
    }

    private async Task WorkAsync()
    {
        while (true)
        {
            try { await available.WaitAsync(lifetime.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
            SendJob job;
            PeerSlot slot;
            CancellationTokenSource superseded;
            lock (sync)
            {
                if (disposed) break;
                slot = ready.Dequeue();
                slot.Ready = false;
                // The pending job was already completed when it was dropped or the peer removed,
                // so the slot is simply skipped.
                if (slot.Removed || slot.Pending is null) { continue; }
                job = slot.Pending;
                slot.Pending = null;
                slot.Active = job;
                // A fresh source per send lets Enqueue or RemovePeer cancel just this send.
                slot.ActiveCancellation = superseded = new();
            }

            var result = false;
            using var deadline = new CancellationTokenSource(timeout);
            CancellationToken[] tokens =
                [lifetime.Token, superseded.Token, job.PermissionEpoch, job.CancellationToken, deadline.Token];
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(tokens);
            try
            {
                // A job whose tokens are already cancelled never reaches the send delegate.
                linked.Token.ThrowIfCancellationRequested();
                result = await send(job, linked.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // A timeout is reported only when the deadline is the sole cancelled token.
                if (deadline.IsCancellationRequested && !lifetime.IsCancellationRequested
                    && !superseded.IsCancellationRequested && !job.PermissionEpoch.IsCancellationRequested
                    && !job.CancellationToken.IsCancellationRequested)
                    ReportFailure(job.PeerId, timedOut: true);
            }
            catch (Exception)
            {
                ReportFailure(job.PeerId, timedOut: false);
            }
            finally
            {
                lock (sync)
                {
                    // A send that returned true still yields false if the revision moved, e.g.
                    // from 6 to 7, or any linked token fired.
                    result = result && slot.Revision == job.Revision && !linked.IsCancellationRequested;
                    slot.Active = null;
                    slot.ActiveCancellation = null;
                    // A job that arrived during the send puts the slot back in the queue.
                    if (!disposed && !slot.Removed && slot.Pending is not null) MakeReady(slot);
                }
                // Cancel ignores ObjectDisposedException, since Enqueue or RemovePeer may have
                // read this source before it was cleared.
                superseded.Dispose();
                job.Completion.TrySetResult(result);
            }
        }
    }

    private void ReportFailure(Guid peerId, bool timedOut)
    {
        // Exceptions from the callback are swallowed so the worker loop continues.
        try { failed(peerId, timedOut); } catch { }
    }

    private static void Cancel(CancellationTokenSource? source)
    {
        try { source?.Cancel(); }
        catch (ObjectDisposedException) { }
    }

    /// <summary>
    /// Pending jobs complete with false under the lock; active sends end through the lifetime
    /// token, and the workers are awaited before the semaphore and token source are disposed.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        lock (sync)
        {
            if (disposed) return;
            disposed = true;
            foreach (var peer in peers.Values)
            {
                if (peer.Removed) continue;
                peer.Pending?.Completion.TrySetResult(false);
                peer.Pending = null;
            }
        }
        lifetime.Cancel();
        await Task.WhenAll(workers).ConfigureAwait(false);
        available.Dispose();
        lifetime.Dispose();
    }
    internal sealed record SendJob(Guid PeerId, ClipboardContent Content, long Revision, Guid Session,
        CancellationToken PermissionEpoch, CancellationToken CancellationToken)
    {
        internal ClipboardDeliveryMode DeliveryMode { get; init; }
        internal int ControlGeneration { get; init; }
        internal Guid? TransferId { get; init; }
        /// <summary>
        /// Continuations run asynchronously, so completing a job does not run caller code on a
        /// worker.
        /// </summary>
        internal TaskCompletionSource<bool> Completion { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
    }
    /// <summary>
    /// Ready means the slot is in the queue; Active and ActiveCancellation are set only while a
    /// worker is sending for it.
    /// </summary>
    private sealed class PeerSlot
    {
        internal bool Removed;
        internal long Revision;
        internal bool Ready;
        internal SendJob? Pending;
        internal SendJob? Active;
        internal CancellationTokenSource? ActiveCancellation;
    }
}
