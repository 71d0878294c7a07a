using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text;
using ZalroLia.Core.Configuration;
using ZalroLia.Core.Licensing;
using ZalroLia.Core.Networking;
using ZalroLia.Core.Protocol;
using ZalroLia.Core.Security;

namespace ZalroLia.Core.Transport;

/// <summary>
/// The input channel to every paired peer: it listens on the settings' port and dials each enabled,
/// pinned peer. Each connection runs mutual TLS with the device certificate, the pin check, the
/// protocol handshake, the licence exchange and the capability exchange, then one PeerSession per
/// peer. Management frames always pass; everything else only while both sides' leases allow paid
/// features, so an unlicensed pair stays connected for management only.
/// </summary>
public sealed class MultiPeerTransportHub : IMultiPeerInputTransport, IAsyncDisposable
{
    private const string LicenseChannel = "input";
    private static readonly TimeSpan HandshakeTimeout = TimeSpan.FromSeconds(10);
    /// <summary>
    /// The device with the higher id waits this long before dialling an idle peer, so the lower
    /// id's dial usually lands first and both rarely open a connection at once.
    /// </summary>
    private static readonly TimeSpan DialYield = TimeSpan.FromSeconds(2);

    private readonly AppSettings settings;
    private readonly CertificateIdentity identity;
    private readonly bool protectedTrustAuthority;
    private readonly ISelfTrialLicenseService? license;
    private readonly ILicenseRevocationService? revocations;
    private readonly PeerEndpointResolver endpoints;
    private readonly CancellationTokenSource lifetime = new();
    private readonly object sync = new();
    private readonly Dictionary<Guid, PeerLink> links = [];
    private readonly List<Task> running = [];
    private TcpListener? listener;
    private long sequence;
    private bool started;
    private bool disposed;
    private bool paidLocked;

    /// <summary>
    /// With protectedTrustAuthority the caller's settings are trusted to pin peers, so shared-code
    /// pairing may enrol new ones through PersistEnrollmentAsync; without it the hub enrols none.
    /// The licence service also relays revocation lists when it offers them.
    /// </summary>
    public MultiPeerTransportHub(
        AppSettings settings,
        CertificateIdentity identity,
        bool protectedTrustAuthority = false,
        ISelfTrialLicenseService? license = null,
        PeerEndpointResolver? endpointResolver = null)
    {
        this.settings = settings;
        this.identity = identity;
        this.protectedTrustAuthority = protectedTrustAuthority;
        this.license = license;
        revocations = license as ILicenseRevocationService;
        endpoints = endpointResolver ?? new PeerEndpointResolver();
        foreach (var peer in settings.Peers)
        {
            // A peer that repeats another's id, device id or fingerprint is left out.
            var copy = Copy(peer);
            if (!links.ContainsKey(copy.Id) && !Conflicts(copy)) links.Add(copy.Id, new PeerLink(copy));
        }
    }

    public event Action<PeerStatusUpdate>? StatusChanged;

    public event Action<Guid, TimeSpan>? PeerLatencyMeasured;

    public event Action<AuthenticatedPeerEndpoint>? PeerEndpointAuthenticated;

    /// <summary>Peer id, the peer's device name and the address text it was authenticated at.</summary>
    public event Action<Guid, string, string>? PeerMetadataReceived;

    public event Action<Guid, InputMessage>? MessageReceived;

    public event Action<Guid>? PeerDisconnected;

    public Func<AuthenticatedPeerEnrollment, CancellationToken, Task>? PersistEnrollmentAsync { get; set; }

    public IReadOnlyCollection<Guid> ConnectedPeerIds
    {
        get { lock (sync) return links.Values.Where(link => link.Session is not null).Select(link => link.Settings.Id).ToArray(); }
    }

    public void Start()
    {
        lock (sync)
        {
            if (started || disposed) return;
            started = true;
        }
        if (revocations is not null) revocations.RevocationsChanged += RelayRevocations;
        try
        {
            var server = TcpListener.Create(settings.Port);
            server.Start();
            lock (sync) listener = server;
            Report(new(null, TransportStatus.Listening, $"正在端口 {settings.Port} 等待已配对设备连接")
            {
                FailureOrigin = TransportFailureOrigin.Listener
            });
            Track(AcceptLoopAsync(server, lifetime.Token));
        }
        catch (SocketException exception)
        {
            // Dialling out still works without the listener.
            Report(PeerStatusUpdate.FromFailure(null, TransportStatus.Failed, exception, "输入端口无法监听：") with
            {
                FailureOrigin = TransportFailureOrigin.Listener
            });
        }
        lock (sync)
        {
            foreach (var link in links.Values) StartDialing(link);
        }
    }

