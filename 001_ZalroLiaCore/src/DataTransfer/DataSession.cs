using System.Buffers;
using System.Net.Security;
using System.Threading.Channels;
using ZalroLia.Core.Licensing;
using ZalroLia.Core.Protocol;
using ZalroLia.Core.Transport;

namespace ZalroLia.Core.DataTransfer;

/// <summary>
/// One data connection: DataFrames with the 48-byte header, strictly increasing sequences on the
/// wire, a heartbeat every 2 seconds and an end after 8 seconds without any frame. The first of
/// its receive, send and heartbeat loops to finish ends the session.
/// </summary>
internal sealed class DataSession : IPeerSession
{
    private static readonly TimeSpan ReceiveTimeout = TimeSpan.FromSeconds(8);
    private static readonly TimeSpan HeartbeatInterval = TimeSpan.FromSeconds(2);
    private readonly SslStream stream;
    // 16 queued frames hold at most 8 MiB of file chunks per peer.
    private readonly Channel<DataFrame> outbound = Channel.CreateBounded<DataFrame>(new BoundedChannelOptions(16) { SingleReader = true });
    // Small control frames handed without waiting; the send loop drains them first, so a full
    // chunk queue never drops a cancel or a request.
    private readonly Channel<DataFrame> control = Channel.CreateBounded<DataFrame>(new BoundedChannelOptions(16) { SingleReader = true });
    private readonly CancellationTokenSource lifetime;
    private readonly Func<long> nextSequence;
    private readonly object sync = new();
    private long lastRemoteSequence;
    private Task? runTask;
    private bool disposed;

    internal DataSession(Guid remoteDeviceId, bool outbound, SslStream stream, long lastRemoteSequence, Func<long> nextSequence,
        CancellationToken cancellationToken)
    {
        RemoteDeviceId = remoteDeviceId;
        IsOutbound = outbound;
        this.stream = stream;
        this.lastRemoteSequence = lastRemoteSequence;
        this.nextSequence = nextSequence;
        lifetime = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        Token = lifetime.Token;
    }

    public Guid RemoteDeviceId { get; }

    public bool IsOutbound { get; }

    public PeerLicenseLease? LicenseLease { get; init; }

    internal bool SupportsExplicitFileDestination { get; init; }

    /// <summary>The licence session this connection's frames are handed with; empty without a lease.</summary>
    internal Guid SessionToken => LicenseLease?.SessionToken ?? Guid.Empty;

    /// <summary>Cancelled when the connection ends.</summary>
    internal CancellationToken Token { get; }

    /// <summary>Checked again when a queued frame is written, since the lease may lapse meanwhile.</summary>
    internal Func<DataFrame, bool>? OutboundAllowed { get; set; }

    /// <summary>The payload is a rented buffer that is reused once the handler returns.</summary>
    internal event Action<DataFrame>? FrameReceived;

    internal bool TryEnqueue(DataFrame frame) => !Token.IsCancellationRequested && control.Writer.TryWrite(frame);

