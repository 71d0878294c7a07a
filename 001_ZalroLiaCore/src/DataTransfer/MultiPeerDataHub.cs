using System.Net;
using System.Net.Security;
using System.Security.Authentication;
using ZalroLia.Core.Configuration;
using ZalroLia.Core.Licensing;
using ZalroLia.Core.Networking;
using ZalroLia.Core.Security;
using ZalroLia.Core.Transport;

namespace ZalroLia.Core.DataTransfer;

/// <summary>
/// The data channel to every paired peer, for files and the clipboard: it listens on the data port
/// and dials each enabled, pinned peer's data port, with the same TLS pinning and licence lease as
/// the input hub (on the "data" channel), then carries DataFrames. Heartbeats and cancels always
/// pass; every other frame only while both sides' leases allow paid features. Each received frame
/// is handed on with its connection's licence session.
/// </summary>
public sealed class MultiPeerDataHub : IAsyncDisposable, IPeerSessionFactory<DataSession>
{
    private const string LicenseChannel = "data";

    private readonly AppSettings settings;
    private readonly PeerConnector<DataSession> connector;
    private bool paidLocked;

    public MultiPeerDataHub(
        AppSettings settings,
        CertificateIdentity identity,
        ISelfTrialLicenseService? license = null,
        PeerEndpointResolver? endpointResolver = null)
    {
        this.settings = settings;
        connector = new PeerConnector<DataSession>(settings, identity, license, endpointResolver ?? new PeerEndpointResolver(),
            this, LicenseChannel, "数据", settings.DataPort, peer => peer.DataPort);
    }

    public event Action<PeerStatusUpdate>? StatusChanged
    {
        add => connector.StatusChanged += value;
        remove => connector.StatusChanged -= value;
    }

    public event Action<Guid>? PeerDisconnected
    {
        add => connector.PeerDisconnected += value;
        remove => connector.PeerDisconnected -= value;
    }

    public event Action<AuthenticatedPeerEndpoint>? PeerEndpointAuthenticated;

    /// <summary>
    /// Peer id, frame and the connection's licence session. The payload is a rented buffer that is
    /// reused once the handler returns, so a handler copies it before any later use.
    /// </summary>
    public event Action<Guid, DataFrame, Guid>? AuthenticatedFrameReceived;

    public IReadOnlyCollection<Guid> ConnectedPeerIds => connector.ConnectedPeerIds;

    public void Start() => connector.Start();

    public bool IsConnected(Guid peerId) => connector.GetSession(peerId) is not null;

    public long NextSequence() => connector.NextSequence();

    /// <summary>The device key ids of the peers with a paid session now.</summary>
    public IReadOnlyCollection<string> GetAuthorizedDeviceKeyIds() => connector.AuthorizedDeviceKeyIds(IsPaid);

    /// <summary>The current connection's licence session while it is paid; otherwise Guid.Empty.</summary>
    public Guid GetPaidSessionToken(Guid peerId) =>
        connector.GetSession(peerId) is { } session && IsPaid(session) ? session.SessionToken : Guid.Empty;

    /// <summary>The current paid session with a cancellation for its connection; null without one.</summary>
    public DataSessionLease? GetPaidSessionLease(Guid peerId) =>
        connector.GetSession(peerId) is { } session && IsPaid(session) ? new(session.SessionToken, session.Token) : null;

    public bool IsPaidSessionActive(Guid peerId, Guid session) =>
        session != Guid.Empty && connector.GetSession(peerId) is { } current && current.SessionToken == session && IsPaid(current);

    /// <summary>Whether both sides offered the per-transfer save location in the hello (on the given session, if any).</summary>
    public bool SupportsExplicitFileDestination(Guid peerId, Guid? session = null) =>
        connector.GetSession(peerId) is { } current && (session is null || current.SessionToken == session) &&
        current.SupportsExplicitFileDestination;

    /// <summary>Queues without waiting. False when the peer has no connection (on that session), the licence refuses the frame or the queue is full.</summary>
    public bool TrySend(Guid peerId, DataFrame frame, Guid? session = null)
    {
        DataFrameCodec.Validate(frame);
        return Target(peerId, frame, session) is { } current && current.TryEnqueue(frame);
    }

