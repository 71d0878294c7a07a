/*
 * Runs one established peer connection over an SslStream. RunAsync starts a receive loop, a send
 * loop and a heartbeat loop that share one linked token, and the first loop to finish cancels the
 * others and disposes the stream. Outbound messages pass through one queue, which the send loop
 * drains; it stamps each message with a new sequence from the supplied counter just before
 * writing. Incoming frames must carry strictly rising sequences, and revocation catalogs travel as
 * a queued marker that the send loop swaps for the newest pending catalog. DisposeAsync returns
 * one shared task however often it is called.
 */
using System.Diagnostics;
using System.Net.Security;
using System.Threading.Channels;
using System.Net.Sockets;
using System.IO;
using System.Security.Authentication;
using System.Text.Json;
using ZalroLia.Core.Configuration;
using ZalroLia.Core.Diagnostics;
using ZalroLia.Core.Licensing;
using ZalroLia.Core.Protocol;

namespace ZalroLia.Core.Transport;

internal sealed class PeerSession : IPeerSession
{
    /// <summary>
    /// Longest allowed gap between incoming frames; the peer's own heartbeats, sent every 2 seconds
    /// by its heartbeat loop, keep a live session inside it.
    /// </summary>
    private static readonly TimeSpan ReceiveTimeout = TimeSpan.FromSeconds(8);
    private readonly SslStream stream;
    /// <summary>
    /// Written to by the send methods and the revocation marker logic; SendLoopAsync is the only
    /// reader.
    /// </summary>
    private readonly OutboundMessageQueue outboundQueue =
        new OutboundMessageQueue(2048);
    /// <summary>
    /// Linked to the caller's token, so cancelling either one stops all three loops; it is disposed
    /// only in DisposeCoreAsync.
    /// </summary>
    private readonly CancellationTokenSource lifetime;
    private readonly Func<long> nextSequence;
    /// <summary>
    /// Guards runTask and disposeTask so that starting and disposing each happen at most once.
    /// </summary>
    private readonly object lifecycleSync = new();
    /// <summary>
    /// Guards pendingRevocations, revocationQueued and the latest revocation sequence and digest.
    /// </summary>
    private readonly object revocationSync = new();
    /// <summary>
    /// Highest sequence accepted from the peer, seeded by the caller and then raised by the receive
    /// loop through Interlocked.
    /// </summary>
    private long lastRemoteSequence;
    private Task? runTask;
    private Task? disposeTask;
    /// <summary>
    /// Stopwatch timestamp of the write in progress, or 0 when idle; the heartbeat loop reads it to
    /// spot a stalled write.
    /// </summary>
    private long writeStartedAt;
    private VerifiedLicenseRevocations? pendingRevocations;
    /// <summary>
    /// True while a revocation marker sits in the queue, so at most one marker is queued at a time.
    /// </summary>
    private bool revocationQueued;
    /// <summary>
    /// Newest catalog sent or received, used to drop catalogs that are older or identical.
    /// </summary>
    private long latestRevocationSequence;
    private string? latestRevocationDigest;
    /// <summary>
    /// Start of the one-minute window that limits incoming revocation packets; touched only by the
    /// receive loop, so it takes no lock.
    /// </summary>
    private long receiveWindowStarted;
    private int receiveWindowCount;

    internal PeerSession(
        Guid peerId,
        Guid remoteDeviceId,
        bool outbound,
        SslStream stream,
        long lastRemoteSequence,
        Func<long> nextSequence,
        CancellationToken cancellationToken)
    {
        PeerId = peerId;
        RemoteDeviceId = remoteDeviceId;
        IsOutbound = outbound;
        this.stream = stream;
        this.lastRemoteSequence = lastRemoteSequence;
        this.nextSequence = nextSequence;
        lifetime = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
    }

    internal Guid PeerId { get; }

    internal Guid RemoteDeviceId { get; }

    internal bool IsOutbound { get; }

    internal event Action<InputMessage>? MessageReceived;

    internal event Action<TimeSpan>? LatencyMeasured;

    internal Func<InputMessage, bool>? OutboundAllowed { get; set; }

    internal PeerLicenseLease? LicenseLease { get; set; }

    /// <summary>What the peer grants this device, from its capability frames.</summary>
    internal PeerPermissions RemotePermissions { get; set; }

    internal bool SupportsAnchoredPointer { get; set; }

    internal bool SupportsRevocationRelay { get; set; }

    internal event Action? LicenseLost;

    internal event Action<string>? RevocationsReceived;



    internal bool TrySendReliable(InputMessage message)
    {
        // Revocation messages are refused here because catalogs may only go out through the marker
        // path; other messages are handed to the queue along with the OutboundAllowed filter.
        return message.Kind != MessageKind.LicenseRevocations &&
               outboundQueue.TryEnqueueReliable(message, OutboundAllowed);
    }

