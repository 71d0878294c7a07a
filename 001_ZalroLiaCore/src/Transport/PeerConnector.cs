using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using ZalroLia.Core.Configuration;
using ZalroLia.Core.Licensing;
using ZalroLia.Core.Networking;
using ZalroLia.Core.Security;

namespace ZalroLia.Core.Transport;

/// <summary>One live connection to a paired peer, as the connector runs it.</summary>
internal interface IPeerSession : IAsyncDisposable
{
    Guid RemoteDeviceId { get; }

    bool IsOutbound { get; }

    PeerLicenseLease? LicenseLease { get; }

    /// <summary>Runs until the connection ends; a failure tells why.</summary>
    Task RunAsync();
}

/// <summary>The steps of a new connection that differ between the input and the data hub.</summary>
internal interface IPeerSessionFactory<TSession> where TSession : class, IPeerSession
{
    Task<PeerHandshakeResult> ExchangeHelloAsync(SslStream stream, CancellationToken token);

    /// <summary>An inbound device that no peer record knows; throws to refuse it.</summary>
    Task AcceptUnknownAsync(SslStream stream, string fingerprint, Guid remoteDeviceId, IPAddress address,
        CancellationToken handshake, CancellationToken token);

    /// <summary>
    /// The hub's own exchanges after the licence lease, then its session, and what to announce
    /// once the session is registered.
    /// </summary>
    Task<(TSession Session, Action Announce)> OpenSessionAsync(PeerLink<TSession> link, PeerSettings peer, SslStream stream,
        PeerHandshakeResult hello, PeerLicenseLease? lease, string fingerprint, IPAddress address, bool outbound, CancellationToken handshake);
}

internal sealed class PeerLink<TSession>(PeerSettings settings) where TSession : class
{
    internal PeerSettings Settings = settings;
    internal TSession? Session;
    internal CancellationTokenSource? Dialing;
    /// <summary>Completes whenever the peer has no session, which is when the dial loop may dial.</summary>
    internal TaskCompletionSource Idle = Completed();

    private static TaskCompletionSource Completed()
    {
        var idle = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        idle.SetResult();
        return idle;
    }
}

/// <summary>
/// The listener, the dialling and the one-session-per-peer bookkeeping that the input and data
/// hubs share. Each connection runs mutual TLS with the device certificate, the pin check, the
/// hub's hello, the licence exchange on the hub's channel and then the hub's own session.
/// </summary>
internal sealed class PeerConnector<TSession> : IAsyncDisposable where TSession : class, IPeerSession
{
    private static readonly TimeSpan HandshakeTimeout = TimeSpan.FromSeconds(10);
    /// <summary>
    /// The device with the higher id waits this long before dialling an idle peer, so the lower
    /// id's dial usually lands first and both rarely open a connection at once.
    /// </summary>
    private static readonly TimeSpan DialYield = TimeSpan.FromSeconds(2);

    private readonly AppSettings settings;
    private readonly CertificateIdentity identity;
    private readonly ISelfTrialLicenseService? license;
    private readonly PeerEndpointResolver endpoints;
    private readonly IPeerSessionFactory<TSession> factory;
    private readonly string licenseChannel;
    private readonly string portName;
    private readonly int listenPort;
    private readonly Func<PeerSettings, int> dialPort;
    private readonly Dictionary<Guid, PeerLink<TSession>> links = [];
    private readonly List<Task> running = [];
    private TcpListener? listener;
    private long sequence;
    private bool started;
    private bool disposed;

    /// <summary>The licence exchange runs on licenseChannel; portName ("输入", "数据") names the port in status text.</summary>
    internal PeerConnector(AppSettings settings, CertificateIdentity identity, ISelfTrialLicenseService? license,
        PeerEndpointResolver endpoints, IPeerSessionFactory<TSession> factory, string licenseChannel, string portName,
        int listenPort, Func<PeerSettings, int> dialPort)
    {
        this.settings = settings;
        this.identity = identity;
        this.license = license;
        this.endpoints = endpoints;
        this.factory = factory;
        this.licenseChannel = licenseChannel;
        this.portName = portName;
        this.listenPort = listenPort;
        this.dialPort = dialPort;
        foreach (var peer in settings.Peers)
        {
            // A peer that repeats another's id, device id or fingerprint is left out.
            var copy = SettingsSnapshot.Capture(peer);
            if (!links.ContainsKey(copy.Id) && !Conflicts(copy)) links.Add(copy.Id, new PeerLink<TSession>(copy));
        }
    }