    /// <summary>Waits for queue space. False when the connection (on that session) is gone or the licence refuses the frame.</summary>
    public async Task<bool> SendAsync(Guid peerId, DataFrame frame, CancellationToken cancellationToken, Guid licenseSession)
    {
        DataFrameCodec.Validate(frame);
        return Target(peerId, frame, licenseSession) is { } current &&
            await current.EnqueueAsync(frame, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// For a licence that may no longer operate: paid frames stay refused from now on, the hub
    /// stops listening and dialling, and every connection is closed.
    /// </summary>
    public Task LockPaidSessionsAndStopAsync()
    {
        lock (connector.Sync) paidLocked = true;
        return connector.StopAsync("商业授权已锁定，数据通道已停止");
    }

    /// <summary>False when another peer already holds the device id or fingerprint; see the input hub's UpsertPeerAsync.</summary>
    public Task<bool> UpsertAuthorizedPeerAsync(PeerSettings peer, bool reconnect) =>
        connector.UpsertPeerAsync(peer, reconnect, UpdatePeerPermissions);

    public Task RemovePeerAsync(Guid peerId) => connector.RemovePeerAsync(peerId);

    /// <summary>Keeps the grant on the hub's copy of the peer; the feature controllers apply it to frames.</summary>
    public void UpdatePeerPermissions(Guid peerId, PeerPermissions permissions)
    {
        lock (connector.Sync)
        {
            if (connector.GetLink(peerId) is { } link) link.Settings.Permissions = permissions;
        }
    }

    public Task ReconnectAllAsync() => connector.ReconnectAllAsync();

    public ValueTask DisposeAsync() => connector.DisposeAsync();

    Task<PeerHandshakeResult> IPeerSessionFactory<DataSession>.ExchangeHelloAsync(SslStream stream, CancellationToken token) =>
        PeerProtocolHandshake.ExchangeAsync(stream, settings.DeviceId, NextSequence, token,
            PeerProtocolHandshake.ExplicitFileDestinationExtension);

    /// <summary>Devices are paired on the input channel only.</summary>
    Task IPeerSessionFactory<DataSession>.AcceptUnknownAsync(SslStream stream, string fingerprint, Guid remoteDeviceId, IPAddress address,
        CancellationToken handshake, CancellationToken token) =>
        throw new AuthenticationException("未配对的设备，已拒绝连接。");

    Task<(DataSession Session, Action Announce)> IPeerSessionFactory<DataSession>.OpenSessionAsync(PeerLink<DataSession> link,
        PeerSettings peer, SslStream stream, PeerHandshakeResult hello, PeerLicenseLease? lease, string fingerprint, IPAddress address,
        bool outbound, CancellationToken handshake)
    {
        var endpoint = connector.Endpoints.RecordAuthenticated(peer, hello.RemoteDeviceId, fingerprint, null, address);
        var session = new DataSession(hello.RemoteDeviceId, outbound, stream, hello.LastRemoteSequence, NextSequence,
            connector.Lifetime.Token)
        {
            LicenseLease = lease,
            SupportsExplicitFileDestination = hello.SupportsExplicitFileDestination
        };
        session.OutboundAllowed = frame => Allows(session, frame);
        session.FrameReceived += frame =>
        {
            if (link.Session == session && Allows(session, frame))
                AuthenticatedFrameReceived?.Invoke(peer.Id, frame, session.SessionToken);
        };
        return Task.FromResult<(DataSession, Action)>((session, () =>
        {
            PeerEndpointAuthenticated?.Invoke(endpoint);
            connector.Report(new(peer.Id, TransportStatus.Connected,
                IsPaid(session) ? "数据通道已连接" : "数据通道已连接；双方授权未同时有效，文件与剪贴板暂不可用"));
        }));
    }

    private DataSession? Target(Guid peerId, DataFrame frame, Guid? session) =>
        connector.GetSession(peerId) is { } current && (session is null || current.SessionToken == session) &&
        Allows(current, frame) ? current : null;

    private bool Allows(DataSession session, DataFrame frame) => LicenseTrafficPolicy.IsSafetyOrManagement(frame) || IsPaid(session);

    private bool IsPaid(DataSession session) => !paidLocked && session.LicenseLease?.CanUsePaidFeatures() == true;
}