    internal void SendMouseMoveLatest(InputMessage message)
    {
        outboundQueue.SetLatestMouseMove(message, OutboundAllowed);
    }

    internal void RemoveDisallowedOutbound()
    {
        if (OutboundAllowed is not null)
        {
            // The wrapper judges a queued revocation marker by SupportsRevocationRelay instead of
            // passing it to OutboundAllowed.
            outboundQueue.RemoveDisallowed(AllowedIncludingRevocationMarker);
        }
    }

    internal bool TrySendRevocations(VerifiedLicenseRevocations catalog)
    {
        // Refused when relay is unsupported, the lease forbids it, or the session is ending.
        if (!SupportsRevocationRelay ||
            LicenseLease?.CanRelayRevocations() != true ||
            lifetime.IsCancellationRequested)
        {
            return false;
        }
        lock (revocationSync)
        {
            // With latest sequence 5 and digest A, a catalog 5/A or 4/anything is refused, while
            // 5/B or 6/anything replaces the pending one.
            if (catalog.Payload.Sequence < latestRevocationSequence ||
                (catalog.Payload.Sequence == latestRevocationSequence &&
                 catalog.PayloadDigest == latestRevocationDigest))
            {
                return false;
            }
            pendingRevocations = catalog;
            QueuePendingRevocations();
            // The latest values are recorded even if the marker could not be queued, because the
            // send loop retries queueing it on each pass.
            latestRevocationSequence = catalog.Payload.Sequence;
            latestRevocationDigest = catalog.PayloadDigest;
            return true;
        }
    }

    /// <summary>
    /// Records a catalog from the peer, ignoring older ones; a pending catalog no newer than it is
    /// dropped, and a marker still queued then makes SendRevocationsAsync send nothing.
    /// </summary>
    internal void NoteReceivedRevocations(VerifiedLicenseRevocations catalog)
    {
        lock (revocationSync)
        {
            if (catalog.Payload.Sequence < latestRevocationSequence) return;
            latestRevocationSequence = catalog.Payload.Sequence;
            latestRevocationDigest = catalog.PayloadDigest;
            if (pendingRevocations?.Payload.Sequence <=
                catalog.Payload.Sequence)
            {
                pendingRevocations = null;
            }
        }
    }

    private bool AllowedIncludingRevocationMarker(InputMessage message)
    {
        return message.Kind != MessageKind.LicenseRevocations
            ? OutboundAllowed?.Invoke(message) ?? true
            : SupportsRevocationRelay;
    }

    /// <summary>
    /// Callers must hold revocationSync. The marker carries no catalog; the catalog is read at send
    /// time, so a newer one set before then is the one written.
    /// </summary>
    private void QueuePendingRevocations()
    {
        if (revocationQueued || pendingRevocations is null) return;
        if (outboundQueue.TryEnqueueReliable(
            new InputMessage(MessageKind.LicenseRevocations, 0, 0, 0, 0, 0)))
        {
            revocationQueued = true;
        }
    }

    private void RetryPendingRevocations()
    {
        // Called at the top of each send loop pass so a marker that failed to enqueue gets another
        // try.
        lock (revocationSync) QueuePendingRevocations();
    }

    private void ClearPendingRevocations()
    {
        lock (revocationSync)
        {
            pendingRevocations = null;
            revocationQueued = false;
        }
    }

    Guid IPeerSession.RemoteDeviceId => RemoteDeviceId;

    bool IPeerSession.IsOutbound => IsOutbound;

    PeerLicenseLease? IPeerSession.LicenseLease => LicenseLease;

    Task IPeerSession.RunAsync() => RunAsync();

    internal Task RunAsync()
    {
        // Repeated calls return the same task; once disposal has begun, the loops are never
        // started.
        lock (lifecycleSync)
        {
            if (disposeTask is not null) return Task.CompletedTask;
            return runTask ??= RunCoreAsync();
        }
    }

    private async Task RunCoreAsync()
    {
        var reader = ReceiveLoopAsync(lifetime.Token);
        var writer = SendLoopAsync(lifetime.Token);
        var heartbeat = HeartbeatLoopAsync(lifetime.Token);
        var completed = await Task.WhenAny(reader, writer, heartbeat)
            .ConfigureAwait(false);
        try
        {
            // Rethrows the first finished loop's exception, but only after the finally block has
            // shut down the other loops.
            await completed.ConfigureAwait(false);
        }
        finally
        {
            // Cancelling and disposing the stream before waiting ends the other loops; their
            // connection-end exceptions are swallowed.
            lifetime.Cancel();
            stream.Dispose();
            await SuppressConnectionEndAsync(Task.WhenAll(reader, writer, heartbeat))
                .ConfigureAwait(false);
        }
    }