    public bool IsConnected(Guid peerId) => GetSession(peerId) is not null;

    public long NextSequence() => Interlocked.Increment(ref sequence);

    public bool TrySendReliable(Guid peerId, InputMessage message) =>
        GetSession(peerId)?.TrySendReliable(message) == true;

    public void SendMouseMoveLatest(Guid peerId, InputMessage message) =>
        GetSession(peerId)?.SendMouseMoveLatest(message);

    public bool IsPaidSessionActive(Guid peerId) => GetSession(peerId) is { } session && IsPaid(session);

    public Guid GetPaidSessionToken(Guid peerId) =>
        GetSession(peerId) is { } session && IsPaid(session) ? session.LicenseLease!.SessionToken : Guid.Empty;

    public bool CanReceiveLicensedMessage(Guid peerId, InputMessage message, Guid licenseSession)
    {
        var session = GetSession(peerId);
        if (session is null || licenseSession != Guid.Empty && session.LicenseLease?.SessionToken != licenseSession) return false;
        return IsManagement(message.Kind) || IsPaid(session);
    }

    public bool CanSendInputToPeer(Guid peerId) =>
        GetLink(peerId) is { Session: { } session } link && IsPaid(session) &&
        link.RemotePermissions.HasFlag(PeerPermissions.ReceiveControl);

    public bool HasRemotePermission(Guid peerId, PeerPermissions permission) =>
        GetLink(peerId) is { Session: not null } link && (link.RemotePermissions & permission) == permission;

    public bool SupportsAnchoredPointer(Guid peerId) => GetSession(peerId)?.SupportsAnchoredPointer == true;

    public void AbortInputSession(Guid peerId, Guid session)
    {
        if (GetLink(peerId) is { Session: { } current } link && current.LicenseLease?.SessionToken == session)
            _ = CloseSessionAsync(link, TransportStatus.Reconnecting, "输入会话积压，正在重新连接");
    }

    /// <summary>The device key ids of the peers with a paid session now.</summary>
    public IReadOnlyCollection<string> GetAuthorizedDeviceKeyIds() =>
        CurrentSessions().Where(IsPaid).Select(session => session.LicenseLease!.RemoteDeviceKeyId)
            .OfType<string>().Distinct(StringComparer.Ordinal).ToArray();

    /// <summary>
    /// For a licence that may no longer operate: paid features stay off on this hub from now on.
    /// Queued paid input is dropped, and sessions that were paid are closed so both sides wind
    /// input down; they come back as management connections.
    /// </summary>
    public async Task LockPaidSessionsAsync()
    {
        PeerLink[] paid;
        lock (sync)
        {
            paid = links.Values.Where(link => link.Session is { } session && IsPaid(session)).ToArray();
            paidLocked = true;
        }
        foreach (var session in CurrentSessions()) session.RemoveDisallowedOutbound();
        await Task.WhenAll(paid.Select(link =>
            CloseSessionAsync(link, TransportStatus.Reconnecting, "商业授权已锁定，正在重建管理连接"))).ConfigureAwait(false);
    }