    internal event Action<PeerStatusUpdate>? StatusChanged;

    internal event Action<Guid>? PeerDisconnected;

    internal object Sync { get; } = new();

    internal CancellationTokenSource Lifetime { get; } = new();

    internal PeerEndpointResolver Endpoints => endpoints;

    internal IReadOnlyCollection<Guid> ConnectedPeerIds
    {
        get { lock (Sync) return links.Values.Where(link => link.Session is not null).Select(link => link.Settings.Id).ToArray(); }
    }

    /// <summary>False when Start already ran or the connector is disposed.</summary>
    internal bool Start()
    {
        lock (Sync)
        {
            if (started || disposed) return false;
            started = true;
        }
        try
        {
            var server = TcpListener.Create(listenPort);
            server.Start();
            lock (Sync) listener = server;
            Report(new(null, TransportStatus.Listening, $"正在端口 {listenPort} 等待已配对设备连接")
            {
                FailureOrigin = TransportFailureOrigin.Listener
            });
            Track(AcceptLoopAsync(server, Lifetime.Token));
        }
        catch (SocketException exception)
        {
            // Dialling out still works without the listener.
            Report(PeerStatusUpdate.FromFailure(null, TransportStatus.Failed, exception, $"{portName}端口无法监听：") with
            {
                FailureOrigin = TransportFailureOrigin.Listener
            });
        }
        lock (Sync)
        {
            foreach (var link in links.Values) StartDialing(link);
        }
        return true;
    }

    internal long NextSequence() => Interlocked.Increment(ref sequence);

    internal PeerLink<TSession>? GetLink(Guid peerId)
    {
        lock (Sync) return links.GetValueOrDefault(peerId);
    }

    internal TSession? GetSession(Guid peerId) => GetLink(peerId)?.Session;

    internal TSession[] CurrentSessions()
    {
        lock (Sync) return links.Values.Select(link => link.Session).OfType<TSession>().ToArray();
    }

    internal PeerLink<TSession>[] CurrentLinks()
    {
        lock (Sync) return links.Values.ToArray();
    }

    /// <summary>
    /// False when another peer already holds the device id or fingerprint. A change of pins,
    /// enabled state or subnet rule (or reconnect) rebuilds the peer's connection; other changes
    /// apply to the next dial, and a change of permissions goes to permissionsChanged.
    /// </summary>
    internal async Task<bool> UpsertPeerAsync(PeerSettings peer, bool reconnect, Action<Guid, PeerPermissions> permissionsChanged)
    {
        ArgumentNullException.ThrowIfNull(peer);
        var copy = SettingsSnapshot.Capture(peer);
        PeerLink<TSession>? link;
        PeerSettings? previous = null;
        lock (Sync)
        {
            if (Conflicts(copy)) return false;
            if (links.TryGetValue(copy.Id, out link))
            {
                previous = link.Settings;
                link.Settings = copy;
            }
            else
            {
                links.Add(copy.Id, link = new PeerLink<TSession>(copy));
            }
        }
        var identityChanged = previous is not null &&
            (previous.RemoteDeviceId != copy.RemoteDeviceId ||
             !string.Equals(previous.RemoteCertificateFingerprint, copy.RemoteCertificateFingerprint, StringComparison.OrdinalIgnoreCase));
        if (identityChanged) endpoints.ForgetPeer(previous!);
        if (previous is null || reconnect || identityChanged || previous.Enabled != copy.Enabled ||
            previous.RestrictToLocalSubnet != copy.RestrictToLocalSubnet)
        {
            await RestartLinkAsync(link).ConfigureAwait(false);
            return true;
        }
        if (previous.Permissions != copy.Permissions) permissionsChanged(copy.Id, copy.Permissions);
        lock (Sync)
        {
            // A peer that gained a usable port starts dialling now.
            if (link.Dialing is null) StartDialing(link);
        }
        endpoints.RequestRetry(copy);
        return true;
    }

    internal async Task RemovePeerAsync(Guid peerId)
    {
        PeerLink<TSession>? link;
        lock (Sync)
        {
            if (!links.Remove(peerId, out link)) return;
            link.Dialing?.Cancel();
            link.Dialing = null;
        }
        await CloseSessionAsync(link, TransportStatus.Stopped, "设备已移除").ConfigureAwait(false);
        endpoints.ForgetPeer(link.Settings);
    }

