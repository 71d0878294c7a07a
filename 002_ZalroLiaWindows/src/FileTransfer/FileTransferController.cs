/*
 * Coordinates file sending and receiving with paired peers over one shared data hub, and gates
 * every step on the peer's permissions and its current paid data session. SendPlanAsync registers
 * outgoing transfers. A transfer is offered again when the peer reconnects, streams chunks on each
 * ResumeRequest, and closes on a terminal CommitResult or a Cancel. Incoming frames from the hub
 * event are copied under an inbound budget and handled as tracked background tasks. Each passes
 * through a rented IncomingFlow whose gate serialises consent and receiver processing. Permission
 * changes swap per-peer epoch sources under permissionSync, so tokens linked to the old epoch
 * cancel. Start must run before frames are handled, and DisposeAsync unhooks the events, cancels
 * everything and drains tracked tasks before disposing state.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Buffers.Binary;
using ZalroLia.Core.Configuration;
using ZalroLia.Core.DataTransfer;
using ZalroLia.Core.FileTransfer;
using ZalroLia.Core.Licensing;
using ZalroLia.Core.Transport;

namespace ZalroLia.Windows.FileTransfer;

internal sealed partial class FileTransferController : IAsyncDisposable
{
    // Coordinates the independent receive loops per authenticated peer connection.
    private const int MaxInboundFrames = 32;
    /// <summary>
    /// Holds the normalized settings; DeviceId and DeviceName feed outgoing plans and locally
    /// derived drag identifiers.
    /// </summary>
    private readonly AppSettings settings;
    private readonly MultiPeerDataHub hub;
    /// <summary>
    /// The PeerSettings objects in this map are changed in place by UpdatePeerIdentity and
    /// CopyPeerFields, so every reader sees live values, while permissionSnapshots keeps the
    /// controller's own comparison copy.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, PeerSettings> peers;
    /// <summary>
    /// A single receiver serves every incoming transfer; each call addresses its state by peer id
    /// and transfer id.
    /// </summary>
    private readonly FileTransferReceiver receiver;
    // An identifier is both artifact name and peer authorization; a colliding peer must fail before bytes are staged.
    private readonly ConcurrentDictionary<(Guid PeerId, Guid TransferId), OutgoingTransfer> outgoing = new();
    /// <summary>
    /// Holds the admitted incoming flows. RentIncoming keeps this table at two entries at most
    /// while it holds incomingAdmissionSync.
    /// </summary>
    private readonly ConcurrentDictionary<(Guid PeerId, Guid TransferId), IncomingFlow> incoming = new();
    /// <summary>
    /// Records (peer, session, transfer) triples whose offer has ended; a later frame for the same
    /// triple gets a cancel instead of a fresh flow.
    /// </summary>
    private readonly FileReceiveConsentLedger terminalOffers = new();
    /// <summary>
    /// Serialises creation, renting and removal of entries in the incoming table, so a flow is
    /// never rented after it is closed and removed.
    /// </summary>
    private readonly object incomingAdmissionSync = new();
    /// <summary>
    /// Reviewed drop folders waiting for their manifest, kept in a registry constructed with a
    /// two-minute span.
    /// </summary>
    private readonly PendingDropRegistry pendingDropDestinations = new(TimeSpan.FromMinutes(2));
    /// <summary>
    /// Remembers which paid session registered each drop destination; removals that pass a session
    /// only succeed when it matches this value.
    /// </summary>
    private readonly ConcurrentDictionary<(Guid PeerId, Guid TransferId), Guid> pendingDropSessions = new();
    /// <summary>
    /// Outstanding clipboard pulls keyed by peer and transfer id, admitted under permissionSync and
    /// capped at two by ReceiveClipboardAsync.
    /// </summary>
    private readonly ConcurrentDictionary<(Guid PeerId, Guid TransferId), ClipboardPull> clipboardPulls = new();
    /// <summary>
    /// Fire-and-forget work keyed by a random id; Track removes each entry when its task finishes
    /// and DrainBackgroundTasksAsync awaits what remains.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, Task> backgroundTasks = new();
    /// <summary>
    /// Cancelled once by DisposeAsync; its token is linked into every admission, flow attempt and
    /// background frame handler.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Caps inbound work at 32 frames and 16 * 1024 * 1024 = 16,777,216 payload bytes in flight;
    /// each lease is released when its frame handler ends.
    /// </summary>
    private readonly InboundTransferBudget inboundBudget = new(MaxInboundFrames, 16 * 1024 * 1024);
    /// <summary>
    /// Guards the epoch dictionaries, retiredEpochs, permissionSnapshots and clipboard pull
    /// admission, so permission flips and admissions observe one consistent epoch.
    /// </summary>
    private readonly object permissionSync = new();
    /// <summary>
    /// Per-peer source whose token is linked into send admissions and outgoing transfers; it is
    /// replaced and cancelled whenever FileSend flips.
    /// </summary>
    private readonly Dictionary<Guid, CancellationTokenSource> sendEpochs = new();
    /// <summary>
    /// The receive counterpart of sendEpochs, linked into clipboard pulls and replaced when
    /// FileReceive flips.
    /// </summary>
    private readonly Dictionary<Guid, CancellationTokenSource> receiveEpochs = new();
    /// <summary>
    /// Cancelled epoch sources are kept here rather than disposed at once; DisposeAsync disposes
    /// them together with the live ones.
    /// </summary>
    private readonly List<CancellationTokenSource> retiredEpochs = new();
    /// <summary>
    /// The last applied permissions per peer, compared with each new value to detect a FileSend or
    /// FileReceive change.
    /// </summary>
    private readonly Dictionary<Guid, PeerPermissions> permissionSnapshots = new();
    // A reviewed drop may finish downloading from its private stage after a transient consent timeout; grant and revocation epochs guard that early exception.
    private readonly ConcurrentDictionary<(Guid PeerId, Guid TransferId), byte> revokedIncoming = new();
    /// <summary>
    /// Keys with a registered but not yet consumed drop destination, included in receive revocation
    /// and peer removal sweeps.
    /// </summary>
    private readonly ConcurrentDictionary<(Guid PeerId, Guid TransferId), byte> pendingDropKeys = new();
    /// <summary>
    /// Keys whose frames reached the receiver, so a revocation also covers transfers that are
    /// between frames and hold no rented flow.
    /// </summary>
    private readonly ConcurrentDictionary<(Guid PeerId, Guid TransferId), byte> receivingTransfers = new();
    /// <summary>
    /// Set to 1 by the first DisposeAsync call through Interlocked.Exchange; UpsertPeer reads it
    /// under the lock to stop adding peers after disposal.
    /// </summary>
    private int disposed;

    internal FileTransferController(AppSettings settings, MultiPeerDataHub hub)
    {
        this.settings = SettingsNormalizer.Normalize(settings);
        this.hub = hub ?? throw new ArgumentNullException(nameof(hub));
        // ToDictionary throws when the settings list two peers with the same id, so construction
        // fails rather than silently keeping one.
        peers = new(this.settings.Peers.ToDictionary(static peer => peer.Id));
        foreach (var peer in peers.Values)
        {
            // Seeds the snapshot from configuration, so the first permission update compares
            // against the configured flags.
            permissionSnapshots[peer.Id] = peer.Permissions;
        }
        // Permission teardown must reject admission immediately on the control thread rather than waiting for streaming I/O tasks to race a shared transfer token.
        foreach (var peerId in peers.Keys)
        {
            // Every configured peer starts with live send and receive epochs, so PermissionEpoch
            // only returns a pre-cancelled token when the permission itself is missing.
            sendEpochs[peerId] = new CancellationTokenSource();
            receiveEpochs[peerId] = new CancellationTokenSource();
        }
        receiver = new FileTransferReceiver();
    }

    internal FileTransferController(AppSettings settings, MultiPeerDataHub hub, string receiveDirectory) : this(settings, hub) { }

    /// <summary>
    /// Raised synchronously on whichever thread is handling the frame or call, including
    /// thread-pool continuations and Progress callbacks.
    /// </summary>
    internal event Action<FileTransferStatus>? StatusChanged;

    /// <summary>
    /// Accepts a transport-reported identity only when the fingerprint is exactly 64 hex digits and
    /// the stored device id and fingerprint are unset or equal. For example, a peer with no stored
    /// values accepts the first valid pair, after which only the same remote id and the same
    /// fingerprint (ignoring case) pass.
    /// </summary>
    internal bool UpdatePeerIdentity(Guid peerId, Guid remoteId, string fingerprint)
    {
        // Validate the transport result only when the current peer record already matches it.
        // Never create, re-enable, or expand a peer/permission authorization from this event.
        if (remoteId == Guid.Empty || string.IsNullOrEmpty(fingerprint) || fingerprint.Length != 64 ||
            !fingerprint.All(static character => Uri.IsHexDigit(character)) ||
            !peers.TryGetValue(peerId, out var peer) || peer.RemoteDeviceId is { } existing && existing != remoteId ||
            !string.IsNullOrEmpty(peer.RemoteCertificateFingerprint) &&
            !string.Equals(peer.RemoteCertificateFingerprint, fingerprint, StringComparison.OrdinalIgnoreCase))
        {
            // A rejected identity leaves the peer record untouched.
            return false;
        }

        peer.RemoteDeviceId = remoteId;
        // Stored in upper case so later comparisons and the fingerprint passed into offers have
        // one form.
        peer.RemoteCertificateFingerprint = fingerprint.ToUpperInvariant();
        return true;
    }

    /// <summary>
    /// UI callback that returns the folder chosen for an offer, or null to refuse; when it is unset
    /// every prompted offer is refused.
    /// </summary>
    internal Func<IncomingFileOffer, CancellationToken, Task<string?>>? ConfirmIncomingAsync { get; set; }
    /// <summary>
    /// SelectIncomingDestinationAsync rejects any value that is zero, negative or above two
    /// minutes, so such a setting fails each prompted offer.
    /// </summary>
    internal TimeSpan ReceiveConfirmationTimeout { get; set; } = TimeSpan.FromMinutes(2);

    /// <summary>
    /// Decides under the lock which epochs and transfers a permission change affects, then cancels
    /// them after the lock is released.
    /// </summary>
    internal void UpdatePeerPermissions(Guid peerId, PeerPermissions permissions)
    {
        List<CancellationTokenSource> retired = [];
        (Guid PeerId, Guid TransferId)[] cancelledOutgoing = [];
        (Guid PeerId, Guid TransferId)[] cancelledReceive = [];
        lock (permissionSync)
        {
            // An unknown peer is ignored, so a permission update cannot create a peer.
            if (!peers.TryGetValue(peerId, out var peer))
            {
                return;
            }

            // Only a change of the FileSend bit matters here, in either direction, so granting
            // FileSend also retires the old epoch and cancels that peer's outgoing transfers.
            if (permissionSnapshots[peerId].HasFlag(PeerPermissions.FileSend) != permissions.HasFlag(PeerPermissions.FileSend))
            {
                retired.Add(sendEpochs[peerId]);
                sendEpochs[peerId] = new CancellationTokenSource();
                // The key list is captured under the lock, so transfers admitted with the new
                // epoch afterwards are not cancelled by this change.
                cancelledOutgoing = [.. outgoing.Keys.Where(key => key.PeerId == peerId)];
            }

            if (permissionSnapshots[peerId].HasFlag(PeerPermissions.FileReceive) != permissions.HasFlag(PeerPermissions.FileReceive))
            {
                retired.Add(receiveEpochs[peerId]);
                receiveEpochs[peerId] = new CancellationTokenSource();
                // Never revoke the same receive consent twice or resurrect it when a stale disabled snapshot is replayed.
                cancelledReceive = incoming.Keys.Concat(pendingDropKeys.Keys).Concat(receivingTransfers.Keys)
                    .Where(key => key.PeerId == peerId)
                    .Distinct()
                    .ToArray();
                foreach (var transferKey in cancelledReceive)
                {
                    // The revocation mark makes later frames for these keys get dropped and stops
                    // SetNextReceiveDirectory from registering them again, until RemovePeer clears
                    // the marks.
                    revokedIncoming[transferKey] = 0;
                }
            }

            // The live peer object and the snapshot are updated together under the lock, so
            // PermissionEpoch and the frame handler agree on the new flags.
            peer.Permissions = permissions;
            permissionSnapshots[peerId] = permissions;
            retiredEpochs.AddRange(retired);
        }

        // Cancelling after the lock means registered callbacks and linked tokens run without
        // permissionSync held.
        foreach (var source in retired)
        {
            source.Cancel();
        }
        foreach (var transferKey in cancelledOutgoing)
        {
            Cancel(transferKey.PeerId, transferKey.TransferId);
        }
        foreach (var transferKey in cancelledReceive)
        {
            // Incoming cancellations await the flow gate, so they run as tracked background work
            // instead of blocking the caller.
            Track(CancelAsync(transferKey.PeerId, transferKey.TransferId));
        }
    }

    /// <summary>
    /// Returns the current epoch token when the peer holds the requested permission, otherwise an
    /// already cancelled token, so a linked admission created from it is cancelled at once.
    /// </summary>
    private CancellationToken PermissionEpoch(Guid peerId, bool sending)
    {
        lock (permissionSync)
        {
            return permissionSnapshots.TryGetValue(peerId, out var permissions) &&
                permissions.HasFlag(sending ? PeerPermissions.FileSend : PeerPermissions.FileReceive) &&
                (sending ? sendEpochs : receiveEpochs).TryGetValue(peerId, out var source)
                    ? source.Token
                    : new CancellationToken(canceled: true);
        }
    }

    /// <summary>
    /// Registers a reviewed drop folder under the id derived from the peer's recorded remote device
    /// id and the drop generation. It returns false on a failed precondition, an inactive expected
    /// session, a path that cannot be normalized, a revoked key, a missing folder, or when the
    /// registry refuses the entry.
    /// </summary>
    internal bool SetNextReceiveDirectory(Guid peerId, int generation, string directory, Guid? expectedLicenseSession = default)
    {
        // A dragged folder/file record does not carry a stable user identity. Derive the identifier from
        // the authenticated remote device after the requested drop-target generation, never from the
        // sender's DataTransfer.files path or name.
        if (expectedLicenseSession is { } expected &&
            (expected == Guid.Empty || !hub.IsPaidSessionActive(peerId, expected)) ||
            string.IsNullOrWhiteSpace(directory) || !peers.TryGetValue(peerId, out var peer) ||
            !peer.Enabled || !peer.Permissions.HasFlag(PeerPermissions.FileReceive) || peer.RemoteDeviceId is not { } remote ||
            !FileDragTransferId.TryDerive(remote, generation, out var transferId))
        {
            return false;
        }

        string fullDirectory;
        // Path normalization errors of these three kinds become a false result instead of an
        // exception to the UI caller.
        try { fullDirectory = Path.GetFullPath(directory); }
        catch (Exception error) when (error is ArgumentException or NotSupportedException or PathTooLongException) { return false; }

        lock (permissionSync)
        {
            // Without an expected session the hub's current paid session token is recorded, so the
            // drop later binds to the session seen at registration.
            var session = expectedLicenseSession ?? hub.GetPaidSessionToken(peerId);
            // Permission and session are checked again against the snapshot under permissionSync,
            // so a revocation racing with the earlier check cannot leave a registered drop behind.
            if (!permissionSnapshots.TryGetValue(peerId, out var currentPermissions) ||
                !currentPermissions.HasFlag(PeerPermissions.FileReceive) ||
                expectedLicenseSession.HasValue && !hub.IsPaidSessionActive(peerId, session) ||
                // Drag identifiers are peer-derived. A prior consent timeout may resume under the same identifier
                // until permission revocation; after that the same values cannot authorize a later receive.
                revokedIncoming.ContainsKey((peerId, transferId)) ||
                !Directory.Exists(fullDirectory) || !pendingDropDestinations.TryRegister(peerId, transferId, fullDirectory))
            {
                return false;
            }

            // The key and session are recorded only after the registry accepted the folder, so
            // TakeDropDestination finds all three records or none of them.
            pendingDropKeys[(peerId, transferId)] = 0;
            pendingDropSessions[(peerId, transferId)] = session;
            return true;
        }
    }

    /// <summary>
    /// Derives from the local device id, the same inputs a receiver uses in SetNextReceiveDirectory
    /// with this device as its remote, so both sides name the same drag.
    /// </summary>
    internal bool TryDeriveDragTransferId(int generation, out Guid transferId)
    {
        return FileDragTransferId.TryDerive(settings.DeviceId, generation, out transferId);
    }

    /// <summary>
    /// DisposeAsync removes exactly these three handlers.
    /// </summary>
    internal void Start()
    {
        hub.AuthenticatedFrameReceived += OnFrameReceived;
        hub.StatusChanged += OnHubStatusChanged;
        hub.PeerDisconnected += OnPeerDisconnected;
    }

    /// <summary>
    /// Checks permission, an active paid session and per-transfer destination support, builds the
    /// plan on the thread pool and hands it to SendPlanAsync under the session captured here.
    /// </summary>
    internal async Task<Guid> SendAsync(
        Guid peerId,
        IEnumerable<string> selectedPaths,
        CancellationToken cancellationToken = default,
        Guid? transferId = null)
    {
        // Atomically retain the peer's admission epoch while planning so permission/certificate revocation
        // cannot interleave with source enumeration, admission registration, or manifest send.
        if (!peers.TryGetValue(peerId, out var peer) ||
            !peer.Enabled || !peer.Permissions.HasFlag(PeerPermissions.FileSend))
        {
            throw new InvalidOperationException("目标设备未授予发送文件权限。");
        }
        // Receive consent may remain open for the dialog timeout; never let the sender enter that wait
        // after its data session already disconnected.
        var licenseSession = hub.GetPaidSessionToken(peerId);
        if (licenseSession == Guid.Empty || !hub.IsPaidSessionActive(peerId, licenseSession))
        {
            throw new InvalidOperationException("目标设备的数据通道尚未连接。");
        }
        // The receiver intentionally rejects an offer and suppresses cancellation before file-name
        // parsing when its destination cannot be selected per transfer. Check the same cached peer
        // capability locally so an old peer cannot be followed by an invisible 2-minute wait.
        if (!hub.SupportsExplicitFileDestination(peerId))
        {
            throw new InvalidOperationException("对端不支持逐次选择文件保存位置，请两台电脑均升级后重试。");
        }
        // The admission token ends with the controller, the send epoch or the caller; it is
        // disposed when this method returns.
        using var admission = CancellationTokenSource.CreateLinkedTokenSource(
            lifetime.Token, PermissionEpoch(peerId, sending: true), cancellationToken);
        var token = admission.Token;
        var sourcePaths = selectedPaths.ToArray();
        // Plan creation runs on the thread pool with the admission token, so a revocation during
        // source enumeration cancels it.
        var plan = await Task.Run(() => FileTransferPlan.CreateAsync(
            sourcePaths,
            settings.DeviceId,
            "来自 " + settings.DeviceName,
            token,
            transferId), token).ConfigureAwait(false);
        return await SendPlanAsync(peerId, plan, token, licenseSession).ConfigureAwait(false);
    }

    /// <summary>
    /// Whether a drop from the peer may be received now: it is enabled with FileReceive, has a paid
    /// data session and takes a save location per transfer.
    /// </summary>
    internal Task<bool> CanReceiveFromPeerAsync(Guid peerId) => Task.FromResult(
        peers.TryGetValue(peerId, out var peer) && peer.Enabled && peer.Permissions.HasFlag(PeerPermissions.FileReceive) &&
        hub.GetPaidSessionToken(peerId) is var session && session != Guid.Empty && hub.SupportsExplicitFileDestination(peerId, session));

    /// <summary>Sends one prepared transfer plan.</summary>
    internal async Task<Guid> SendPlanAsync(
        Guid peerId, FileTransferPlan plan, CancellationToken cancellationToken = default,
        Guid? expectedLicenseSession = default)
    {
        // Checks again, because callers may pass a prepared plan directly without going through
        // SendAsync.
        ArgumentNullException.ThrowIfNull(plan);
        if (!peers.TryGetValue(peerId, out var peer) || !peer.Enabled || !peer.Permissions.HasFlag(PeerPermissions.FileSend))
        {
            throw new InvalidOperationException("目标设备未授予发送文件权限。");
        }

        // An explicit expected session pins the offer; otherwise the hub's current token is used
        // and must be active.
        var licenseSession = expectedLicenseSession ?? hub.GetPaidSessionToken(peerId);
        if (licenseSession == Guid.Empty || !hub.IsPaidSessionActive(peerId, licenseSession))
        {
            throw new InvalidOperationException("目标设备的数据通道尚未连接。");
        }
        cancellationToken.ThrowIfCancellationRequested();
        // Support is checked for this exact session, since a reconnect can bring a peer build with
        // a different capability.
        if (!hub.SupportsExplicitFileDestination(peerId, licenseSession))
        {
            throw new InvalidOperationException("对端不支持逐次选择文件保存位置，请两台电脑均升级后重试。");
        }

        // Capture the permission epoch before admission so a permission downgrade between the
        // pre-read check and manifest send still leaves a retained transfer for cancellation.
        var permissionToken = PermissionEpoch(peerId, sending: true);
        // This token bounds only the offer send; it is disposed when the method returns.
        using var admission = CancellationTokenSource.CreateLinkedTokenSource(
            lifetime.Token, permissionToken, cancellationToken);
        var token = admission.Token;
        token.ThrowIfCancellationRequested();
        // The transfer's own source links only the lifetime and permission epoch, not the caller
        // token, so once this method returns, cancelling the caller's token no longer stops the
        // transfer.
        var transfer = new OutgoingTransfer(
            plan,
            CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token, permissionToken),
            licenseSession);
        // A fresh transfer is not closed, so this rent succeeds; it is held until the finally
        // block, so a concurrent Close cannot report the transfer idle while the offer is still
        // being sent.
        transfer.TryRent();
        // The (peer, transfer id) pair must be unique; a second plan with the same id is refused
        // before anything is sent.
        if (!outgoing.TryAdd((peerId, plan.TransferId), transfer))
        {
            // The rent is returned before disposal so the reference count stays consistent.
            transfer.Return();
            transfer.Dispose();
            throw new InvalidOperationException("文件传输 ID 重复。");
        }
        try
        {
            // The receiver may accept after its disconnect and reset this replaceable sink
            // without registering a reusable continuation. Let the visible transfer operation
            // own the wait instead of applying a silent hub default.
            if (!await FileTransferSender.SendOfferAsync(hub, peerId, plan, token, transfer.LicenseSession).ConfigureAwait(false))
            {
                throw new IOException("无法发送文件传输清单。");
            }
            // After a successful offer the transfer stays in the outgoing table, waiting for the
            // receiver's ResumeRequest or Cancel.
            StatusChanged?.Invoke(new(plan.TransferId, peerId, FileTransferPhase.WaitingForReceiver, 0,
                plan.Manifest.TotalBytes, "已发送请求，等待接收端选择保存位置并确认。", FileTransferPurpose.Direct));
            return plan.TransferId;
        }
        catch
        {
            // Preserve the original admission/offer failure. Only an un-admitted local offer is removed.
            if (outgoing.TryRemove(new KeyValuePair<(Guid PeerId, Guid TransferId), OutgoingTransfer>(
                    (peerId, plan.TransferId), transfer)))
            {
                // Closing with cancel signals its token; disposal waits in the background until
                // every renter has returned.
                transfer.Close(cancel: true);
                Track(DisposeOutgoingWhenIdleAsync(transfer));
            }
            throw;
        }
        finally
        {
            // Returning the rent here, after any Close, lets the idle signal complete when no
            // other renter remains.
            transfer.Return();
        }
    }

    /// <summary>
    /// Clears any pending drop records for the key first, then cancels a matching outgoing
    /// transfer; it returns false when there is no outgoing entry, even if drop records were
    /// removed.
    /// </summary>
    internal bool Cancel(Guid peerId, Guid transferId)
    {
        pendingDropKeys.TryRemove((peerId, transferId), out _);
        pendingDropSessions.TryRemove((peerId, transferId), out _);
        pendingDropDestinations.Remove(peerId, transferId);
        if (!outgoing.TryRemove((peerId, transferId), out var transfer))
        {
            return false;
        }

        // The transfer leaves the table before it is closed, so frames handled later no longer
        // find it.
        transfer.Close(cancel: true);
        Track(DisposeOutgoingWhenIdleAsync(transfer));
        var message = "用户取消"u8.ToArray();
        // The cancel frame is sent under the transfer's own session, and the TrySend result is
        // discarded, so a closed channel still leaves the transfer cancelled locally.
        _ = hub.TrySend(peerId, new DataFrame
        {
            Kind = DataFrameKind.Cancel,
            Sequence = hub.NextSequence(),
            TransferId = transferId,
            ChunkIndex = 0,
            ChunkCount = 1,
            Payload = message
        }, transfer.LicenseSession);
        StatusChanged?.Invoke(new(
            transferId, peerId, FileTransferPhase.Cancelled, 0, transfer.Plan.Manifest.TotalBytes, "文件传输已取消。",
            FileTransferPurpose.Direct));
        return true;
    }

    /// <summary>
    /// Tries the outgoing side first; otherwise it cancels an admitted incoming flow under that
    /// flow's session and notifies the sender only when something matched.
    /// </summary>
    internal async Task<bool> CancelAsync(Guid peerId, Guid transferId, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (Cancel(peerId, transferId)) { return true; }
        var key = (peerId, transferId);
        if (!incoming.TryGetValue(key, out var flow)) { return false; }
        var removedDrop = await CancelIncomingSessionAsync(
            key, flow.LicenseSession, "文件接收已取消，临时文件已清理。").ConfigureAwait(false);
        if (removedDrop)
        {
            SendCancel(peerId, transferId, "用户取消", flow.LicenseSession);
        }
        return removedDrop;
    }

    /// <summary>
    /// Ends incoming work for one key only when the given session matches. It fails any clipboard
    /// pull, closes and drains a matching flow, and removes a drop registered under the same
    /// session. It returns whether anything matched.
    /// </summary>
    private async Task<bool> CancelIncomingSessionAsync(
        (Guid PeerId, Guid TransferId) key, Guid authenticatedSession,
        string status = "发送端取消了文件请求，临时文件已清理。")
    {
        // An empty session never matches anything, so nothing is cancelled.
        if (authenticatedSession == Guid.Empty) { return false; }
        // The clipboard pull fails first, so ReceiveClipboardAsync stops waiting even when no flow
        // exists yet.
        FinishClipboardPull(key.PeerId, key.TransferId, authenticatedSession, null, status);
        var matched = false;
        if (incoming.TryGetValue(key, out var flow))
        {
            // A flow from another session, or one already closed, ends the call at once with
            // false, and pending drop records for the key are left untouched.
            if (flow.LicenseSession != authenticatedSession || !flow.TryRent()) { return false; }
            matched = true;
            // Close cancels the flow token and marks it closed, so new frames can no longer rent
            // it, while the table entry stays until the last renter returns.
            flow.Close();
            terminalOffers.Remember(key.PeerId, authenticatedSession, key.TransferId);
            // Waits without a token for any frame currently holding the gate; Close has already
            // cancelled that frame's work, so the wait ends when it unwinds.
            await flow.Gate.WaitAsync().ConfigureAwait(false);
            try
            {
                await receiver.CancelAsync(key.PeerId, key.TransferId).ConfigureAwait(false);
                receivingTransfers.TryRemove(key, out _);
            }
            finally
            {
                flow.Gate.Release();
                // The rent taken above is returned as terminal, so the flow is removed and
                // disposed once no other renter remains.
                ReturnIncoming(key, flow, terminal: true);
            }
        }

        // Removal by key and session means a drop registered by a newer session survives a cancel
        // that names an older one.
        if (pendingDropSessions.TryRemove(new KeyValuePair<(Guid PeerId, Guid TransferId), Guid>(key, authenticatedSession)))
        {
            matched = true;
            pendingDropKeys.TryRemove(key, out _);
            pendingDropDestinations.Remove(key.PeerId, key.TransferId);
        }
        if (matched)
        {
            StatusChanged?.Invoke(new(key.TransferId, key.PeerId, FileTransferPhase.Cancelled, 0, 0,
                status, FileTransferPurpose.Direct));
        }
        return matched;
    }

    /// <summary>
    /// Runs once. Cancellation and draining happen before any disposal, so background handlers
    /// never touch disposed transfers, flows or epochs.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref disposed, 1) != 0)
        {
            return;
        }
        // Unsubscribing first stops the hub from starting new frame handlers for this controller.
        hub.AuthenticatedFrameReceived -= OnFrameReceived;
        hub.StatusChanged -= OnHubStatusChanged;
        hub.PeerDisconnected -= OnPeerDisconnected;
        // Cancelling the lifetime cancels every linked admission, flow attempt and transfer token
        // at once.
        lifetime.Cancel();
        var activeOutgoing = outgoing.Values.Distinct().ToArray();
        foreach (var transfer in activeOutgoing)
        {
            // Retain admissions until the receiver and background work have drained; removing
            // the strong snapshot before shutdown leaves a stream writing into a disposed file.
            transfer.Close(cancel: true);
        }
        // Waits for tracked handlers, so their rents return before the idle waits below.
        await DrainBackgroundTasksAsync().ConfigureAwait(false);
        foreach (var transfer in activeOutgoing)
        {
            // Completes once the transfer is closed and its last renter has returned.
            await transfer.WhenIdleAsync().ConfigureAwait(false);
            transfer.Dispose();
        }
        outgoing.Clear();
        // The receiver is disposed only after every tracked task has finished, so no frame handler
        // can still call it.
        await receiver.DisposeAsync().ConfigureAwait(false);
        foreach (var flow in incoming.Values.Distinct()) { flow.Dispose(); }
        incoming.Clear();
        lifetime.Dispose();
        // Live and retired epoch sources are disposed last, after all tokens linked to them have
        // been used.
        foreach (var source in sendEpochs.Values.Concat(receiveEpochs.Values).Concat(retiredEpochs))
        {
            source.Dispose();
        }
    }

    /// <summary>
    /// Takes only file-transfer frames; the file clipboard and clipboard sync filter their own from
    /// the same hub event. The payload is copied because the hub reuses its buffer, and a frame
    /// beyond the inbound budget is refused: a dropped chunk is asked for again at commit, any
    /// other frame gets a busy cancel.
    /// </summary>
    private void OnFrameReceived(Guid peerId, DataFrame frame, Guid licenseSession)
    {
        // Other frame kinds are left to the other subscribers of the same hub event.
        if (frame.Kind is not (DataFrameKind.FileManifest or DataFrameKind.FileManifestAdvanced or DataFrameKind.DirectoryManifest or
            DataFrameKind.FileChunk or DataFrameKind.ResumeRequest or DataFrameKind.CommitResult or DataFrameKind.Cancel))
        {
            return;
        }
        // The budget is charged with the payload length before any copy, so an oversized burst is
        // refused without allocation.
        if (!inboundBudget.TryAcquire(frame.Payload.Length, out var lease))
        {
            // Chunks and cancels over budget are dropped without a reply, so there is no cancel
            // storm; manifests and control frames get a busy cancel under the frame's session.
            if (frame.Kind is not (DataFrameKind.FileChunk or DataFrameKind.Cancel))
            {
                SendCancel(peerId, frame.TransferId, "接收端繁忙，请稍后重新发送。", licenseSession);
            }
            return;
        }
        // ToArray copies the payload so the hub can reuse its buffer; the lease moves to the
        // handler, which releases it when it finishes.
        Track(HandleInboundFrameAsync(peerId, frame with { Payload = frame.Payload.ToArray() }, lease, lifetime.Token, licenseSession));
    }

    /// <summary>
    /// Runs one inbound frame and releases its budget lease on every path, including exceptions
    /// from the handler.
    /// </summary>
    private async Task HandleInboundFrameAsync(
        Guid peerId, DataFrame frame, InboundTransferBudget.Lease lease, CancellationToken cancellationToken,
        Guid licenseSession)
    {
        try
        {
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token, cancellationToken);
            // A frame that arrives after shutdown began is dropped, and the lease is still
            // released.
            if (!linked.IsCancellationRequested)
            {
                await HandleFrameGuardedAsync(peerId, frame, linked.Token, licenseSession).ConfigureAwait(false);
            }
        }
        finally
        {
            lease.Dispose();
        }
    }

    /// <summary>
    /// Reacts only to a Connected status with a peer id: transfers whose session is no longer
    /// active are cancelled, and the others are offered again.
    /// </summary>
    private void OnHubStatusChanged(PeerStatusUpdate update)
    {
        if (update.PeerId is not { } peerId || update.Status != TransportStatus.Connected)
        {
            return;
        }

        foreach (var transfer in outgoing
                     .Where(pair => pair.Key.PeerId == peerId)
                     .Select(pair => pair.Value))
        {
            // Cancel removes the entry while this enumeration runs; ConcurrentDictionary
            // enumeration tolerates that.
            if (!hub.IsPaidSessionActive(peerId, transfer.LicenseSession))
            {
                Cancel(peerId, transfer.Plan.TransferId);
                continue;
            }
            // Each re-offer runs as tracked background work so this hub callback returns at once.
            Track(ResendManifestGuardedAsync(peerId, transfer, lifetime.Token));
        }
    }

    /// <summary>
    /// Routes one authenticated frame: ResumeRequest and terminal CommitResult go to the sending
    /// side, and a Cancel for a known outgoing id closes it. Everything else goes through incoming
    /// admission, consent and the receiver. The catch blocks at the end turn failures into a cancel
    /// frame for the peer.
    /// </summary>
    private async Task HandleFrameGuardedAsync(
        Guid peerId, DataFrame frame, CancellationToken cancellationToken,
        Guid licenseSession)
    {
        // Raw hub callbacks may arrive for an already replaced connection while the
        // paid-session gate is being torn down. Suppress payload work unless the exact
        // current authenticated session is active or the frame is part of safety control.
        if (licenseSession == Guid.Empty ||
            !LicenseTrafficPolicy.IsSafetyOrManagement(frame) && !hub.IsPaidSessionActive(peerId, licenseSession))
        {
            // Frames under an empty session are always dropped; other frames need an active
            // session unless the policy classes them as safety or management traffic.
            return;
        }

        try
        {
            // Flag validation runs before dispatch; an invalid combination raises
            // InvalidDataException, which the general catch turns into a cancel and a rejection
            // status.
            ValidateFileFrameFlags(frame);
            if (frame.Kind == DataFrameKind.ResumeRequest)
            {
                await HandleResumeRequestAsync(peerId, frame, cancellationToken, licenseSession).ConfigureAwait(false);
            }
            else if (frame.Kind == DataFrameKind.CommitResult &&
                (frame.Flags & DataFrameFlags.TerminalConfirmation) != 0)
            {
                // Only a CommitResult that carries TerminalConfirmation completes an outgoing
                // transfer; other commit results fall through to incoming handling.
                await CompleteOutgoingAsync(peerId, frame.TransferId, cancellationToken, licenseSession).ConfigureAwait(false);
            }
            else if (frame.Kind == DataFrameKind.Cancel && outgoing.TryGetValue((peerId, frame.TransferId), out var transfer))
            {
                // A sender cancellation must close the receive admission immediately; otherwise retained
                // manifest/chunk state can reject the addressed chunk for several frames before cleanup.
                if (transfer.LicenseSession != licenseSession ||
                    !outgoing.TryRemove(new KeyValuePair<(Guid PeerId, Guid TransferId), OutgoingTransfer>(
                        (peerId, frame.TransferId), transfer)))
                {
                    return;
                }
                transfer.Close(cancel: true);
                // Unlike the other cancellation paths, this one waits here until every renter of
                // the transfer has returned.
                await DisposeOutgoingWhenIdleAsync(transfer).ConfigureAwait(false);
                StatusChanged?.Invoke(new(frame.TransferId, peerId, FileTransferPhase.Rejected, 0,
                    transfer.Plan.Manifest.TotalBytes, "接收端取消或拒绝了文件传输。", FileTransferPurpose.Direct));
            }
            else
            {
                var key = (peerId, frame.TransferId);
                if (frame.Kind == DataFrameKind.Cancel)
                {
                    // A Cancel that does not address an outgoing transfer ends incoming work for
                    // the same key and session.
                    await CancelIncomingSessionAsync(key, licenseSession).ConfigureAwait(false);
                    return;
                }
                // A late transport callback cannot recreate a terminal request or private resume
                // state after permission/session teardown has already removed it. Keep only a bounded
                // terminal fingerprint for this exact offer until its retained admission expires.
                if (terminalOffers.Contains(peerId, licenseSession, frame.TransferId))
                {
                    // An ended offer cannot be reopened under the same session and id; the peer
                    // must start a new transfer.
                    SendCancel(peerId, frame.TransferId, "该文件请求已经结束，请重新发起新的传输。", licenseSession);
                    return;
                }
                // Frames for revoked keys are dropped without a reply, since the revocation path
                // already sent its cancellations.
                if (revokedIncoming.ContainsKey(key))
                {
                    return;
                }
                cancellationToken.ThrowIfCancellationRequested();
                // A null flow means two flows are already admitted or this key's flow is closed.
                var incomingFlow = RentIncoming(key, licenseSession);
                if (incomingFlow is null)
                {
                    SendCancel(peerId, frame.TransferId, "接收任务已达到并发上限，请稍后重新发送。", licenseSession);
                    return;
                }
                // terminal marks that this offer ends with this frame; incomingHeld records that
                // the gate was entered, so only a holder releases it.
                var terminal = false;
                var incomingHeld = false;
                // Keep the authenticated session and the drop destination as one atomic admission token.
                // A peer cannot reuse its public drag identifier after disconnect/reconnect and still receive
                // into a folder reviewed by the previous session.
                using var attempt = CancellationTokenSource.CreateLinkedTokenSource(
                    cancellationToken, lifetime.Token, incomingFlow.Cancellation.Token);
                // Reassigning the parameter makes every later step, and the catch filters below,
                // observe the flow's own cancellation as well.
                cancellationToken = attempt.Token;
                try
                {
                    // After this wait the incoming flow's one-depth permit may have changed
                    // hands while this thread was suspended. Every admission read must therefore
                    // happen inside the critical section as well.
                    await incomingFlow.Gate.WaitAsync(cancellationToken).ConfigureAwait(false);
                    // From here on the finally block must release the gate.
                    incomingHeld = true;
                    // A frame from a different session that rents this key's flow ends it: the
                    // exception reaches the catch with the gate held and marks the offer terminal.
                    if (incomingFlow.LicenseSession != licenseSession)
                    {
                        throw new OperationCanceledException("文件接收任务属于其他认证会话。");
                    }
                    // Live peer settings are read under the gate, so a disabled peer or one
                    // without FileReceive ends the offer with a cancel.
                    if (!peers.TryGetValue(peerId, out var peer) || !peer.Enabled || !peer.Permissions.HasFlag(PeerPermissions.FileReceive))
                    {
                        SendCancel(peerId, frame.TransferId, "设备权限禁止接收文件。", licenseSession);
                        terminal = true;
                        return;
                    }

                    FileTransferManifest? offeredManifest = null;
                    if (frame.Kind is DataFrameKind.FileManifest or DataFrameKind.FileManifestAdvanced)
                    {
                        // The manifest is decoded and checked against the authenticated origin
                        // before any digest or prompt work.
                        offeredManifest = FileTransferManifestCodec.Decode(frame.Payload.Span);
                        ValidateIncomingOffer(peer, frame, offeredManifest);
                        // The digest of the raw payload binds consent to these exact bytes;
                        // clipboard pulls compare it too.
                        var digest = Convert.ToHexString(SHA256.HashData(frame.Payload.Span));
                        // A repeated manifest, such as a re-offer after reconnect, skips the
                        // prompt but must carry the same session and identical bytes.
                        if (incomingFlow.Accepted)
                        {
                            if (incomingFlow.LicenseSession != licenseSession || incomingFlow.ManifestDigest != digest)
                            {
                                throw new InvalidDataException("重复文件请求的认证会话或清单发生变化。");
                            }
                        }
                        else
                        {
                            // The digest is stored before the prompt, so a duplicate that arrives
                            // later is compared against this manifest.
                            incomingFlow.ManifestDigest = digest;
                            // A reviewed public drag previously registered by this peer overrides the one-shot
                            // app default. Keep the id/session exact for this manifest. Duplicate manifests,
                            // granted consumption, and drop records remain absent and therefore continue through the normal prompt.
                            var dropTarget = TakeDropDestination(peerId, frame.TransferId, licenseSession);
                            // The offer shows counts and at most eight relative paths, plus the
                            // identity the user compares before accepting.
                            var offer = new IncomingFileOffer(
                                frame.TransferId,
                                peerId,
                                peer.DisplayName,
                                offeredManifest.DisplayName,
                                offeredManifest.TotalBytes,
                                offeredManifest.Entries.Count(entry => entry.Kind == FileEntryKind.File),
                                offeredManifest.Entries.Count(entry => entry.Kind == FileEntryKind.Directory),
                                [.. offeredManifest.Entries.Take(8).Select(entry => entry.RelativePath)],
                                dropTarget,
                                licenseSession,
                                peer.RemoteDeviceId!.Value,
                                peer.RemoteCertificateFingerprint ?? string.Empty);
                            // Internal clipboard software pulls use the DragDrop offer shape but are authorized by an
                            // exact outstanding paste request ID and manifest hash. They never
                            // select a UI destination or wait for a public drop confirmation.
                            var clipboardDestination = ClipboardDestination(
                                peerId, frame.TransferId, licenseSession, digest);
                            // Order of precedence: a clipboard pull target, then a reviewed drop
                            // folder, then the interactive prompt.
                            var destination = clipboardDestination ?? dropTarget ??
                                await SelectIncomingDestinationAsync(offer, cancellationToken).ConfigureAwait(false);
                            // A null destination means the prompt refused, timed out or was
                            // unavailable; the offer ends here.
                            if (destination is null)
                            {
                                SendCancel(peerId, frame.TransferId, "用户拒绝接收文件。", licenseSession);
                                StatusChanged?.Invoke(new(frame.TransferId, peerId, FileTransferPhase.Rejected, 0,
                                    offeredManifest.TotalBytes, "已拒绝远端文件传输。", FileTransferPurpose.Direct));
                                terminal = true;
                                return;
                            }

                            // Consent can legitimately wait for two minutes. The sender may end or
                            // lose the authenticated session meanwhile; never admit or write late chunks
                            // for that stale grant.
                            cancellationToken.ThrowIfCancellationRequested();
                            // The session and permission checks run again, since the prompt may
                            // have waited up to two minutes.
                            if (!hub.IsPaidSessionActive(peerId, licenseSession))
                            {
                                throw new OperationCanceledException("文件请求的认证会话已结束。");
                            }
                            if (!peer.Permissions.HasFlag(PeerPermissions.FileReceive) || revokedIncoming.ContainsKey(key))
                            {
                                throw new OperationCanceledException(cancellationToken);
                            }
                            // The flow is marked accepted only after every check has passed, so
                            // chunk frames admitted later rely on this one decision.
                            incomingFlow.Accepted = true;
                            incomingFlow.DestinationDirectory = FileReceiveDestination.NormalizeExisting(destination);
                        }
                        offeredManifest = null;
                    }
                    else
                    {
                        // Any frame other than a manifest before acceptance ends the offer, so
                        // data cannot arrive ahead of consent.
                        if (!incomingFlow.Accepted)
                        {
                            SendCancel(peerId, frame.TransferId, "文件数据到达前未获得接收确认。", licenseSession);
                            terminal = true;
                            return;
                        }
                    }

                    cancellationToken.ThrowIfCancellationRequested();
                    // A queued continuation from an earlier session may run after the replacement
                    // session has registered the same drag-derived ID. Reject that exact old grant
                    // before a maliciously retained peer can write manifest or chunk frames.
                    if (incomingFlow.LicenseSession != licenseSession || !hub.IsPaidSessionActive(peerId, licenseSession))
                    {
                        // Either failure here ends the offer through the cancellation catch,
                        // because the gate is held.
                        throw new OperationCanceledException("文件请求的认证会话已结束。");
                    }
                    // The key counts as receiving before the receiver is called, so a revocation
                    // during processing also reaches this transfer. The receiver gets the
                    // destination only with the manifest, and rechecks session and permission
                    // through the callback.
                    receivingTransfers[key] = 0;
                    // The one-shot receiver rejects DirectoryManifest. After its consumer accepted,
                    // the receiver-only advanced inline kind uses the ordinary chunk/progress path.
                    var receiverFrame = frame.Kind == DataFrameKind.FileManifestAdvanced
                        ? frame with { Kind = DataFrameKind.FileManifest }
                        : frame;
                    // Advanced packer planning may take an unbounded number of local I/O rounds. Re-check the
                    // per-transfer admission lease inside that await so permission loss or teardown remains
                    // bound to the requested manifest destination.
                    var result = await receiver.ProcessAsync(peerId, receiverFrame, cancellationToken,
                        receiverFrame.Kind == DataFrameKind.FileManifest ? incomingFlow.DestinationDirectory : null,
                        () => hub.IsPaidSessionActive(peerId, licenseSession) && peer.Permissions.HasFlag(PeerPermissions.FileReceive)).ConfigureAwait(false);
                    // NeedsResume and Completed replies go back to the sender inside the gate, so
                    // replies for one transfer go out in the order the receiver returned them.
                    await HandleReceiveResultAsync(peerId, frame.TransferId, result, cancellationToken,
                        licenseSession).ConfigureAwait(false);
                    // These three results end the offer; Receiving, NeedsResume and
                    // AuthorizationLost keep the flow for further frames.
                    if (result.Status is FileReceiveStatus.Rejected or FileReceiveStatus.Completed or FileReceiveStatus.Failed)
                    {
                        receivingTransfers.TryRemove(key, out _);
                        terminal = true;
                    }
                }
                catch
                {
                    // A failed receive ends this offer once it held the flow's gate.
                    terminal = incomingHeld;
                    // The rethrown exception reaches the outer catches, which decide which cancel
                    // message the sender gets.
                    throw;
                }
                finally
                {
                    // Ending an offer records its fingerprint, cancels the flow token and discards
                    // any partial receiver state before the rent is returned.
                    if (terminal)
                    {
                        terminalOffers.Remember(peerId, licenseSession, frame.TransferId);
                        incomingFlow.Cancel();
                        _ = await receiver.CancelAsync(peerId, frame.TransferId).ConfigureAwait(false);
                        receivingTransfers.TryRemove(key, out _);
                    }
                    // Never retain the final unit on a path that may or may not have spent its
                    // public consent: doing so would remove the sender's only fallback.
                    if (incomingHeld) { incomingFlow.Gate.Release(); }
                    // Only a gate holder ends the flow; a frame that never entered the gate
                    // returns its rent as non-terminal.
                    ReturnIncoming(key, incomingFlow, terminal && incomingHeld);
                }
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Cancellation through the attempt's own tokens fails any pull and sends a cancel
            // without a session, which also clears any drop records for the key whatever their
            // session.
            FinishClipboardPull(peerId, frame.TransferId, licenseSession, null, "文件粘贴已取消。");
            SendCancel(peerId, frame.TransferId, "文件接收请求已取消或超时，请重新发送。");
        }
        catch (OperationCanceledException)
        {
            // Other cancellations, such as a session mismatch or an ended session, report under
            // the frame's session.
            FinishClipboardPull(peerId, frame.TransferId, licenseSession, null, "文件粘贴授权或连接已失效。");
            SendCancel(peerId, frame.TransferId, "文件接收请求的授权或认证会话已结束。", licenseSession);
        }
        catch (Exception error)
        {
            // Any other failure fails the pull, cancels an outgoing transfer with the same id,
            // notifies the peer with the exception message and publishes a rejection.
            FinishClipboardPull(peerId, frame.TransferId, licenseSession, null, error.Message);
            Cancel(peerId, frame.TransferId);
            SendCancel(peerId, frame.TransferId, error.Message, licenseSession);
            StatusChanged?.Invoke(new(frame.TransferId, peerId, FileTransferPhase.Rejected, 0, 0,
                error.Message, FileTransferPurpose.Direct));
        }
    }

    /// <summary>
    /// Each frame kind allows only certain flags: an advanced manifest needs
    /// ConfirmedSavedDestination, manifests and resume requests may carry it, and commit results
    /// may carry TerminalConfirmation. Every other kind needs no flags, so a chunk that carries
    /// TerminalConfirmation is rejected.
    /// </summary>
    private static void ValidateFileFrameFlags(DataFrame frame)
    {
        var valid = frame.Kind switch
        {
            DataFrameKind.FileManifestAdvanced =>
                frame.Flags == DataFrameFlags.ConfirmedSavedDestination,
            DataFrameKind.FileManifest or DataFrameKind.ResumeRequest =>
                frame.Flags is DataFrameFlags.None or DataFrameFlags.ConfirmedSavedDestination,
            DataFrameKind.CommitResult =>
                frame.Flags is DataFrameFlags.None or DataFrameFlags.TerminalConfirmation,
            _ => frame.Flags == DataFrameFlags.None
        };
        if (!valid)
        {
            throw new InvalidDataException("文件传输包含未知或不适用的确认标志。");
        }
    }

    /// <summary>
    /// Requires a non-empty id, ChunkIndex 0, and ChunkCount equal to Math.Max(1, TotalChunks), so
    /// a manifest with zero chunks must announce 1. The origin device must equal the peer's
    /// recorded remote id, so a peer with no recorded id has every offer rejected.
    /// </summary>
    private static void ValidateIncomingOffer(
        PeerSettings peer, DataFrame frame, FileTransferManifest manifest)
    {
        // The authenticated job/source identity is bound to the peer session; a manifest from another
        // origin must not provide a display name or destination choice.
        if (frame.TransferId == Guid.Empty || frame.ChunkIndex != 0 ||
            frame.ChunkCount != Math.Max(1, manifest.TotalChunks) ||
            peer.RemoteDeviceId is not { } remote || manifest.OriginDeviceId != remote)
        {
            throw new InvalidDataException("文件清单与认证来源设备或分块数不一致。");
        }
        if (frame.Kind == DataFrameKind.FileManifestAdvanced && frame.Flags != DataFrameFlags.ConfirmedSavedDestination ||
            frame.Kind == DataFrameKind.FileManifest && frame.Flags is not (DataFrameFlags.None or DataFrameFlags.ConfirmedSavedDestination))
        {
            throw new InvalidDataException("文件请求的保存位置确认标志无效。");
        }
    }

    /// <summary>
    /// Asks the UI for a folder under a deadline linked to the frame token and the lifetime; it
    /// returns a normalized folder, or null for a refusal.
    /// </summary>
    private async Task<string?> SelectIncomingDestinationAsync(
        IncomingFileOffer offer, CancellationToken cancellationToken)
    {
        // Without a registered callback there is nobody to ask, so the offer counts as refused.
        if (ConfirmIncomingAsync is not { } confirm) { return null; }
        var timeout = ReceiveConfirmationTimeout;
        // Only a timeout in (0, 2 minutes] is accepted; outside that range the exception ends this
        // offer through the general catch.
        if (timeout <= TimeSpan.Zero || timeout > TimeSpan.FromMinutes(2))
        {
            throw new InvalidOperationException("文件接收确认期限必须在两分钟内。");
        }

        using var bounded = CancellationTokenSource.CreateLinkedTokenSource(
            cancellationToken, lifetime.Token);
        try
        {
            // The deadline starts only after the linked source exists, so the confirmation window
            // counts from here.
            bounded.CancelAfter(timeout);
            // WaitAsync also releases the permit if a cancellation-ignoring prompt lingers.
            var destination = await confirm(offer, bounded.Token)
                .WaitAsync(bounded.Token).ConfigureAwait(false);
            // A folder returned just as the deadline passed is still discarded.
            bounded.Token.ThrowIfCancellationRequested();
            // The chosen folder is normalized as an existing directory before it is used as a
            // destination.
            return destination is null ? null : FileReceiveDestination.NormalizeExisting(destination);
        }
        catch (OperationCanceledException)
        {
            // A cancelled, unavailable or timed-out prompt is reported to the sender and treated as a refusal.
            SendCancel(offer.PeerId, offer.TransferId,
                "接收方取消选择、界面不可用或确认已超时。", offer.LicenseSession);
            return null;
        }
    }

    /// <summary>
    /// On disconnect this fails clipboard pulls whose session has ended, and cancels every incoming
    /// flow, unconsumed drop registration and outgoing transfer of the peer.
    /// </summary>
    private void OnPeerDisconnected(Guid peerId)
    {
        // A short transport interruption must preserve valid clipboard consent and allow deterministic state to recover.
        // An unauthenticated/stale transport stop may keep paste pending; the explicit per-request
        // deadline and authenticated session gate still bound its lifetime and authority.
        foreach (var pull in clipboardPulls.Where(entry => entry.Key.PeerId == peerId).ToArray())
        {
            // A pull whose session is still active is kept, so a transport blip that leaves the
            // session valid does not fail the paste.
            if (!hub.IsPaidSessionActive(peerId, pull.Value.Session))
            {
                FinishClipboardPull(peerId, pull.Key.TransferId, pull.Value.Session, null, "文件粘贴连接已断开。");
            }
        }

        // Cancel independently of transfer ids so a failed locally-registered offer does not keep its
        // dialog alive (otherwise the peer remains busy until the dialog time limit).
        foreach (var transfer in incoming.Where(entry => entry.Key.PeerId == peerId).ToArray())
        {
            // Every flow of the peer is recorded as ended and cancelled, whatever its session,
            // before the tracked cancel drains it.
            terminalOffers.Remember(peerId, transfer.Value.LicenseSession, transfer.Key.TransferId);
            transfer.Value.Cancel();
            Track(CancelAsync(peerId, transfer.Key.TransferId));
        }
        // Remove an unstarted reviewed drop ID even when no manifest reached the controller; otherwise a later
        // peer-derived identifier could inherit consent that was issued for an earlier OLE operation.
        foreach (var key in pendingDropKeys.Keys.Where(key => key.PeerId == peerId).ToArray())
        {
            // Drop records are cleared by key only, so even those from a still active session are
            // removed.
            pendingDropKeys.TryRemove(key, out _);
            pendingDropSessions.TryRemove(key, out _);
            pendingDropDestinations.Remove(key.PeerId, key.TransferId);
        }
        foreach (var key in outgoing.Keys.Where(key => key.PeerId == peerId).ToArray())
        {
            // Cancel also sends a cancel frame; on a disconnected channel the TrySend result is
            // discarded.
            Cancel(key.PeerId, key.TransferId);
        }
    }

    /// <summary>
    /// Adds a new peer with fresh epochs, or copies an updated record into the existing object
    /// while retiring epochs and cancelling work for any flipped FileSend or FileReceive bit. A new
    /// peer starts with no work to cancel.
    /// </summary>
    internal void UpsertPeer(PeerSettings peer)
    {
        ArgumentNullException.ThrowIfNull(peer);
        List<CancellationTokenSource> retired = [];
        (Guid PeerId, Guid TransferId)[] cancelledOutgoing = [];
        (Guid PeerId, Guid TransferId)[] cancelledReceive = [];
        lock (permissionSync)
        {
            // After disposal every upsert is ignored, so no new epoch sources are created once
            // DisposeAsync has run.
            if (disposed != 0)
            {
                return;
            }
            if (!peers.TryGetValue(peer.Id, out var existing))
            {
                peers[peer.Id] = peer;
                permissionSnapshots[peer.Id] = peer.Permissions;
                sendEpochs[peer.Id] = new CancellationTokenSource();
                receiveEpochs[peer.Id] = new CancellationTokenSource();
            }
            else
            {
                // `existing.Permissions` is the coordinator's authoritative snapshot. Do not adopt the
                // UI/session copy before detecting an intentional permission reduction.
                var previous = permissionSnapshots.GetValueOrDefault(peer.Id, existing.Permissions);
                CopyPeerFields(existing, peer);
                // As in UpdatePeerPermissions, a flip in either direction retires the send epoch
                // and cancels the peer's outgoing transfers.
                if (previous.HasFlag(PeerPermissions.FileSend) != peer.Permissions.HasFlag(PeerPermissions.FileSend))
                {
                    if (sendEpochs.TryGetValue(peer.Id, out var oldSend))
                    {
                        retired.Add(oldSend);
                        // Retired sources are queued right away for disposal in DisposeAsync, and
                        // are cancelled below once the lock is released.
                        retiredEpochs.Add(oldSend);
                    }
                    sendEpochs[peer.Id] = new CancellationTokenSource();
                    cancelledOutgoing = [.. outgoing.Keys.Where(key => key.PeerId == peer.Id)];
                }
                if (previous.HasFlag(PeerPermissions.FileReceive) != peer.Permissions.HasFlag(PeerPermissions.FileReceive))
                {
                    if (receiveEpochs.TryGetValue(peer.Id, out var oldReceive))
                    {
                        retired.Add(oldReceive);
                        retiredEpochs.Add(oldReceive);
                    }
                    receiveEpochs[peer.Id] = new CancellationTokenSource();
                    cancelledReceive = incoming.Keys.Concat(pendingDropKeys.Keys).Concat(receivingTransfers.Keys)
                        .Where(key => key.PeerId == peer.Id).Distinct().ToArray();
                    // Revoked keys are marked under the lock, so a frame handled during the upsert
                    // is already dropped.
                    foreach (var transferKey in cancelledReceive) { revokedIncoming[transferKey] = 0; }
                }
                permissionSnapshots[peer.Id] = peer.Permissions;
            }
        }
        foreach (var source in retired)
        {
            source.Cancel();
        }
        foreach (var transferKey in cancelledOutgoing)
        {
            Cancel(transferKey.PeerId, transferKey.TransferId);
        }
        foreach (var transferKey in cancelledReceive)
        {
            Track(CancelAsync(transferKey.PeerId, transferKey.TransferId));
        }
    }

    /// <summary>
    /// Removes a peer in three steps: it revokes every permission through the normal path, then
    /// drops the peer and its epochs under the lock, then clears the work that the revocation
    /// skipped.
    /// </summary>
    internal void RemovePeer(Guid peerId)
    {
        // Hold the permission gate while changing persistent/admission state: a concurrent settings
        // upsert can otherwise compete with this snapshot and leave deleted peer tasks retained.
        if (!peers.ContainsKey(peerId)) { return; }
        PeerPermissions previous;
        // The permissions before removal decide below which work the revocation already cancelled.
        lock (permissionSync) { previous = permissionSnapshots.GetValueOrDefault(peerId); }
        // Established work uses its existing permission-loss path. The removal then immediately
        // releases the bounded task/telemetry/snapshot state below.
        UpdatePeerPermissions(peerId, PeerPermissions.None);
        CancellationTokenSource? sendSource;
        CancellationTokenSource? receiveSource;
        lock (permissionSync)
        {
            // A concurrent removal that ran first ends this call before any epoch is touched
            // twice.
            if (!peers.TryRemove(peerId, out _))
            {
                return;
            }
            permissionSnapshots.Remove(peerId);
            sendEpochs.Remove(peerId, out sendSource);
            receiveEpochs.Remove(peerId, out receiveSource);
            if (sendSource is not null) { retiredEpochs.Add(sendSource); }
            if (receiveSource is not null) { retiredEpochs.Add(receiveSource); }
        }
        // The removed sources are cancelled outside the lock, ending any admission still linked to
        // them.
        sendSource?.Cancel();
        receiveSource?.Cancel();

        // If FileSend was not set before, the revocation did not cancel outgoing transfers; for
        // example, with only FileReceive set they are cancelled here instead.
        if (!previous.HasFlag(PeerPermissions.FileSend))
        {
            foreach (var key in outgoing.Keys.Where(key => key.PeerId == peerId).ToArray())
            {
                Cancel(key.PeerId, key.TransferId);
            }
        }

        // Drop records are cleared from both tables, since a session entry can outlive its key
        // entry.
        foreach (var key in pendingDropKeys.Keys.Concat(pendingDropSessions.Keys).Where(key => key.PeerId == peerId).Distinct().ToArray())
        {
            pendingDropKeys.TryRemove(key, out _);
            pendingDropSessions.TryRemove(key, out _);
            pendingDropDestinations.Remove(key.PeerId, key.TransferId);
        }
        var incomingKeys = incoming.Keys.Where(key => key.PeerId == peerId).ToArray();
        // If FileReceive was already off, the revocation left incoming flows alone, so they are
        // recorded as ended, cancelled and drained here.
        if (!previous.HasFlag(PeerPermissions.FileReceive))
        {
            foreach (var key in incomingKeys)
            {
                if (incoming.TryGetValue(key, out var flow))
                {
                    terminalOffers.Remember(peerId, flow.LicenseSession, key.TransferId);
                    flow.Cancel();
                    Track(CancelIncomingSessionAsync(key, flow.LicenseSession, "设备已移除，文件接收已停止。"));
                }
            }
        }
        var receiveKeys = receivingTransfers.Keys.Where(key => key.PeerId == peerId).ToArray();
        // Receiving marks for this peer are dropped in every case, so no state remains for a
        // removed peer.
        foreach (var key in receiveKeys) { receivingTransfers.TryRemove(key, out _); }
        if (!previous.HasFlag(PeerPermissions.FileReceive))
        {
            // Receiver state without a flow gets its own cancel when the revocation did not cover
            // it.
            foreach (var key in receiveKeys.Where(key => !incomingKeys.Contains(key)))
            {
                Track(receiver.CancelAsync(key.PeerId, key.TransferId));
            }
        }
        // Every outstanding pull fails under its own session, so its waiting paste stops at once.
        foreach (var key in clipboardPulls.Keys.Where(key => key.PeerId == peerId).ToArray())
        {
            if (clipboardPulls.TryGetValue(key, out var pull))
            {
                FinishClipboardPull(peerId, key.TransferId, pull.Session, null, "设备已移除，文件粘贴已停止。");
            }
        }
        // Revocation marks go last, so a peer added again later under the same id starts without
        // inherited marks.
        foreach (var key in revokedIncoming.Keys.Where(key => key.PeerId == peerId).ToArray()) { revokedIncoming.TryRemove(key, out _); }
    }

    /// <summary>
    /// Copies the listed fields in place; the Id, already equal, is left alone, as is any field not
    /// listed here.
    /// </summary>
    private static void CopyPeerFields(PeerSettings target, PeerSettings source)
    {
        target.RemoteDeviceId = source.RemoteDeviceId;
        target.RemoteCertificateFingerprint = source.RemoteCertificateFingerprint;
        target.CertificatePairingApproved = source.CertificatePairingApproved;
        target.DisplayName = source.DisplayName;
        target.Host = source.Host;
        target.LastKnownAddress = source.LastKnownAddress;
        target.Port = source.Port;
        target.DataPort = source.DataPort;
        target.Enabled = source.Enabled;
        target.RestrictToLocalSubnet = source.RestrictToLocalSubnet;
        target.Permissions = source.Permissions;
    }

    /// <summary>
    /// A reference-counted outgoing transfer. Rents fail after Close, and the idle task completes
    /// once it is closed and the last rent has returned. Gate serializes the work that produces
    /// chunks and offers, and the three settable properties track identical resume requests.
    /// </summary>
    private sealed class OutgoingTransfer(
        FileTransferPlan plan,
        CancellationTokenSource cancellation,
        Guid licenseSession) : IDisposable
    {
        /// <summary>
        /// Number of active rents; every TryRent that succeeds must be matched by exactly one
        /// Return.
        /// </summary>
        private int users;
        private bool closed;
        /// <summary>
        /// Remembers that the token was already cancelled, so repeated closes do not cancel it
        /// again.
        /// </summary>
        private bool cancellationRequested;
        private int disposed;
        private readonly object sync = new();
        private readonly TaskCompletionSource idle = new(TaskCreationOptions.RunContinuationsAsynchronously);
        internal SemaphoreSlim Gate { get; } = new(1, 1);
        internal FileTransferPlan Plan { get; } = plan;
        internal Guid LicenseSession { get; } = licenseSession;
        internal CancellationTokenSource Cancellation { get; } = cancellation;
        internal string? LastResumeFingerprint { get; set; }
        internal bool AwaitingAcknowledgement { get; set; }
        internal int SameResumeRetryCount { get; set; }

        /// <summary>
        /// Fails once Close has run, so no new work starts on a transfer that is being completed or
        /// cancelled.
        /// </summary>
        internal bool TryRent()
        {
            lock (sync)
            {
                if (closed)
                {
                    return false;
                }
                users++;
                return true;
            }
        }

        /// <summary>
        /// Throws on an unmatched Return; the idle signal is set outside the lock when the last
        /// rent of a closed transfer is returned.
        /// </summary>
        internal void Return()
        {
            var complete = false;
            lock (sync)
            {
                if (users <= 0)
                {
                    throw new InvalidOperationException("文件发送任务引用计数无效。");
                }
                users--;
                complete = closed && users == 0;
            }
            if (complete)
            {
                idle.TrySetResult();
            }
        }

        /// <summary>
        /// Marks the transfer closed; with cancel it signals the token at most once, across every
        /// call. A close without cancel, as on completion, leaves the token alone, and idle
        /// completes at once when there are no renters.
        /// </summary>
        internal void Close(bool cancel)
        {
            var complete = false;
            var signalCancellation = false;
            lock (sync)
            {
                closed = true;
                signalCancellation = cancel && !cancellationRequested;
                cancellationRequested |= cancel;
                complete = users == 0;
            }
            if (signalCancellation)
            {
                Cancellation.Cancel();
            }
            if (complete)
            {
                idle.TrySetResult();
            }
        }

        internal Task WhenIdleAsync() => idle.Task;
        /// <summary>
        /// Disposes the token source and gate once; callers wait for idle first, so no renter still
        /// uses them.
        /// </summary>
        public void Dispose()
        {
            if (Interlocked.Exchange(ref disposed, 1) != 0)
            {
                return;
            }
            Cancellation.Dispose();
            Gate.Dispose();
        }
    }

    /// <summary>
    /// A reference-counted incoming flow that stays open across non-terminal frames. It closes only
    /// when a terminal return or Close has happened and the last renter has returned. Its gate
    /// holds one frame at a time, and the remaining properties carry the consent state.
    /// </summary>
    private sealed class IncomingFlow : IDisposable
    {
        private int users;
        private bool terminal;
        private bool closed;
        private int disposed;
        internal bool Accepted { get; set; }
        internal Guid LicenseSession { get; }
        internal string? ManifestDigest { get; set; }
        internal string? DestinationDirectory { get; set; }
        internal SemaphoreSlim Gate { get; } = new(1, 1);
        internal CancellationTokenSource Cancellation { get; } = new();
        private readonly object sync = new();
        internal IncomingFlow(Guid licenseSession) => LicenseSession = licenseSession;
        internal bool TryRent()
        {
            lock (sync)
            {
                if (closed)
                {
                    return false;
                }
                users++;
                return true;
            }
        }

        /// <summary>
        /// The terminal flag is sticky across renters. For example, with two renters a terminal
        /// return leaves one renter and gives false; the next return gives true, even if it is
        /// non-terminal, and the caller then removes the flow.
        /// </summary>
        internal bool Return(bool isTerminal)
        {
            lock (sync)
            {
                terminal |= isTerminal;
                if (users <= 0)
                {
                    throw new InvalidOperationException("文件接收任务引用计数无效。");
                }
                users--;
                if (!terminal || users != 0)
                {
                    return false;
                }
                closed = true;
                return true;
            }
        }

        /// <summary>
        /// Cancels, then marks the flow terminal and closed; it returns whether no renter remains.
        /// </summary>
        internal bool Close()
        {
            Cancel();
            lock (sync)
            {
                terminal = true;
                closed = true;
                return users == 0;
            }
        }

        /// <summary>
        /// The flow can already be disposed by ReturnIncoming or DisposeAsync while a disconnect or
        /// removal sweep still holds it, so disposal is ignored here.
        /// </summary>
        internal void Cancel()
        {
            try { Cancellation.Cancel(); }
            catch (ObjectDisposedException) { }
        }

        /// <summary>
        /// Runs once even when ReturnIncoming and DisposeAsync both reach the same flow.
        /// </summary>
        public void Dispose()
        {
            if (Interlocked.Exchange(ref disposed, 1) == 0)
            {
                Gate.Dispose();
                Cancellation.Dispose();
            }
        }
    }

    /// <summary>
    /// Handles the receiver's request for missing chunks: it validates the bitmap against the plan,
    /// streams the requested chunks with a commit under the gate, and drops the transfer with a
    /// cancel when the source cannot be read.
    /// </summary>
    private async Task HandleResumeRequestAsync(
        Guid peerId, DataFrame frame, CancellationToken cancellationToken, Guid licenseSession)
    {
        if (!outgoing.TryGetValue((peerId, frame.TransferId), out var transfer))
        {
            // An unknown id gets a cancel, so the receiver stops asking.
            SendCancel(peerId, frame.TransferId, "发送端没有对应的文件任务。", licenseSession);
            return;
        }
        // A request from another session, or for a closed transfer, is ignored without a reply.
        if (licenseSession == Guid.Empty || transfer.LicenseSession != licenseSession || !transfer.TryRent())
        {
            return;
        }

        try
        {
            // The receiver must confirm its saved destination, and the session must still be
            // active before any source bytes are read.
            if (frame.Flags != DataFrameFlags.ConfirmedSavedDestination || !hub.IsPaidSessionActive(peerId, transfer.LicenseSession))
            {
                throw new InvalidDataException("接收端未确认本次保存位置或认证会话已改变，请两台均升级并重新发送。");
            }

            // The decoded bitmap must describe the plan's chunk count, and the frame header must
            // announce Math.Max(1, that count).
            var resumeMap = FileResumeMap.Decode(frame.Payload.Span);
            if (resumeMap.TotalChunks != transfer.Plan.Manifest.TotalChunks)
            {
                throw new InvalidDataException("续传位图与发送任务不一致。");
            }
            if (frame.ChunkIndex != 0 || frame.ChunkCount != Math.Max(1, resumeMap.TotalChunks))
            {
                throw new InvalidDataException("续传请求的分块头与发送任务不一致。");
            }
            // Waiting uses the frame token, but streaming below uses the transfer's token.
            await transfer.Gate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                // The receiver repeatedly asks for the entire unresolved bitmap. While a queued
                // ResumeRequest is waiting behind this transfer mutex, a new missing-chunk NAK or
                // an earlier data-connection retry may already have made it stale. Serialize only
                // live producer work; a trivially different bitmap is normal, while a repeated
                // identical request is an explicit bounded stall rather than an infinite request loop.
                var fingerprint = Convert.ToHexString(SHA256.HashData(frame.Payload.Span));
                // Only identical stalls at the same state count toward aborting.
                if (transfer.AwaitingAcknowledgement && transfer.LastResumeFingerprint is { } previousUnsafe &&
                    string.Equals(previousUnsafe,
                        Convert.ToHexString(SHA256.HashData(frame.Payload.Span)), StringComparison.Ordinal))
                {
                    // Counts identical bitmaps while a send is awaiting acknowledgement. The first
                    // request stores the fingerprint and repeats push the count to 1, 2, then 3,
                    // so the fourth identical request in a row throws.
                    transfer.SameResumeRetryCount++;
                    if (transfer.SameResumeRetryCount > 2)
                    {
                        throw new InvalidDataException("接收端连续三次报告相同缺块，文件源可能在传输期间发生变化。");
                    }
                }
                else
                {
                    // A different bitmap, or no send awaiting acknowledgement, resets the count.
                    transfer.SameResumeRetryCount = 0;
                }
                transfer.LastResumeFingerprint = fingerprint;
                transfer.AwaitingAcknowledgement = true;
                // Progress reports go through Progress<T>, so StatusChanged may fire on another
                // thread than the sender.
                var progress = new Progress<FileTransferProgress>(value =>
                    StatusChanged?.Invoke(new(value.TransferId, peerId, FileTransferPhase.Sending,
                        value.TransferredBytes, value.TotalBytes,
                        $"正在发送 {value.TransferredChunks}/{value.TotalChunks} 个分块",
                        FileTransferPurpose.Direct)));
                // Streaming is bound to the transfer's own cancellation, so it stops on controller
                // disposal, an epoch change or Close, not when this frame's handler ends.
                if (!await FileTransferSender.SendChunksAndCommitAsync(
                        hub, peerId, transfer.Plan, resumeMap, progress, transfer.Cancellation.Token,
                        transfer.LicenseSession).ConfigureAwait(false))
                {
                    // False means the channel dropped; the transfer stays registered, and clearing
                    // the flag keeps the next identical request after reconnect from counting as a
                    // stall.
                    transfer.AwaitingAcknowledgement = false;
                    StatusChanged?.Invoke(new(frame.TransferId, peerId, FileTransferPhase.WaitingForReceiver, 0,
                        transfer.Plan.Manifest.TotalBytes, "数据通道已断开，重连后将从缺失分块继续。",
                        FileTransferPurpose.Direct));
                    return;
                }

                // Sending is done; the transfer waits for the receiver's terminal CommitResult.
                StatusChanged?.Invoke(new(frame.TransferId, peerId, FileTransferPhase.Verifying,
                    transfer.Plan.Manifest.TotalBytes, transfer.Plan.Manifest.TotalBytes,
                    "发送完成，等待接收端 SHA-256 校验。", FileTransferPurpose.Direct));
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidDataException)
            {
                // ConfirmSaved is the last point at which source drift can be detected. A nonfinite,
                // overlapping, or non-regular source must attempt a bounded protocol Cancel before local admission is removed.
                transfer.AwaitingAcknowledgement = false;
                // Removal by instance only closes this transfer if no completion or cancel removed
                // it first.
                if (outgoing.TryRemove(new KeyValuePair<(Guid PeerId, Guid TransferId), OutgoingTransfer>(
                        (peerId, frame.TransferId), transfer)))
                {
                    transfer.Close(cancel: true);
                    Track(DisposeOutgoingWhenIdleAsync(transfer));
                }
                // Only IO, access and data errors are handled here; a cancellation passes up to
                // the caller's catch blocks.
                SendCancel(peerId, frame.TransferId, error.Message, licenseSession);
                StatusChanged?.Invoke(new(frame.TransferId, peerId, FileTransferPhase.Rejected, 0,
                    transfer.Plan.Manifest.TotalBytes, "文件源无法继续读取：" + error.Message,
                    FileTransferPurpose.Direct));
            }
            finally
            {
                // The gate is released before the rent is returned, so Dispose never runs while
                // this handler still holds the gate.
                transfer.Gate.Release();
            }
        }
        finally
        {
            transfer.Return();
        }
    }

    /// <summary>
    /// Turns a receiver result into replies and status. NeedsResume sends the bitmap, Completed
    /// sends a terminal commit and completes a clipboard pull, and Rejected cancels.
    /// AuthorizationLost fails the pull but keeps the flow, and other results send nothing.
    /// </summary>
    private async Task HandleReceiveResultAsync(
        Guid peerId, Guid transferId, FileReceiveResult result, CancellationToken cancellationToken,
        Guid licenseSession)
    {
        switch (result.Status)
        {
            case FileReceiveStatus.NeedsResume:
                // A NeedsResume result without a map sends nothing and waits for further frames.
                if (result.ResumeMap is not null)
                {
                    var payload = result.ResumeMap.Encode();
                    // A failed send throws, and the frame handler turns that into a cancel for the
                    // offer.
                    if (!await hub.SendAsync(peerId, new DataFrame
                    {
                        Kind = DataFrameKind.ResumeRequest,
                        Sequence = hub.NextSequence(),
                        TransferId = transferId,
                        ChunkIndex = 0,
                        ChunkCount = Math.Max(1, result.ResumeMap.TotalChunks),
                        Flags = DataFrameFlags.ConfirmedSavedDestination,
                        Payload = payload
                    }, cancellationToken, licenseSession).ConfigureAwait(false))
                    {
                        throw new IOException("无法发送文件续传位图。");
                    }
                    StatusChanged?.Invoke(new(transferId, peerId, FileTransferPhase.Receiving, 0, 0,
                        $"已请求 {result.ResumeMap.RequestedChunks} 个缺失分块。", FileTransferPurpose.Direct));
                }
                break;
            case FileReceiveStatus.Receiving when result.Progress is { } progress:
                StatusChanged?.Invoke(new(transferId, peerId, FileTransferPhase.Receiving,
                    progress.TransferredBytes, progress.TotalBytes,
                    $"正在接收 {progress.TransferredChunks}/{progress.TotalChunks} 个分块", FileTransferPurpose.Direct));
                break;
            case FileReceiveStatus.Completed:
                // The commit is sent before the pull completes, so a failed send fails the paste
                // rather than handing back a path the sender never heard about.
                if (!await hub.SendAsync(peerId, new DataFrame
                {
                    Kind = DataFrameKind.CommitResult,
                    Sequence = hub.NextSequence(),
                    TransferId = transferId,
                    ChunkIndex = 0,
                    ChunkCount = 1,
                    Flags = DataFrameFlags.TerminalConfirmation
                }, cancellationToken, licenseSession).ConfigureAwait(false))
                {
                    throw new IOException("无法发送文件完成确认。");
                }
                // True only when a pull under this session was waiting, which switches the status
                // message and purpose.
                var clipboardCompleted = FinishClipboardPull(
                    peerId, transferId, licenseSession, result.CompletedPath);
                StatusChanged?.Invoke(new(transferId, peerId, FileTransferPhase.Completed, 0, 0,
                    clipboardCompleted ? "粘贴文件已传输并校验，等待 Windows 保存到粘贴位置。" : "文件已安全保存到 " + result.CompletedPath,
                    clipboardCompleted ? FileTransferPurpose.ClipboardPull : FileTransferPurpose.Direct));
                break;
            case FileReceiveStatus.Rejected:
                FinishClipboardPull(peerId, transferId, licenseSession, null, result.RejectionReason);
                SendCancel(peerId, transferId, result.RejectionReason ?? "接收端拒绝文件传输。", licenseSession);
                break;
            case FileReceiveStatus.AuthorizationLost:
                FinishClipboardPull(peerId, transferId, licenseSession, null, "授权失效，粘贴已停止。");
                StatusChanged?.Invoke(new(transferId, peerId, FileTransferPhase.Receiving, 0, 0,
                    "授权失效，停止发布文件；已保存文件保留，未发布暂存等待重新授权与确认。", FileTransferPurpose.Direct));
                break;
        }
    }

    /// <summary>
    /// Offers an outgoing transfer again after reconnect under the gate, and clears the
    /// acknowledgement flag, so the next resume request starts a fresh stall count.
    /// </summary>
    private async Task ResendManifestGuardedAsync(
        Guid peerId, OutgoingTransfer transfer, CancellationToken cancellationToken)
    {
        // A closed transfer is not offered again.
        if (!transfer.TryRent())
        {
            return;
        }
        var gateEntered = false;
        // A reconnect can race with explicit task cancellation. Stop before taking the producer mutex
        // or touching source descriptors once the admission that named this task has been cancelled.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(
            cancellationToken, transfer.Cancellation.Token);
        cancellationToken = linked.Token;
        try
        {
            await transfer.Gate.WaitAsync(cancellationToken).ConfigureAwait(false);
            gateEntered = true;
            transfer.AwaitingAcknowledgement = false;
            // A failed offer is reported as a status, and the transfer stays registered for the
            // next reconnect.
            if (!await FileTransferSender.SendOfferAsync(hub, peerId, transfer.Plan, cancellationToken, transfer.LicenseSession).ConfigureAwait(false))
            {
                throw new IOException("数据通道尚未恢复。");
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Cancellation of the transfer or controller ends the re-offer silently.
            return;
        }
        catch (Exception error)
        {
            StatusChanged?.Invoke(new(transfer.Plan.TransferId, peerId, FileTransferPhase.WaitingForReceiver, 0,
                transfer.Plan.Manifest.TotalBytes, "恢复文件任务失败：" + error.Message,
                FileTransferPurpose.Direct));
        }
        finally
        {
            if (gateEntered)
            {
                transfer.Gate.Release();
            }
            transfer.Return();
        }
    }

    /// <summary>
    /// Completes an outgoing transfer on the receiver's terminal confirmation, only for the exact
    /// session. It waits until every source read has returned before disposing it and reporting
    /// completion.
    /// </summary>
    private async Task CompleteOutgoingAsync(
        Guid peerId, Guid transferId, CancellationToken cancellationToken, Guid licenseSession)
    {
        if (!outgoing.TryGetValue((peerId, transferId), out var transfer) ||
            licenseSession == Guid.Empty || transfer.LicenseSession != licenseSession)
        {
            return;
        }
        // Removal by instance means two confirmations cannot both complete the same transfer.
        if (!outgoing.TryRemove(new KeyValuePair<(Guid PeerId, Guid TransferId), OutgoingTransfer>(
                (peerId, transferId), transfer)))
        {
            return;
        }

        // Confirm only after all admitted source reads and local cleanup have completed.
        transfer.Close(cancel: false);
        // Any resume handler still streaming returns its rent before this wait ends.
        await transfer.WhenIdleAsync().ConfigureAwait(false);
        transfer.Dispose();
        StatusChanged?.Invoke(new(
            transferId,
            peerId,
            FileTransferPhase.Completed,
            transfer.Plan.Manifest.TotalBytes,
            transfer.Plan.Manifest.TotalBytes,
            "接收端已完成 SHA-256 校验。",
            FileTransferPurpose.Direct));
    }

    /// <summary>
    /// Used by tracked background cleanup, so a caller does not wait for renters to return.
    /// </summary>
    private static async Task DisposeOutgoingWhenIdleAsync(OutgoingTransfer transfer)
    {
        await transfer.WhenIdleAsync().ConfigureAwait(false);
        transfer.Dispose();
    }

    /// <summary>
    /// Clears drop records and sends a cancel frame. Without a session the drop session is removed
    /// whatever its value; with one, the records go only when the recorded session matches. The
    /// reason is cut to 512 UTF-16 characters, at most 1,536 UTF-8 bytes.
    /// </summary>
    private void SendCancel(Guid peerId, Guid transferId, string reason, Guid? licenseSession = default)
    {
        var key = (peerId, transferId);
        if (licenseSession is null) { pendingDropSessions.TryRemove(key, out _); }
        if (licenseSession is not { } expectedSession ||
            pendingDropSessions.TryRemove(new KeyValuePair<(Guid PeerId, Guid TransferId), Guid>(key, expectedSession)))
        {
            pendingDropKeys.TryRemove(key, out _);
            pendingDropDestinations.Remove(peerId, transferId);
        }
        var payload = System.Text.Encoding.UTF8.GetBytes(
            reason.Length <= 512 ? reason : reason[..512]);
        // The TrySend result is discarded; a null session is passed through to the hub unchanged.
        _ = hub.TrySend(peerId, new DataFrame
        {
            Kind = DataFrameKind.Cancel,
            Sequence = hub.NextSequence(),
            TransferId = transferId,
            ChunkIndex = 0,
            ChunkCount = 1,
            Payload = payload
        }, licenseSession);
    }

    /// <summary>
    /// Registers a task under a random id so disposal can await it; the continuation runs
    /// synchronously when the task finishes and removes the entry again.
    /// </summary>
    private void Track(Task task)
    {
        var id = Guid.NewGuid();
        backgroundTasks[id] = task;
        _ = task.ContinueWith(
            static (completedTask, state) =>
            {
                // Dereference the already observed terminal task. Accessing Exception marks its
                // failure handled while leaving cancellation and ordinary completion unchanged.
                _ = completedTask.Exception;
                var (controller, key) = ((FileTransferController, Guid))state!;
                controller.backgroundTasks.TryRemove(key, out _);
            },
            (this, id),
            CancellationToken.None,
            TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
    }

    /// <summary>
    /// Awaits tracked tasks until two consecutive snapshots are empty, with a yield between them,
    /// so a task tracked just before shutdown is still awaited.
    /// </summary>
    private async Task DrainBackgroundTasksAsync()
    {
        // A task created just before shutdown can become visible after the first empty snapshot.
        // Require two consecutive empty snapshots with yields so its removal handler can run.
        for (var emptySnapshots = 0; emptySnapshots < 2;)
        {
            var snapshot = backgroundTasks.Values.ToArray();
            if (snapshot.Length == 0)
            {
                emptySnapshots++;
                await Task.Yield();
                continue;
            }
            emptySnapshots = 0;
            // WhenAll rethrows one failure; only cancellation, disposal and IO exceptions are
            // absorbed here, and any other exception type leaves DisposeAsync.
            try { await Task.WhenAll(snapshot).ConfigureAwait(false); }
            catch (Exception error) when (error is OperationCanceledException or ObjectDisposedException
                or IOException) { }
        }
    }
}
