namespace ZalroLia.Core.Transport;

using System.Threading;
using Diagnostics;
using ZalroLia.Core.Protocol;

internal sealed class OutboundMessageQueue(int capacity, TimeProvider? clock = null, TimeSpan? maximumAge = null, InputPerformanceMetrics? performance = null) :
    IDisposable
{
    /// <summary>
    /// At least two slots, because a reliable enqueue may need to flush a pending mouse move in the
    /// same call.
    /// </summary>
    private readonly int capacity = capacity >= 2 ? capacity :
        throw new ArgumentOutOfRangeException(nameof(capacity));
    private readonly Queue<QueuedMessage> ordered = new();
    private readonly object sync = new();
    /// <summary>
    /// Maximum count of 1 makes this a wake-up flag. Signal releases only at zero, so a repeated
    /// signal is never over-released.
    /// </summary>
    private readonly SemaphoreSlim available = new(0, 1);
    private QueuedMessage? latestMouseMove;
    private bool completed;
    private readonly TimeProvider clock = clock ?? TimeProvider.System;
    private readonly TimeSpan maximumAge = maximumAge ?? InputPipelineLimits.MaximumQueueAge;
    private readonly InputPerformanceMetrics performance = performance ?? InputPerformanceMetrics.Shared;
    private long lastRelativeMoveAt;
    private bool relativeMoveSent;

    internal bool TryEnqueueReliable(InputMessage message, Func<InputMessage, bool>? allowed = null)
    {
        lock (sync) {
            if (completed || allowed is not null && !allowed(message))
                return false;

            // A pending move is flushed ahead of the reliable message, which keeps the order, so
            // it needs its own slot.
            var requiredSlots = latestMouseMove is null ? 1 : 2;

            if (ordered.Count + requiredSlots > capacity) {
                performance.Increment(InputPipelineCounter.OutboundOverload);
                return false;
            }

            if (latestMouseMove is { } pending) {
                ordered.Enqueue(pending);
                latestMouseMove = null;
            }

            ordered.Enqueue(new QueuedMessage(message, clock.GetTimestamp()));
            performance.RecordQueueDepth(outbound: true, ordered.Count);
            Signal();
            return true;
        }
    }

    internal void SetLatestMouseMove(InputMessage message, Func<InputMessage, bool>? allowed = null)
    {
        lock (sync) {
            if (completed || allowed is not null && !allowed(message))
                return;

            if (latestMouseMove is not null)
                performance.Increment(InputPipelineCounter.OutboundMerged);

            // A merged move keeps the older timestamp only when kind and Data4 match and the move
            // is MouseMove or both are anchored. Otherwise it is restamped, so its age starts
            // again.
            latestMouseMove = latestMouseMove is { } previous
                ? new QueuedMessage(
                    MergeMouseMove(previous.Message, message),
                    previous.Message.Kind == message.Kind &&
                    previous.Message.Data4 == message.Data4 &&
                    (message.Kind == MessageKind.MouseMove ||
                    (PointerDeltaContract.IsAnchoredDelta(previous.Message) &&
                    PointerDeltaContract.IsAnchoredDelta(message))) ? previous.QueuedAt :
                    clock.GetTimestamp())
                : new QueuedMessage(message, clock.GetTimestamp());
            // The pending move counts as one slot of depth.
            performance.RecordQueueDepth(outbound: true, ordered.Count + 1);
            Signal();
        }
    }

    private static InputMessage MergeMouseMove(InputMessage? pending, InputMessage incoming) =>
        pending is not { } value ? incoming : PointerDeltaContract.MergeMouseMove(value, incoming);

    internal async ValueTask<InputMessage?> DequeueAsync(
        CancellationToken cancellationToken,
        TimeSpan relativeMoveInterval = default)
    {
        while (true) {
            var waitMilliseconds = -1;

            lock (sync) {
                if (ordered.Count > 0)
                    return Take(ordered.Dequeue());

                if (latestMouseMove is { } mouseMove) {
                    var untilNextMove = relativeMoveInterval - clock.GetElapsedTime(lastRelativeMoveAt);

                    // Only MouseMove is paced. Other kinds and the first move after Clear go out
                    // at once.
                    if (mouseMove.Message.Kind != MessageKind.MouseMove || !relativeMoveSent || untilNextMove <= TimeSpan.Zero) {
                        latestMouseMove = null;
                        return Take(mouseMove);
                    }

                    // Rounded up and at least 1 ms, so a wait of 0.2 ms sleeps 1 ms rather than
                    // spinning.
                    waitMilliseconds = Math.Max(1, (int)Math.Ceiling(untilNextMove.TotalMilliseconds));
                }

                // Null only after both the queue and the pending move are drained.
                if (completed && latestMouseMove is null)
                    return null;
            }

            // A timed wait re-checks pacing. The wait can also end early from any enqueue signal.
            await available.WaitAsync(waitMilliseconds, cancellationToken).ConfigureAwait(false);
        }
    }

    private InputMessage Take(QueuedMessage queued)
    {
        var age = clock.GetElapsedTime(queued.QueuedAt);
        performance.Record(InputLatencyStage.OutboundQueue, age);

        // A stale message has already been removed, so it is dropped when this throws.
        if (age > maximumAge) {
            performance.Increment(InputPipelineCounter.OutboundOverload);
            throw new InputQueueOverloadException();
        }

        if (queued.Message.Kind == MessageKind.MouseMove) {
            lastRelativeMoveAt = clock.GetTimestamp();
            relativeMoveSent = true;
        }

        return queued.Message;
    }

    internal void Clear()
    {
        lock (sync) {
            ordered.Clear();
            latestMouseMove = null;
            // With this reset, the next move after clearing skips pacing.
            relativeMoveSent = false;

            while (available.Wait(0)) { }
        }
    }

    internal void RemoveDisallowed(Func<InputMessage, bool> allowed)
    {
        lock (sync) {
            var count = ordered.Count;

            // Rotates exactly once through the queue, keeping the survivors in order.
            for (var i = 0; i < count; i++) {
                var queued = ordered.Dequeue();

                if (allowed(queued.Message))
                    ordered.Enqueue(queued);
            }

            if (latestMouseMove is { } mouseMove && !allowed(mouseMove.Message))
                latestMouseMove = null;
        }
    }

    internal void Complete()
    {
        lock (sync) {
            if (completed)
                return;

            // Stops new input. Queued messages are still handed out.
            completed = true;
            Signal();
        }
    }

    public void Dispose() => Complete();

    private void Signal()
    {
        if (available.CurrentCount == 0)
            available.Release();
    }

    private readonly record struct QueuedMessage(InputMessage Message, long QueuedAt);
}