    /// <summary>Waits for queue space; false when the connection ended first.</summary>
    internal async Task<bool> EnqueueAsync(DataFrame frame, CancellationToken cancellationToken)
    {
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, Token);
        try
        {
            await outbound.Writer.WriteAsync(frame, linked.Token).ConfigureAwait(false);
            return true;
        }
        catch (ChannelClosedException)
        {
            return false;
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return false;
        }
    }

    public Task RunAsync()
    {
        lock (sync)
        {
            if (disposed) return Task.CompletedTask;
            return runTask ??= RunCoreAsync();
        }
    }

    public async ValueTask DisposeAsync()
    {
        Task? run;
        lock (sync)
        {
            if (disposed) return;
            disposed = true;
            run = runTask;
        }
        // The stream is closed before awaiting the loops, so a blocked read ends at once.
        lifetime.Cancel();
        outbound.Writer.TryComplete();
        control.Writer.TryComplete();
        stream.Dispose();
        if (run is not null) await SuppressConnectionEndAsync(run).ConfigureAwait(false);
        lifetime.Dispose();
    }

    private async Task RunCoreAsync()
    {
        var reader = ReceiveLoopAsync(Token);
        var writer = SendLoopAsync(Token);
        var heartbeat = HeartbeatLoopAsync(Token);
        var completed = await Task.WhenAny(reader, writer, heartbeat).ConfigureAwait(false);
        try
        {
            // Rethrows how the first loop ended.
            await completed.ConfigureAwait(false);
        }
        finally
        {
            lifetime.Cancel();
            stream.Dispose();
            await SuppressConnectionEndAsync(Task.WhenAll(reader, writer, heartbeat)).ConfigureAwait(false);
        }
    }

    private async Task ReceiveLoopAsync(CancellationToken token)
    {
        var header = new byte[48];
        while (true)
        {
            await ReadAsync(header, token).ConfigureAwait(false);
            if (!DataFrameCodec.TryDecodeHeader(header, out var decoded)) throw new InvalidDataException("收到无效的数据帧头。");
            if (decoded.Sequence <= lastRemoteSequence) throw new InvalidDataException("收到重复或倒序的数据帧。");
            lastRemoteSequence = decoded.Sequence;
            if (decoded.Kind == DataFrameKind.Heartbeat) continue;
            var buffer = ArrayPool<byte>.Shared.Rent(decoded.PayloadLength);
            try
            {
                var payload = buffer.AsMemory(0, decoded.PayloadLength);
                await ReadAsync(payload, token).ConfigureAwait(false);
                FrameReceived?.Invoke(new DataFrame
                {
                    Kind = decoded.Kind,
                    Sequence = decoded.Sequence,
                    TransferId = decoded.TransferId,
                    ChunkIndex = decoded.ChunkIndex,
                    ChunkCount = decoded.ChunkCount,
                    Flags = decoded.Flags,
                    Payload = payload
                });
            }
            finally
            {
                ArrayPool<byte>.Shared.Return(buffer);
            }
        }
    }

    private Task<bool> ReadAsync(Memory<byte> destination, CancellationToken token) =>
        SessionReadDeadline.RunAsync(async deadline =>
        {
            await stream.ReadExactlyAsync(destination, deadline).ConfigureAwait(false);
            return true;
        }, ReceiveTimeout, token, "数据会话超过 8 秒未收到任何帧。");

    private async Task SendLoopAsync(CancellationToken token)
    {
        var header = new byte[48];
        Task<bool>? controlReady = null, outboundReady = null;
        while (true)
        {
            if (!control.Reader.TryRead(out var queued) && !outbound.Reader.TryRead(out queued))
            {
                // One pending wait per queue at a time; the one that did not fire is kept for the next round.
                controlReady ??= control.Reader.WaitToReadAsync(token).AsTask();
                outboundReady ??= outbound.Reader.WaitToReadAsync(token).AsTask();
                var ready = await Task.WhenAny(controlReady, outboundReady).ConfigureAwait(false);
                if (!await ready.ConfigureAwait(false)) return;
                if (controlReady.IsCompleted) controlReady = null;
                if (outboundReady.IsCompleted) outboundReady = null;
                continue;
            }
            if (OutboundAllowed?.Invoke(queued) == false) continue;
            // Frames are stamped when written, so frames queued by concurrent senders still leave
            // in increasing order.
            var frame = queued with { Sequence = nextSequence() };
            DataFrameCodec.EncodeHeader(frame, header);
            await stream.WriteAsync(header, token).ConfigureAwait(false);
            if (!frame.Payload.IsEmpty) await stream.WriteAsync(frame.Payload, token).ConfigureAwait(false);
            await stream.FlushAsync(token).ConfigureAwait(false);
        }
    }

    private async Task HeartbeatLoopAsync(CancellationToken token)
    {
        using var timer = new PeriodicTimer(HeartbeatInterval);
        // A full queue is already traffic, so a heartbeat that does not fit is skipped.
        while (await timer.WaitForNextTickAsync(token).ConfigureAwait(false)) outbound.Writer.TryWrite(DataFrame.Heartbeat(1));
    }

    private static async Task SuppressConnectionEndAsync(Task task)
    {
        try
        {
            await task.ConfigureAwait(false);
        }
        catch (Exception exception) when (
            exception is OperationCanceledException or IOException or ObjectDisposedException or InvalidDataException or TimeoutException)
        {
        }
    }
}
