using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Net.Security;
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
public sealed class MultiPeerTransportHub : IMultiPeerInputTransport, IAsyncDisposable, IPeerSessionFactory<PeerSession>
{
    private const string LicenseChannel = "input";
    private static readonly TimeSpan HandshakeTimeout = TimeSpan.FromSeconds(10);

    private readonly AppSettings settings;
    private readonly CertificateIdentity identity;
    private readonly bool protectedTrustAuthority;
    private readonly ISelfTrialLicenseService? license;
    private readonly ILicenseRevocationService? revocations;
    private readonly PeerConnector<PeerSession> connector;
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
        connector = new PeerConnector<PeerSession>(settings, identity, license, endpointResolver ?? new PeerEndpointResolver(),
            this, LicenseChannel, "输入", settings.Port, peer => peer.Port);
    }

    public event Action<PeerStatusUpdate>? StatusChanged
    {
        add => connector.StatusChanged += value;
        remove => connector.StatusChanged -= value;
    }

    public event Action<Guid, TimeSpan>? PeerLatencyMeasured;

    public event Action<AuthenticatedPeerEndpoint>? PeerEndpointAuthenticated;

    /// <summary>Peer id, the peer's device name and the address text it was authenticated at.</summary>
    public event Action<Guid, string, string>? PeerMetadataReceived;

    public event Action<Guid, InputMessage>? MessageReceived;

    public event Action<Guid>? PeerDisconnected
    {
        add => connector.PeerDisconnected += value;
        remove => connector.PeerDisconnected -= value;
    }

    public Func<AuthenticatedPeerEnrollment, CancellationToken, Task>? PersistEnrollmentAsync { get; set; }

    public IReadOnlyCollection<Guid> ConnectedPeerIds => connector.ConnectedPeerIds;

    public void Start()
    {
        if (connector.Start() && revocations is not null) revocations.RevocationsChanged += RelayRevocations;
    }

    public bool IsConnected(Guid peerId) => connector.GetSession(peerId) is not null;

    public long NextSequence() => connector.NextSequence();

    public bool TrySendReliable(Guid peerId, InputMessage message) =>
        connector.GetSession(peerId)?.TrySendReliable(message) == true;

    public void SendMouseMoveLatest(Guid peerId, InputMessage message) =>
        connector.GetSession(peerId)?.SendMouseMoveLatest(message);

    public bool IsPaidSessionActive(Guid peerId) => connector.GetSession(peerId) is { } session && IsPaid(session);

    public Guid GetPaidSessionToken(Guid peerId) =>
        connector.GetSession(peerId) is { } session && IsPaid(session) ? session.LicenseLease!.SessionToken : Guid.Empty;

    public bool CanReceiveLicensedMessage(Guid peerId, InputMessage message, Guid licenseSession)
    {
        var session = connector.GetSession(peerId);
        if (session is null || licenseSession != Guid.Empty && session.LicenseLease?.SessionToken != licenseSession) return false;
        return IsManagement(message.Kind) || IsPaid(session);
    }

    public bool CanSendInputToPeer(Guid peerId) =>
        connector.GetSession(peerId) is { } session && IsPaid(session) &&
        session.RemotePermissions.HasFlag(PeerPermissions.ReceiveControl);

    public bool HasRemotePermission(Guid peerId, PeerPermissions permission) =>
        connector.GetSession(peerId) is { } session && (session.RemotePermissions & permission) == permission;

    public bool SupportsAnchoredPointer(Guid peerId) => connector.GetSession(peerId)?.SupportsAnchoredPointer == true;

    public void AbortInputSession(Guid peerId, Guid session)
    {
        if (connector.GetLink(peerId) is { Session: { } current } link && current.LicenseLease?.SessionToken == session)
            _ = connector.CloseSessionAsync(link, TransportStatus.Reconnecting, "输入会话积压，正在重新连接");
    }

    /// <summary>The device key ids of the peers with a paid session now.</summary>
    public IReadOnlyCollection<string> GetAuthorizedDeviceKeyIds() => connector.AuthorizedDeviceKeyIds(IsPaid);

    /// <summary>
    /// For a licence that may no longer operate: paid features stay off on this hub from now on.
    /// Queued paid input is dropped, and sessions that were paid are closed so both sides wind
    /// input down; they come back as management connections.
    /// </summary>
    public async Task LockPaidSessionsAsync()
    {
        PeerLink<PeerSession>[] paid;
        lock (connector.Sync)
        {
            paid = connector.CurrentLinks().Where(link => link.Session is { } session && IsPaid(session)).ToArray();
            paidLocked = true;
        }
        foreach (var session in connector.CurrentSessions()) session.RemoveDisallowedOutbound();
        await Task.WhenAll(paid.Select(link =>
            connector.CloseSessionAsync(link, TransportStatus.Reconnecting, "商业授权已锁定，正在重建管理连接"))).ConfigureAwait(false);
    }

    /// <summary>
    /// False when another peer already holds the device id or fingerprint. A change of pins,
    /// enabled state or subnet rule (or reconnect) rebuilds the peer's connection; other changes
    /// apply to the next dial, and new permissions are announced to the peer at once.
    /// </summary>
    public Task<bool> UpsertPeerAsync(PeerSettings peer, bool reconnect) =>
        connector.UpsertPeerAsync(peer, reconnect, UpdatePeerPermissions);

    public Task RemovePeerAsync(Guid peerId) => connector.RemovePeerAsync(peerId);

    /// <summary>Takes the peers' new records without dropping their connections.</summary>
    public async Task UpdatePeersAsync(IEnumerable<PeerSettings> peers)
    {
        foreach (var peer in peers) await UpsertPeerAsync(peer, reconnect: false).ConfigureAwait(false);
    }

    /// <summary>Applies the grant at once: disallowed queued input is dropped and the peer is told.</summary>
    public void UpdatePeerPermissions(Guid peerId, PeerPermissions permissions)
    {
        PeerSession? session;
        lock (connector.Sync)
        {
            if (connector.GetLink(peerId) is not { } link) return;
            link.Settings.Permissions = permissions;
            session = link.Session;
        }
        session?.RemoveDisallowedOutbound();
        session?.TrySendReliable(InputMessage.PeerCapabilities(0, permissions & PeerPermissions.All));
    }

    public Task ReconnectAllAsync() => connector.ReconnectAllAsync();

    /// <summary>
    /// Records the address (literal only) and ports a peer was authenticated at, for later dials.
    /// A live session stays as it is. False for an unknown peer or an invalid address or port.
    /// </summary>
    public Task<bool> TrySwitchEndpointAsync(Guid peerId, string host, int port, int dataPort)
    {
        if (!IPAddress.TryParse(host, out _) || port is < 1 or > 65535) return Task.FromResult(false);
        lock (connector.Sync)
        {
            if (connector.GetLink(peerId) is not { } link) return Task.FromResult(false);
            link.Settings.LastKnownAddress = host;
            link.Settings.Port = port;
            link.Settings.DataPort = dataPort;
            if (link.Session is null) connector.Endpoints.RequestRetry(link.Settings);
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
            using var handshake = CancellationTokenSource.CreateLinkedTokenSource(token, connector.Lifetime.Token);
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
        if (revocations is not null) revocations.RevocationsChanged -= RelayRevocations;
        await connector.DisposeAsync().ConfigureAwait(false);
    }

    Task<PeerHandshakeResult> IPeerSessionFactory<PeerSession>.ExchangeHelloAsync(SslStream stream, CancellationToken token) =>
        ExchangeHelloAsync(stream, token);

    private Task<PeerHandshakeResult> ExchangeHelloAsync(SslStream stream, CancellationToken token) =>
        PeerProtocolHandshake.ExchangeAsync(stream, settings.DeviceId, NextSequence, token,
            revocations is null ? 0 : PeerProtocolHandshake.RevocationRelayExtension);

    Task IPeerSessionFactory<PeerSession>.AcceptUnknownAsync(SslStream stream, string fingerprint, Guid remoteDeviceId, IPAddress address,
        CancellationToken handshake, CancellationToken token) =>
        AcceptPairingAsync(stream, fingerprint, remoteDeviceId, address, handshake, token);

    async Task<(PeerSession Session, Action Announce)> IPeerSessionFactory<PeerSession>.OpenSessionAsync(PeerLink<PeerSession> link,
        PeerSettings peer, SslStream stream, PeerHandshakeResult hello, PeerLicenseLease? lease, string fingerprint, IPAddress address,
        bool outbound, CancellationToken handshake)
    {
        var capabilities = await PeerProtocolHandshake.ExchangeCapabilitiesAsync(stream, peer.Permissions, settings.DeviceName,
            hello.LastRemoteSequence, NextSequence, handshake, hello.SupportsHostNameMetadata).ConfigureAwait(false);
        var endpoint = connector.Endpoints.RecordAuthenticated(peer, hello.RemoteDeviceId, fingerprint, capabilities.RemoteHostName, address);
        var session = new PeerSession(peer.Id, hello.RemoteDeviceId, outbound, stream,
            capabilities.LastRemoteSequence, NextSequence, connector.Lifetime.Token)
        {
            LicenseLease = lease,
            RemotePermissions = capabilities.RemotePermissions,
            SupportsAnchoredPointer = capabilities.SupportsAnchoredPointer,
            SupportsRevocationRelay = hello.SupportsRevocationRelay
        };
        Attach(link, session);
        return (session, () =>
        {
            if (revocations?.GetRevocations() is { } catalog) session.TrySendRevocations(catalog);
            PeerEndpointAuthenticated?.Invoke(endpoint);
            PeerMetadataReceived?.Invoke(peer.Id, capabilities.RemoteDeviceName, address.ToString());
            connector.Report(new(peer.Id, TransportStatus.Connected,
                IsPaid(session) ? "已连接" : "已连接；双方授权未同时有效，仅保持设备管理连接"));
        });
    }

    /// <summary>
    /// Outbound frames are filtered when written: management always, anything else only in a paid
    /// session, and key and pointer input only while the peer lets this device control it.
    /// </summary>
    private void Attach(PeerLink<PeerSession> link, PeerSession session)
    {
        session.OutboundAllowed = message => IsManagement(message.Kind) || IsPaid(session) &&
            (!IsKeyOrPointer(message.Kind) || session.RemotePermissions.HasFlag(PeerPermissions.ReceiveControl));
        session.MessageReceived += message => OnSessionMessage(link, session, message);
        session.LatencyMeasured += latency => PeerLatencyMeasured?.Invoke(link.Settings.Id, latency);
        session.LicenseLost += session.RemoveDisallowedOutbound;
        if (revocations is not null) session.RevocationsReceived += envelope => ApplyRelayedRevocations(session, envelope);
    }

    /// <summary>
    /// A capability frame updates what the peer grants and is passed on. Other frames pass only in
    /// a paid session, and key and pointer input only while this device lets the peer control it.
    /// </summary>
    private void OnSessionMessage(PeerLink<PeerSession> link, PeerSession session, InputMessage message)
    {
        if (link.Session != session) return;
        if (message.Kind == MessageKind.PeerCapabilities)
        {
            if (!message.TryGetPeerCapabilities(out var granted)) return;
            session.RemotePermissions = granted;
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
        foreach (var session in connector.CurrentSessions()) session.TrySendRevocations(catalog);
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
        var peerId = connector.CurrentLinks().FirstOrDefault(link => link.Settings.RemoteDeviceId == deviceId)?.Settings.Id ?? Guid.NewGuid();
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

    private static bool IsManagement(MessageKind kind) => kind is MessageKind.Hello or MessageKind.PeerIdentity or
        MessageKind.PeerCapabilities or MessageKind.Heartbeat or MessageKind.HeartbeatReply or MessageKind.LicenseRevocations;

    private static bool IsKeyOrPointer(MessageKind kind) => kind is MessageKind.Key or MessageKind.MouseMove or
        MessageKind.Pointer or MessageKind.RemoteRelativeMove or MessageKind.MouseButton or MessageKind.MouseWheel;
}