    /// <summary>
    /// False when another peer already holds the device id or fingerprint. A change of pins,
    /// enabled state or subnet rule (or reconnect) rebuilds the peer's connection; other changes
    /// apply to the next dial, and new permissions are announced to the peer at once.
    /// </summary>
    public async Task<bool> UpsertPeerAsync(PeerSettings peer, bool reconnect)
    {
        ArgumentNullException.ThrowIfNull(peer);
        var copy = Copy(peer);
        PeerLink? link;
        PeerSettings? previous = null;
        lock (sync)
        {
            if (Conflicts(copy)) return false;
            if (links.TryGetValue(copy.Id, out link))
            {
                previous = link.Settings;
                link.Settings = copy;
            }
            else
            {
                links.Add(copy.Id, link = new PeerLink(copy));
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
        if (previous.Permissions != copy.Permissions) UpdatePeerPermissions(copy.Id, copy.Permissions);
        lock (sync)
        {
            // A peer that gained a usable port starts dialling now.
            if (link.Dialing is null) StartDialing(link);
        }
        endpoints.RequestRetry(copy);
        return true;
    }

    public async Task RemovePeerAsync(Guid peerId)
    {
        PeerLink? link;
        lock (sync)
        {
            if (!links.Remove(peerId, out link)) return;
            link.Dialing?.Cancel();
            link.Dialing = null;
        }
        await CloseSessionAsync(link, TransportStatus.Stopped, "设备已移除").ConfigureAwait(false);
        endpoints.ForgetPeer(link.Settings);
    }

    /// <summary>Takes the peers' new records without dropping their connections.</summary>
    public async Task UpdatePeersAsync(IEnumerable<PeerSettings> peers)
    {
        foreach (var peer in peers) await UpsertPeerAsync(peer, reconnect: false).ConfigureAwait(false);
    }

    /// <summary>Applies the grant at once: disallowed queued input is dropped and the peer is told.</summary>
    public void UpdatePeerPermissions(Guid peerId, PeerPermissions permissions)
    {
        PeerSession? session;
        lock (sync)
        {
            if (!links.TryGetValue(peerId, out var link)) return;
            link.Settings.Permissions = permissions;
            session = link.Session;
        }
        session?.RemoveDisallowedOutbound();
        session?.TrySendReliable(InputMessage.PeerCapabilities(0, permissions & PeerPermissions.All));
    }

    public async Task ReconnectAllAsync()
    {
        PeerLink[] all;
        lock (sync) all = links.Values.ToArray();
        await Task.WhenAll(all.Select(link => CloseSessionAsync(link, TransportStatus.Reconnecting, "正在重新连接"))).ConfigureAwait(false);
        foreach (var link in all) endpoints.RequestRetry(link.Settings);
    }

    /// <summary>
    /// Records the address (literal only) and ports a peer was authenticated at, for later dials.
    /// A live session stays as it is. False for an unknown peer or an invalid address or port.
    /// </summary>
    public Task<bool> TrySwitchEndpointAsync(Guid peerId, string host, int port, int dataPort)
    {
        if (!IPAddress.TryParse(host, out _) || port is < 1 or > 65535) return Task.FromResult(false);
        lock (sync)
        {
            if (!links.TryGetValue(peerId, out var link)) return Task.FromResult(false);
            link.Settings.LastKnownAddress = host;
            link.Settings.Port = port;
            link.Settings.DataPort = dataPort;
            if (link.Session is null) endpoints.RequestRetry(link.Settings);
        }
        return Task.FromResult(true);
    }

    /// <summary>
    /// Probes an unpaired device with the shared pairing code. When both prove the same code, the
    /// device's id and certificate fingerprint are handed to PersistEnrollmentAsync. Never throws.
    /// </summary>
    public async Task<bool> TryPairAsync(IPAddress address, int port, string sharedPairingCode, CancellationToken token)
    {
        try
        {
            if (!CanEnroll(sharedPairingCode, out var persist)) return false;
            using var handshake = CancellationTokenSource.CreateLinkedTokenSource(token, lifetime.Token);
            handshake.CancelAfter(HandshakeTimeout);
            using var client = await NetworkEndpointPolicy.ConnectAsync(address.ToString(), port, restrictToLocalSubnet: true, handshake.Token)
                .ConfigureAwait(false);
            await using var stream = await PeerTls.AuthenticateAsync(client.GetStream(), identity, asClient: true, handshake.Token)
                .ConfigureAwait(false);
            var fingerprint = PeerTls.GetRemoteFingerprint(stream);
            var hello = await ExchangeHelloAsync(stream, handshake.Token).ConfigureAwait(false);
            await ExchangePairingProofAsync(stream, sharedPairingCode, initiator: true, hello.RemoteDeviceId, fingerprint, handshake.Token)
                .ConfigureAwait(false);
            await EnrollAsync(persist, hello.RemoteDeviceId, address, fingerprint, token).ConfigureAwait(false);
            return true;
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            return false;
        }
    }

    public async ValueTask DisposeAsync()
    {
        PeerLink[] all;
        TcpListener? server;
        lock (sync)
        {
            if (disposed) return;
            disposed = true;
            all = links.Values.ToArray();
            server = listener;
        }
        if (revocations is not null) revocations.RevocationsChanged -= RelayRevocations;
        lifetime.Cancel();
        server?.Stop();
        foreach (var link in all)
        {
            PeerSession? session;
            lock (sync)
            {
                session = link.Session;
                link.Session = null;
                link.Idle.TrySetResult();
            }
            if (session is not null) await EndAsync(session).ConfigureAwait(false);
        }
        Task[] pending;
        lock (sync) pending = running.ToArray();
        await Task.WhenAll(pending).ConfigureAwait(false);
        lifetime.Dispose();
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
                Report(PeerStatusUpdate.FromFailure(null, TransportStatus.Failed, exception, "输入端口停止接受连接：") with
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

    private void StartDialing(PeerLink link)
    {
        if (!started || disposed || !IsPinned(link.Settings) || link.Settings.Port is < 1 or > 65535) return;
        var dialing = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        link.Dialing = dialing;
        Track(DialLoopAsync(link, dialing));
    }

    /// <summary>
    /// Dials while the peer has no session, through the endpoint resolver's candidates. Failed
    /// attempts back off from 1 to 30 seconds, cut short when the peer's endpoint changes.
    /// </summary>
    private async Task DialLoopAsync(PeerLink link, CancellationTokenSource dialing)
    {
        var token = dialing.Token;
        var attempt = 0;
        try
        {
            while (true)
            {
                Task idle;
                lock (sync) idle = link.Idle.Task;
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
                    lock (sync)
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
            lock (sync)
            {
                if (link.Dialing == dialing) link.Dialing = null;
            }
            dialing.Dispose();
        }
    }

    private async Task DialAsync(PeerLink link, PeerSettings peer, int attempt, CancellationToken token)
    {
        using var client = await endpoints.ConnectAsync(peer, peer.Port, attempt, token).ConfigureAwait(false);
        try
        {
            await RunConnectionAsync(client, link, token).ConfigureAwait(false);
        }
        catch (AuthenticationException)
        {
            // Another device answered at this address, so the resolver prefers other candidates.
            endpoints.RecordHandshakeFailure(peer, peer.Port, RemoteAddress(client));
            throw;
        }
    }

    private async Task RunConnectionAsync(TcpClient client, PeerLink? dialed, CancellationToken token)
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
        lock (sync)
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
        Report(failure is null || lifetime.IsCancellationRequested
            ? new(link.Settings.Id, TransportStatus.Disconnected, "连接已断开")
            : PeerStatusUpdate.FromFailure(link.Settings.Id, TransportStatus.Disconnected, failure, "连接中断：") with
            {
                FailureOrigin = TransportFailureOrigin.Connection
            });
    }

    /// <summary>
    /// Runs every handshake stage on a new connection. Returns the registered session with the
    /// announcement of it, or null when the connection was a shared-code pairing or lost to the
    /// peer's other connection.
    /// </summary>
    private async Task<(PeerLink Link, PeerSession Session, Action Announce)?> EstablishAsync(TcpClient client, PeerLink? dialed, CancellationToken token)
    {
        client.NoDelay = true;
        var address = RemoteAddress(client);
        using var handshake = CancellationTokenSource.CreateLinkedTokenSource(token);
        handshake.CancelAfter(HandshakeTimeout);
        var stream = await PeerTls.AuthenticateAsync(client.GetStream(), identity, asClient: dialed is not null, handshake.Token)
            .ConfigureAwait(false);
        PeerLink? link = dialed;
        PeerSession? session = null;
        try
        {
            var fingerprint = PeerTls.GetRemoteFingerprint(stream);
            // A dialled peer's certificate is checked before anything is sent to it.
            if (dialed is not null) PeerTls.RequirePinned(dialed.Settings, fingerprint, null);
            var hello = await ExchangeHelloAsync(stream, handshake.Token).ConfigureAwait(false);
            if (dialed is null)
            {
                PeerLink? known;
                lock (sync) known = links.Values.FirstOrDefault(candidate => candidate.Settings.RemoteDeviceId == hello.RemoteDeviceId);
                if (known is null)
                {
                    await AcceptPairingAsync(stream, fingerprint, hello.RemoteDeviceId, address, handshake.Token, token).ConfigureAwait(false);
                    return null;
                }
                if (!known.Settings.Enabled) throw new AuthenticationException("该设备已停用，已拒绝连接。");
                link = known;
            }
            var peer = link!.Settings;
            PeerTls.RequirePinned(peer, fingerprint, hello.RemoteDeviceId);
            var lease = await LicensePeerHandshake.ExchangeAsync(
                stream, license, settings.DeviceId, hello.RemoteDeviceId, LicenseChannel, handshake.Token).ConfigureAwait(false);
            var capabilities = await PeerProtocolHandshake.ExchangeCapabilitiesAsync(stream, peer.Permissions, settings.DeviceName,
                hello.LastRemoteSequence, NextSequence, handshake.Token, hello.SupportsHostNameMetadata).ConfigureAwait(false);
            var endpoint = endpoints.RecordAuthenticated(peer, hello.RemoteDeviceId, fingerprint, capabilities.RemoteHostName, address);
            session = new PeerSession(peer.Id, hello.RemoteDeviceId, dialed is not null, stream,
                capabilities.LastRemoteSequence, NextSequence, lifetime.Token)
            {
                LicenseLease = lease,
                SupportsAnchoredPointer = capabilities.SupportsAnchoredPointer,
                SupportsRevocationRelay = hello.SupportsRevocationRelay
            };
            Attach(link, session);
            PeerSession? replaced;
            bool accepted;
            lock (sync)
            {
                replaced = link.Session;
                // Both sides keep the connection dialled by the device with the lower id, so a
                // simultaneous dial settles on one connection.
                accepted = !disposed && links.TryGetValue(peer.Id, out var current) && current == link && link.Settings == peer &&
                    !(replaced is not null && IsPreferred(replaced) && !IsPreferred(session));
                if (accepted)
                {
                    link.Session = session;
                    link.RemotePermissions = capabilities.RemotePermissions;
                    if (replaced is null) link.Idle = new(TaskCreationOptions.RunContinuationsAsynchronously);
                }
            }
            if (!accepted)
            {
                await EndAsync(session).ConfigureAwait(false);
                return null;
            }
            if (replaced is not null) await EndAsync(replaced).ConfigureAwait(false);
            var registered = session;
            return (link, registered, () =>
            {
                if (revocations?.GetRevocations() is { } catalog) registered.TrySendRevocations(catalog);
                PeerEndpointAuthenticated?.Invoke(endpoint);
                PeerMetadataReceived?.Invoke(peer.Id, capabilities.RemoteDeviceName, address.ToString());
                Report(new(peer.Id, TransportStatus.Connected,
                    IsPaid(registered) ? "已连接" : "已连接；双方授权未同时有效，仅保持设备管理连接"));
            });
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

    private Task<PeerHandshakeResult> ExchangeHelloAsync(SslStream stream, CancellationToken token) =>
        PeerProtocolHandshake.ExchangeAsync(stream, settings.DeviceId, NextSequence, token,
            revocations is null ? 0 : PeerProtocolHandshake.RevocationRelayExtension);

    /// <summary>
    /// Outbound frames are filtered when written: management always, anything else only in a paid
    /// session, and key and pointer input only while the peer lets this device control it.
    /// </summary>
    private void Attach(PeerLink link, PeerSession session)
    {
        session.OutboundAllowed = message => IsManagement(message.Kind) || IsPaid(session) &&
            (!IsKeyOrPointer(message.Kind) || link.RemotePermissions.HasFlag(PeerPermissions.ReceiveControl));
        session.MessageReceived += message => OnSessionMessage(link, session, message);
        session.LatencyMeasured += latency => PeerLatencyMeasured?.Invoke(link.Settings.Id, latency);
        session.LicenseLost += session.RemoveDisallowedOutbound;
        if (revocations is not null) session.RevocationsReceived += envelope => ApplyRelayedRevocations(session, envelope);
    }

    /// <summary>
    /// A capability frame updates what the peer grants and is passed on. Other frames pass only in
    /// a paid session, and key and pointer input only while this device lets the peer control it.
    /// </summary>
    private void OnSessionMessage(PeerLink link, PeerSession session, InputMessage message)
    {
        if (link.Session != session) return;
        if (message.Kind == MessageKind.PeerCapabilities)
        {
            if (!message.TryGetPeerCapabilities(out var granted)) return;
            link.RemotePermissions = granted;
            session.RemoveDisallowedOutbound();
        }
        else if (!IsPaid(session) ||
                 IsKeyOrPointer(message.Kind) && !link.Settings.Permissions.HasFlag(PeerPermissions.ReceiveControl))
        {
            return;
        }
        MessageReceived?.Invoke(link.Settings.Id, message);
    }

    /// <summary>The catalog is noted on its session first, so the relay that follows skips its sender.</summary>
    private void ApplyRelayedRevocations(PeerSession session, string envelope)
    {
        session.NoteReceivedRevocations(LicenseRevocationProtocol.Verify(envelope, license!.Verifier));
        revocations!.ApplyRevocations(envelope);
    }

    private void RelayRevocations()
    {
        if (revocations?.GetRevocations() is not { } catalog) return;
        foreach (var session in CurrentSessions()) session.TrySendRevocations(catalog);
    }

    private async Task RestartLinkAsync(PeerLink link)
    {
        lock (sync)
        {
            link.Dialing?.Cancel();
            link.Dialing = null;
        }
        await CloseSessionAsync(link, IsPinned(link.Settings) ? TransportStatus.Reconnecting : TransportStatus.Stopped,
            "设备设置已变更").ConfigureAwait(false);
        lock (sync)
        {
            if (links.TryGetValue(link.Settings.Id, out var current) && current == link && link.Dialing is null) StartDialing(link);
        }
    }

    private async Task CloseSessionAsync(PeerLink link, TransportStatus status, string description)
    {
        PeerSession? session;
        lock (sync)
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

    /// <summary>Disposal rethrows how the session ended (a read timeout, say), which is handled elsewhere.</summary>
    private static async Task EndAsync(PeerSession session)
    {
        try { await session.DisposeAsync().ConfigureAwait(false); }
        catch (Exception exception) when (exception is not OutOfMemoryException) { }
    }

    private async Task AcceptPairingAsync(SslStream stream, string fingerprint, Guid remoteDeviceId, IPAddress address,
        CancellationToken handshake, CancellationToken token)
    {
        if (!CanEnroll(settings.PairingCode, out var persist)) throw new AuthenticationException("未配对的设备，已拒绝连接。");
        await ExchangePairingProofAsync(stream, settings.PairingCode, initiator: false, remoteDeviceId, fingerprint, handshake)
            .ConfigureAwait(false);
        await EnrollAsync(persist, remoteDeviceId, address, fingerprint, token).ConfigureAwait(false);
    }

    private bool CanEnroll(string code, [NotNullWhen(true)] out Func<AuthenticatedPeerEnrollment, CancellationToken, Task>? persist)
    {
        persist = PersistEnrollmentAsync;
        return protectedTrustAuthority && persist is not null && !string.IsNullOrWhiteSpace(code);
    }

    private Task EnrollAsync(Func<AuthenticatedPeerEnrollment, CancellationToken, Task> persist, Guid deviceId, IPAddress address,
        string fingerprint, CancellationToken token)
    {
        Guid peerId;
        lock (sync) peerId = links.Values.FirstOrDefault(link => link.Settings.RemoteDeviceId == deviceId)?.Settings.Id ?? Guid.NewGuid();
        return persist(new AuthenticatedPeerEnrollment(peerId, deviceId, address, fingerprint), token);
    }

    /// <summary>
    /// Each side proves the shared pairing code with an HMAC over both device ids and both
    /// certificate fingerprints, tagged with its role, so a proof holds only for this TLS pair and
    /// cannot be reflected back. Both send first, then check the other's proof.
    /// </summary>
    private async Task ExchangePairingProofAsync(SslStream stream, string code, bool initiator, Guid remoteDeviceId,
        string remoteFingerprint, CancellationToken token)
    {
        var (clientId, serverId) = initiator ? (settings.DeviceId, remoteDeviceId) : (remoteDeviceId, settings.DeviceId);
        var (clientFingerprint, serverFingerprint) = initiator ? (identity.Fingerprint, remoteFingerprint) : (remoteFingerprint, identity.Fingerprint);
        byte[] Proof(string role) => HMACSHA256.HashData(Encoding.UTF8.GetBytes(code), Encoding.UTF8.GetBytes(string.Join('\0',
            "ZalroLia/shared-code-pairing/v1", role, clientId, serverId, clientFingerprint, serverFingerprint)));
        await stream.WriteAsync(Proof(initiator ? "client" : "server"), token).ConfigureAwait(false);
        await stream.FlushAsync(token).ConfigureAwait(false);
        var received = new byte[32];
        await stream.ReadExactlyAsync(received, token).ConfigureAwait(false);
        if (!CryptographicOperations.FixedTimeEquals(received, Proof(initiator ? "server" : "client")))
            throw new AuthenticationException("共享配对码不一致，已拒绝自动配对。");
    }

    private bool IsPaid(PeerSession session) => !paidLocked && session.LicenseLease?.CanUsePaidFeatures() == true;

    private bool IsPreferred(PeerSession session) =>
        session.IsOutbound == (settings.DeviceId.CompareTo(session.RemoteDeviceId) < 0);

    private static bool IsManagement(MessageKind kind) => kind is MessageKind.Hello or MessageKind.PeerIdentity or
        MessageKind.PeerCapabilities or MessageKind.Heartbeat or MessageKind.HeartbeatReply or MessageKind.LicenseRevocations;

    private static bool IsKeyOrPointer(MessageKind kind) => kind is MessageKind.Key or MessageKind.MouseMove or
        MessageKind.Pointer or MessageKind.RemoteRelativeMove or MessageKind.MouseButton or MessageKind.MouseWheel;

    private static bool IsPinned(PeerSettings peer) =>
        peer.Enabled && peer.RemoteDeviceId is { } id && id != Guid.Empty &&
        peer.RemoteCertificateFingerprint is { Length: 64 } fingerprint && fingerprint.All(Uri.IsHexDigit);

    private bool Conflicts(PeerSettings peer) => links.Values.Any(link => link.Settings.Id != peer.Id &&
        (peer.RemoteDeviceId is { } id && link.Settings.RemoteDeviceId == id ||
         !string.IsNullOrEmpty(peer.RemoteCertificateFingerprint) &&
         string.Equals(link.Settings.RemoteCertificateFingerprint, peer.RemoteCertificateFingerprint, StringComparison.OrdinalIgnoreCase)));

    private PeerLink? GetLink(Guid peerId)
    {
        lock (sync) return links.GetValueOrDefault(peerId);
    }

    private PeerSession? GetSession(Guid peerId) => GetLink(peerId)?.Session;

    private PeerSession[] CurrentSessions()
    {
        lock (sync) return links.Values.Select(link => link.Session).OfType<PeerSession>().ToArray();
    }

    private void Track(Task task)
    {
        lock (sync)
        {
            running.RemoveAll(item => item.IsCompleted);
            running.Add(task);
        }
    }

    private void Report(PeerStatusUpdate update) => StatusChanged?.Invoke(update);

    private static IPAddress RemoteAddress(TcpClient client)
    {
        var address = ((IPEndPoint)client.Client.RemoteEndPoint!).Address;
        return address.IsIPv4MappedToIPv6 ? address.MapToIPv4() : address;
    }

    /// <summary>The hub keeps its own copy, so a caller's later edits reach it only through UpsertPeerAsync.</summary>
    private static PeerSettings Copy(PeerSettings peer) => new()
    {
        Id = peer.Id,
        DisplayName = peer.DisplayName,
        Host = peer.Host,
        LastKnownAddress = peer.LastKnownAddress,
        Port = peer.Port,
        DataPort = peer.DataPort,
        Enabled = peer.Enabled,
        RemoteDeviceId = peer.RemoteDeviceId,
        RemoteCertificateFingerprint = peer.RemoteCertificateFingerprint,
        CertificatePairingApproved = peer.CertificatePairingApproved,
        RestrictToLocalSubnet = peer.RestrictToLocalSubnet,
        Permissions = peer.Permissions
    };

    private sealed class PeerLink(PeerSettings settings)
    {
        internal PeerSettings Settings = settings;
        internal PeerSession? Session;
        internal PeerPermissions RemotePermissions;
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
}