    public ValueTask DisposeAsync()
    {
        TaskCompletionSource? completion = null;
        Task disposal;
        lock (lifecycleSync)
        {
            // The first caller creates the completion under the lock and later callers receive the
            // same task; the actual shutdown runs outside the lock.
            if (disposeTask is not null) return new(disposeTask);
            completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
            disposal = completion.Task;
            disposeTask = disposal;
        }
        _ = DisposeAndSignalAsync(completion);
        return new(disposal);
    }

    private async Task DisposeAndSignalAsync(TaskCompletionSource completion)
    {
        try
        {
            await DisposeCoreAsync().ConfigureAwait(false);
            completion.TrySetResult();
        }
        catch (Exception exception)
        {
            completion.TrySetException(exception);
        }
    }

    private async Task DisposeCoreAsync()
    {
        // Cancel, complete the queue and dispose the stream first so the loops stop, then wait for
        // the run task before disposing the queue and token source they use.
        lifetime.Cancel();
        outboundQueue.Complete();
        stream.Dispose();
        Task? run;
        lock (lifecycleSync) run = runTask;
        try
        {
            if (run is not null)
            {
                await SuppressConnectionEndAsync(run).ConfigureAwait(false);
            }
        }
        finally
        {
            ClearPendingRevocations();
            outboundQueue.Dispose();
            lifetime.Dispose();
        }
    }