    internal async Task ReconnectAllAsync()
    {
        var all = CurrentLinks();
        await Task.WhenAll(all.Select(link => CloseSessionAsync(link, TransportStatus.Reconnecting, "正在重新连接"))).ConfigureAwait(false);
        foreach (var link in all) endpoints.RequestRetry(link.Settings);
    }

    /// <summary>The device key ids of the peers whose session isPaid passes.</summary>
    internal IReadOnlyCollection<string> AuthorizedDeviceKeyIds(Func<TSession, bool> isPaid) =>
        CurrentSessions().Where(isPaid).Select(session => session.LicenseLease!.RemoteDeviceKeyId)
            .OfType<string>().Distinct(StringComparer.Ordinal).ToArray();

    internal async Task CloseSessionAsync(PeerLink<TSession> link, TransportStatus status, string description)
    {
        TSession? session;
        lock (Sync)
        {
            session = link.Session;
            if (session is null) return;
            link.Session = null;
            link.Idle.TrySetResult();
        }
        PeerDisconnected?.Invoke(link.Settings.Id);
        Report(new(link.Settings.Id, status, description));
        await EndAsync(session).ConfigureAwait(false);
    }

    /// <summary>
    /// Stops listening and dialling for good and closes every session, reporting each as stopped
    /// with the description.
    /// </summary>
    internal async Task StopAsync(string description)
    {
        TcpListener? server;
        lock (Sync)
        {
            if (disposed) return;
            server = listener;
            listener = null;
        }
        Lifetime.Cancel();
        server?.Stop();
        await Task.WhenAll(CurrentLinks().Select(link => CloseSessionAsync(link, TransportStatus.Stopped, description))).ConfigureAwait(false);
    }