    private async Task ReceiveLoopAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            // Each read is bounded by ReceiveTimeout; a null result means the peer closed the
            // stream.
            var message = await SessionReadDeadline.RunAsync(
                    token => FrameReader.ReadAsync(stream, token),
                    ReceiveTimeout,
                    cancellationToken,
                    "输入会话超过 8 秒未收到任何帧。")
                .ConfigureAwait(false);
            if (message is null)
            {
                throw new EndOfStreamException("对端关闭了会话。");
            }
            var value = message.Value;
            var previousRemote = Interlocked.Read(ref lastRemoteSequence);
            // With last sequence 10, a frame numbered 10 or 9 ends the session, while 11 is
            // accepted and stored.
            if (value.Sequence <= previousRemote)
            {
                throw new InvalidDataException("收到重复或倒序的会话帧。");
            }
            Interlocked.Exchange(ref lastRemoteSequence, value.Sequence);
            // Handshake kinds are only valid before the session exists, so seeing one here ends
            // it.
            if (value.Kind is MessageKind.Hello or MessageKind.PeerIdentity)
            {
                throw new InvalidDataException("连接建立后收到重复握手帧。");
            }
            if (value.Kind == MessageKind.LicenseRevocations)
            {
                await ReceiveRevocationsAsync(value, cancellationToken)
                    .ConfigureAwait(false);
            }
            else if (value.Kind == MessageKind.Heartbeat)
            {
                // The reply takes sequence 0 and is stamped later by the send loop; if the queue
                // refuses it, the session ends.
                var reply = InputMessage.HeartbeatReply(0, value);
                if (!TrySendReliable(reply))
                {
                    throw new IOException("心跳响应无法进入发送队列。");
                }
            }
            else if (value.Kind == MessageKind.HeartbeatReply &&
                     value.TryGetHeartbeatTimestamp(out var sent))
            {
                // The timestamp comes back from the peer, so one lying in the future is skipped
                // rather than reported as negative latency.
                if (Stopwatch.GetTimestamp() - sent >= 0)
                {
                    LatencyMeasured?.Invoke(Stopwatch.GetElapsedTime(sent));
                }
            }
            else
            {
                MessageReceived?.Invoke(value);
            }
        }
    }

    private async Task SendLoopAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            RetryPendingRevocations();
            var message = await outboundQueue.DequeueAsync(
                    cancellationToken,
                    InputPipelineLimits.RelativeMoveInterval)
                .ConfigureAwait(false);
            // A null message means the queue was completed, and the loop ends without error.
            if (message is not { } value)
            {
                return;
            }
            if (value.Kind == MessageKind.LicenseRevocations)
            {
                await SendRevocationsAsync(cancellationToken).ConfigureAwait(false);
                continue;
            }
            // The filter is applied again at send time because permissions can change while a
            // message waits.
            if (OutboundAllowed?.Invoke(value) == false)
            {
                continue;
            }
            // Stamping at write time keeps sequence order the same as wire order.
            value = WireSequence.Stamp(value, nextSequence);
            var started = Stopwatch.GetTimestamp();
            Interlocked.Exchange(ref writeStartedAt, started);
            try
            {
                await FrameReader.WriteAsync(stream, value, cancellationToken)
                    .ConfigureAwait(false);
            }
            finally
            {
                Interlocked.Exchange(ref writeStartedAt, 0);
                InputPerformanceMetrics.Shared.RecordSince(
                    InputLatencyStage.TransportWrite,
                    started);
            }
        }
    }

    /// <summary>
    /// Every 2 seconds it checks for a stalled write, checks the lease and queues a heartbeat; the
    /// starting license state is captured once before the first tick.
    /// </summary>
    private async Task HeartbeatLoopAsync(CancellationToken cancellationToken)
    {
        var paidFeaturesActive = LicenseLease?.CanUsePaidFeatures() is true;
        var relayActive = SupportsRevocationRelay &&
                          LicenseLease?.CanRelayRevocations() is true;
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(2));
        while (await timer.WaitForNextTickAsync(cancellationToken).ConfigureAwait(false))
        {
            var writeStarted = Interlocked.Read(ref writeStartedAt);
            // Reading writeStartedAt again confirms that the same write is still in flight, not a
            // newer one that has replaced it.
            if (writeStarted != 0 &&
                Stopwatch.GetElapsedTime(writeStarted) >
                    InputPipelineLimits.MaximumQueueAge &&
                Interlocked.Read(ref writeStartedAt) == writeStarted)
            {
                InputPerformanceMetrics.Shared.Increment(
                    InputPipelineCounter.OutboundOverload);
                throw new InputQueueOverloadException();
            }
            var active = LicenseLease?.CanUsePaidFeatures() is true;
            // Loss of paid features is reported once per loss; the session survives only if relay
            // permission remains.
            if (paidFeaturesActive && !active)
            {
                paidFeaturesActive = false;
                LicenseLost?.Invoke();
                if (!SupportsRevocationRelay || LicenseLease?.CanRelayRevocations() != true)
                    throw new IOException("双端商业权益失效，先安全收尾再重建管理连接。");
            }
            // A session that began with relay permission ends as soon as that permission is gone.
            if (relayActive && LicenseLease?.CanRelayRevocations() != true)
                throw new IOException("同组管理授权已改变，须重新认证。");
            // If paid features become active later, a later loss is reported again.
            paidFeaturesActive |= active;
            if (!TrySendReliable(InputMessage.Heartbeat(0, Stopwatch.GetTimestamp())))
            {
                throw new IOException("心跳无法进入发送队列。");
            }
        }
    }

    private async ValueTask SendRevocationsAsync(CancellationToken token)
    {
        VerifiedLicenseRevocations? catalog;
        lock (revocationSync)
        {
            // Takes and clears the pending catalog under the lock, then writes outside it; the
            // write draws its sequence from nextSequence directly.
            catalog = pendingRevocations;
            pendingRevocations = null;
            revocationQueued = false;
        }
        // Permission is checked again because it may have changed while the marker was queued;
        // without it, the catalog is dropped.
        if (catalog is not null && SupportsRevocationRelay &&
            LicenseLease?.CanRelayRevocations() == true)
        {
            await RevocationRelayPacket.WriteAsync(
                    stream,
                    catalog,
                    nextSequence(),
                    token)
                .ConfigureAwait(false);
        }
    }

    private async ValueTask ReceiveRevocationsAsync(
        InputMessage header,
        CancellationToken token)
    {
        if (!SupportsRevocationRelay || LicenseLease?.CanRelayRevocations() != true)
            throw new InvalidDataException("此会话没有同组撤销管理权限。");
        var now = Stopwatch.GetTimestamp();
        // The window restarts once a minute has passed since it began; a fifth packet inside one
        // window ends the session.
        if (receiveWindowStarted == 0 ||
            Stopwatch.GetElapsedTime(receiveWindowStarted, now) >=
            TimeSpan.FromMinutes(1))
        {
            receiveWindowStarted = now;
            receiveWindowCount = 0;
        }
        if (++receiveWindowCount > 4)
            throw new InvalidDataException("撤销管理包超过会话频率上限。");
        var json = await RevocationRelayPacket.ReadAsync(stream, header, token)
            .ConfigureAwait(false);
        // Checked again after the asynchronous read, since the lease may have changed during it.
        if (LicenseLease?.CanRelayRevocations() != true)
            throw new InvalidDataException("撤销管理会话授权已改变。");
        RevocationsReceived?.Invoke(json);
    }

    /// <summary>
    /// Swallows only cancellation, IO, disposed-object and invalid-data exceptions, which are the
    /// expected ways a connection ends; any other exception propagates.
    /// </summary>
    private static async Task SuppressConnectionEndAsync(Task task)
    {
        try
        {
            await task.ConfigureAwait(false);
        }
        catch (Exception exception) when (
            exception is OperationCanceledException or IOException or
                ObjectDisposedException or InvalidDataException)
        {
        }
    }
}