    /// <summary>
    /// Stops the listener and every dial, then ends the sessions without reporting them. Later
    /// calls return at once.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        PeerLink<TSession>[] all;
        TcpListener? server;
        lock (Sync)
        {
            if (disposed) return;
            disposed = true;
            all = links.Values.ToArray();
            server = listener;
        }
        Lifetime.Cancel();
        server?.Stop();
        foreach (var link in all)
        {
            TSession? session;
            lock (Sync)
            {
                session = link.Session;
                link.Session = null;
                link.Idle.TrySetResult();
            }
            if (session is not null) await EndAsync(session).ConfigureAwait(false);
        }
        Task[] pending;
        lock (Sync) pending = running.ToArray();
        await Task.WhenAll(pending).ConfigureAwait(false);
        Lifetime.Dispose();
    }

    internal bool IsPreferred(TSession session) =>
        session.IsOutbound == (settings.DeviceId.CompareTo(session.RemoteDeviceId) < 0);

    internal void Track(Task task)
    {
        lock (Sync)
        {
            running.RemoveAll(item => item.IsCompleted);
            running.Add(task);
        }
    }

    internal void Report(PeerStatusUpdate update) => StatusChanged?.Invoke(update);

    /// <summary>Disposal rethrows how the session ended (a read timeout, say), which is handled elsewhere.</summary>
    internal static async Task EndAsync(TSession session)
    {
        try { await session.DisposeAsync().ConfigureAwait(false); }
        catch (Exception exception) when (exception is not OutOfMemoryException) { }
    }

    private async Task AcceptLoopAsync(TcpListener server, CancellationToken token)
    {
        while (true)
        {
            TcpClient client;
            try
            {
                client = await server.AcceptTcpClientAsync(token).ConfigureAwait(false);
            }
            catch (Exception) when (token.IsCancellationRequested)
            {
                return;
            }
            catch (SocketException exception)
            {
                Report(PeerStatusUpdate.FromFailure(null, TransportStatus.Failed, exception, $"{portName}端口停止接受连接：") with
                {
                    FailureOrigin = TransportFailureOrigin.Listener
                });
                return;
            }
            Track(HandleInboundAsync(client, token));
        }
    }

    private async Task HandleInboundAsync(TcpClient client, CancellationToken token)
    {
        using (client)
        {
            // A refused or broken inbound handshake ends here; failures of a known peer were
            // already reported.
            try { await RunConnectionAsync(client, null, token).ConfigureAwait(false); }
            catch (Exception exception) when (exception is not OutOfMemoryException) { }
        }
    }

    private void StartDialing(PeerLink<TSession> link)
    {
        if (!started || disposed || Lifetime.IsCancellationRequested || !IsPinned(link.Settings) || dialPort(link.Settings) is < 1 or > 65535) return;
        var dialing = CancellationTokenSource.CreateLinkedTokenSource(Lifetime.Token);
        link.Dialing = dialing;
        Track(DialLoopAsync(link, dialing));
    }

    /// <summary>
    /// Dials while the peer has no session, through the endpoint resolver's candidates. Failed
    /// attempts back off from 1 to 30 seconds, cut short when the peer's endpoint changes.
    /// </summary>
    private async Task DialLoopAsync(PeerLink<TSession> link, CancellationTokenSource dialing)
    {
        var token = dialing.Token;
        var attempt = 0;
        try
        {
            while (true)
            {
                Task idle;
                lock (Sync) idle = link.Idle.Task;
                if (!idle.IsCompleted)
                {
                    await idle.WaitAsync(token).ConfigureAwait(false);
                    attempt = 0;
                    continue;
                }
                var peer = link.Settings;
                if (attempt == 0 && settings.DeviceId.CompareTo(peer.RemoteDeviceId!.Value) > 0)
                {
                    await Task.Delay(DialYield, token).ConfigureAwait(false);
                    lock (Sync)
                    {
                        if (link.Session is not null) continue;
                    }
                }
                var revision = endpoints.GetRevision(peer);
                Report(new(peer.Id, attempt == 0 ? TransportStatus.Connecting : TransportStatus.Reconnecting, "正在连接……"));
                try
                {
                    await DialAsync(link, peer, attempt, token).ConfigureAwait(false);
                    attempt = 0;
                }
                catch (Exception exception) when (!token.IsCancellationRequested)
                {
                    Report(PeerStatusUpdate.FromFailure(peer.Id, TransportStatus.Failed, exception) with
                    {
                        FailureOrigin = TransportFailureOrigin.Connection
                    });
                    attempt++;
                }
                var delay = TimeSpan.FromSeconds(Math.Min(30, 1 << Math.Clamp(attempt - 1, 0, 5)));
                await endpoints.WaitForChangeAsync(peer, revision, delay, token).ConfigureAwait(false);
            }
        }
        catch (Exception) when (token.IsCancellationRequested)
        {
        }
        finally
        {
            lock (Sync)
            {
                if (link.Dialing == dialing) link.Dialing = null;
            }
            dialing.Dispose();
        }
    }

    private async Task DialAsync(PeerLink<TSession> link, PeerSettings peer, int attempt, CancellationToken token)
    {
        var port = dialPort(peer);
        using var client = await endpoints.ConnectAsync(peer, port, attempt, token).ConfigureAwait(false);
        try
        {
            await RunConnectionAsync(client, link, token).ConfigureAwait(false);
        }
        catch (AuthenticationException)
        {
            // Another device answered at this address, so the resolver prefers other candidates.
            endpoints.RecordHandshakeFailure(peer, port, RemoteAddress(client));
            throw;
        }
    }

    private async Task RunConnectionAsync(TcpClient client, PeerLink<TSession>? dialed, CancellationToken token)
    {
        if (await EstablishAsync(client, dialed, token).ConfigureAwait(false) is not { } established) return;
        var (link, session, announce) = established;
        Exception? failure = null;
        try
        {
            announce();
            await session.RunAsync().ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            failure = exception;
        }
        bool current;
        lock (Sync)
        {
            // A session closed or replaced on purpose was already taken off the link.
            current = link.Session == session;
            if (current)
            {
                link.Session = null;
                link.Idle.TrySetResult();
            }
        }
        await EndAsync(session).ConfigureAwait(false);
        if (!current) return;
        PeerDisconnected?.Invoke(link.Settings.Id);
        Report(failure is null || Lifetime.IsCancellationRequested
            ? new(link.Settings.Id, TransportStatus.Disconnected, "连接已断开")
            : PeerStatusUpdate.FromFailure(link.Settings.Id, TransportStatus.Disconnected, failure, "连接中断：") with
            {
                FailureOrigin = TransportFailureOrigin.Connection
            });
    }

    /// <summary>
    /// Runs every handshake stage on a new connection. Returns the registered session with the
    /// announcement of it, or null when the connection was taken by AcceptUnknownAsync or lost to
    /// the peer's other connection.
    /// </summary>
    private async Task<(PeerLink<TSession> Link, TSession Session, Action Announce)?> EstablishAsync(TcpClient client,
        PeerLink<TSession>? dialed, CancellationToken token)
    {
        client.NoDelay = true;
        var address = RemoteAddress(client);
        using var handshake = CancellationTokenSource.CreateLinkedTokenSource(token);
        handshake.CancelAfter(HandshakeTimeout);
        var stream = await PeerTls.AuthenticateAsync(client.GetStream(), identity, asClient: dialed is not null, handshake.Token)
            .ConfigureAwait(false);
        var link = dialed;
        TSession? session = null;
        try
        {
            var fingerprint = PeerTls.GetRemoteFingerprint(stream);
            // A dialled peer's certificate is checked before anything is sent to it.
            if (dialed is not null) PeerTls.RequirePinned(dialed.Settings, fingerprint, null);
            var hello = await factory.ExchangeHelloAsync(stream, handshake.Token).ConfigureAwait(false);
            if (dialed is null)
            {
                PeerLink<TSession>? known;
                lock (Sync) known = links.Values.FirstOrDefault(candidate => candidate.Settings.RemoteDeviceId == hello.RemoteDeviceId);
                if (known is null)
                {
                    await factory.AcceptUnknownAsync(stream, fingerprint, hello.RemoteDeviceId, address, handshake.Token, token)
                        .ConfigureAwait(false);
                    return null;
                }
                if (!known.Settings.Enabled) throw new AuthenticationException("该设备已停用，已拒绝连接。");
                link = known;
            }
            var peer = link!.Settings;
            PeerTls.RequirePinned(peer, fingerprint, hello.RemoteDeviceId);
            var lease = await LicensePeerHandshake.ExchangeAsync(
                stream, license, settings.DeviceId, hello.RemoteDeviceId, licenseChannel, handshake.Token).ConfigureAwait(false);
            var (opened, announce) = await factory.OpenSessionAsync(link, peer, stream, hello, lease, fingerprint, address,
                dialed is not null, handshake.Token).ConfigureAwait(false);
            session = opened;
            TSession? replaced;
            bool accepted;
            lock (Sync)
            {
                replaced = link.Session;
                // Both sides keep the connection dialled by the device with the lower id, so a
                // simultaneous dial settles on one connection.
                accepted = !disposed && links.TryGetValue(peer.Id, out var current) && current == link && link.Settings == peer &&
                    !(replaced is not null && IsPreferred(replaced) && !IsPreferred(session));
                if (accepted)
                {
                    link.Session = session;
                    if (replaced is null) link.Idle = new(TaskCreationOptions.RunContinuationsAsynchronously);
                }
            }
            if (!accepted)
            {
                await EndAsync(session).ConfigureAwait(false);
                return null;
            }
            if (replaced is not null) await EndAsync(replaced).ConfigureAwait(false);
            return (link, session, announce);
        }
        catch (Exception exception) when (dialed is null && link is not null && !token.IsCancellationRequested)
        {
            Report(PeerStatusUpdate.FromFailure(link.Settings.Id, TransportStatus.Failed, exception) with
            {
                FailureOrigin = TransportFailureOrigin.Connection
            });
            throw;
        }
        finally
        {
            // A session owns the stream; without one it is closed here.
            if (session is null) await stream.DisposeAsync().ConfigureAwait(false);
        }
    }

    private async Task RestartLinkAsync(PeerLink<TSession> link)
    {
        lock (Sync)
        {
            link.Dialing?.Cancel();
            link.Dialing = null;
        }
        await CloseSessionAsync(link, IsPinned(link.Settings) ? TransportStatus.Reconnecting : TransportStatus.Stopped,
            "设备设置已变更").ConfigureAwait(false);
        lock (Sync)
        {
            if (links.TryGetValue(link.Settings.Id, out var current) && current == link && link.Dialing is null) StartDialing(link);
        }
    }

    internal static bool IsPinned(PeerSettings peer) =>
        peer.Enabled && peer.RemoteDeviceId is { } id && id != Guid.Empty &&
        peer.RemoteCertificateFingerprint is { Length: 64 } fingerprint && fingerprint.All(Uri.IsHexDigit);

    private bool Conflicts(PeerSettings peer) => links.Values.Any(link => link.Settings.Id != peer.Id &&
        (peer.RemoteDeviceId is { } id && link.Settings.RemoteDeviceId == id ||
         !string.IsNullOrEmpty(peer.RemoteCertificateFingerprint) &&
         string.Equals(link.Settings.RemoteCertificateFingerprint, peer.RemoteCertificateFingerprint, StringComparison.OrdinalIgnoreCase)));

    internal static IPAddress RemoteAddress(TcpClient client)
    {
        var address = ((IPEndPoint)client.Client.RemoteEndPoint!).Address;
        return address.IsIPv4MappedToIPv6 ? address.MapToIPv4() : address;
    }
}
