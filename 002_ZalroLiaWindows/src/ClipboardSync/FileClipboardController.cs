/*
 * Bridges copied files between the Windows clipboard on this machine and connected peers. A local
 * copy is read after a short delay, turned into a transfer plan, and its manifest is offered to
 * each peer whose current session has finished the capability handshake. A peer asks for the files
 * with the offer id plus a SHA-256 of the manifest, and that request starts a send. An incoming
 * manifest becomes a virtual file DataObject on the clipboard, but only a real paste
 * (AuthorizePaste, then a shell read within 5 s at the same clipboard sequence) starts the
 * download into a cache. State is changed on the dispatcher thread: network, task and shell
 * callbacks come back in through Post, QueueFrame or ReadOnPasteDispatcher. A clipboard change,
 * cancel frame, permission loss, peer removal or session change withdraws the affected offers.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Threading;
using ZalroLia.Core.Configuration;
using ZalroLia.Core.DataTransfer;
using ZalroLia.Core.FileTransfer;
using ZalroLia.Core.Transport;
using ZalroLia.Windows.FileTransfer;
using System.Threading;
using ZalroLia.Windows.Interop;
using System.Diagnostics;
using System;

namespace ZalroLia.Windows.ClipboardSync;

/// <summary>必须在持久 WPF STA 线程使用；对象保持同一剪贴板监视器会话，停止时撤回数据。</summary>
internal sealed class FileClipboardController : IAsyncDisposable
{
    /// <summary>
    /// The dispatcher comes from the window, and every VerifyAccess, Post and nested frame uses it,
    /// so all calls except AuthorizePaste and frame intake must come from that window's thread.
    /// </summary>
    private readonly Dispatcher dispatcher; private readonly AppSettings settings; private readonly MultiPeerDataHub hub; private readonly FileTransferController files;
    private readonly WindowsClipboardBridge bridge;
    /// <summary>
    /// Peer settings keyed by id. UpsertPeer updates existing entries in place with CopyPeerFields
    /// instead of replacing them.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, PeerSettings> peers;
    /// <summary>
    /// Holds the session token in which each peer answered a capability frame. CanSend and
    /// CanReceive require it to equal the current paid session, so after a reconnect with a new
    /// token both are off until a new handshake.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, Guid> capabilities = new();
    /// <summary>
    /// Holds the session that a running probe loop targets for each peer, so a second loop for the
    /// same session is not started.
    /// </summary>
    private readonly Dictionary<Guid, Guid> capabilityProbeSessions = [];
    /// <summary>
    /// Records the session in which the local manifest was offered to each peer. A request is
    /// accepted only in that same session, and ClearLocal sends its cancels to these entries.
    /// </summary>
    private readonly Dictionary<Guid, Guid> advertisedSessions = [];
    /// <summary>
    /// Holds outgoing transfers in flight, keyed by peer and the requester's transfer id and mapped
    /// to their session. HandleClipboardFrame allows at most two at a time.
    /// </summary>
    private readonly Dictionary<(Guid PeerId, Guid Transfer), Guid> requestedTransfers = [];
    /// <summary>
    /// Holds tasks started through Track. DisposeAsync awaits a snapshot of them.
    /// </summary>
    private readonly HashSet<Task> operations = [];
    /// <summary>
    /// Cancelled once, on dispose. Capture, download, probe delay, send and paste marshalling
    /// tokens all derive from it.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    private CancellationTokenSource? captureCancellation;
    private FileTransferPlan? localPlan;
    /// <summary>
    /// The one incoming offer now on the clipboard. Callbacks compare it by reference to their
    /// captured offer to detect that it has been replaced or abandoned.
    /// </summary>
    private RemoteOffer? remoteOffer;
    private bool started, disposed;
    /// <summary>
    /// Counts frame handlers waiting on the dispatcher. QueueFrame changes it with Interlocked
    /// because frames may arrive on other threads.
    /// </summary>
    private int queuedFrames;
    /// <summary>
    /// Set by AuthorizePaste and consumed at most once by RequirePasteIntent.
    /// </summary>
    private PasteIntent? pasteIntent;
    internal event Action<string>? StatusChanged;
    /// <summary>
    /// When these hooks are set, each one is used instead of the native clipboard, sequence or
    /// cache call.
    /// </summary>
    internal Action<VirtualFileClipboardDataObject>? SetClipboardOverride { get; set; }
    internal Action<VirtualFileClipboardDataObject>? ClearClipboardOverride { get; set; }
    internal Func<uint>? ClipboardSequenceOverride { get; set; }
    internal Func<System.Windows.IDataObject?>? ReadClipboardOverride { get; set; }
    internal Func<long, FileClipboardCache>? CacheFactoryOverride { get; set; }

    internal FileClipboardController(Window window, AppSettings settings, MultiPeerDataHub hub, FileTransferController files)
    {
        dispatcher = window.Dispatcher; this.settings = SettingsNormalizer.Normalize(settings);
        this.hub = hub; this.files = files;
        // The map is built from the normalised settings. ToDictionary throws if two peers share an
        // id.
        peers = new(this.settings.Peers.ToDictionary(static peer => peer.Id));
        bridge = new WindowsClipboardBridge(window);
    }
    /// <summary>
    /// Repeated calls return early. If observeSystemClipboard is false, the bridge is not started
    /// and no initial capture runs, but handlers are still wired.
    /// </summary>
    internal void Start(bool observeSystemClipboard = true)
    {
        dispatcher.VerifyAccess();
        if (started) return;
        if (observeSystemClipboard) bridge.Start();
        bridge.ClipboardChanged += OnClipboardChanged;
        hub.AuthenticatedFrameReceived += OnFrameReceived; hub.StatusChanged += OnHubStatusChanged;
        hub.PeerDisconnected += OnDisconnected; files.StatusChanged += OnFileStatusChanged;
        started = true;
        // Peers that connected before these subscriptions raised no Connected event here, so they
        // are probed now.
        foreach (var peer in hub.ConnectedPeerIds) ProbeCapability(peer);
        // Sequence 0 only triggers a capture of whatever is already on the clipboard; the argument
        // itself is not read.
        if (observeSystemClipboard) OnClipboardChanged(0);
    }
    internal void UpdatePeerPermissions(Guid peerId, PeerPermissions permissions)
    {
        dispatcher.VerifyAccess();
        if (!peers.TryGetValue(peerId, out var peer)) return;
        peer.Permissions = permissions;
        // The order matters. Losing send permission drops the advertisement record and cancels
        // outgoing transfers. Losing receive permission abandons this peer's incoming offer. If
        // sending is allowed, the offer is re-sent, and AdvertiseLocal still checks capability and
        // session itself.
        if (!FileClipboardProtocol.CanSend(permissions))
        {
            advertisedSessions.Remove(peerId);
            CancelRequestedTransfers(peerId);
        }
        if (!FileClipboardProtocol.CanReceive(permissions) && remoteOffer?.PeerId == peerId) AbandonRemote();
        if (FileClipboardProtocol.CanSend(permissions)) AdvertiseLocal(peerId);
    }
    /// <summary>
    /// The new permissions are copied but not acted on here. Unlike UpdatePeerPermissions, this
    /// sends nothing and cancels nothing.
    /// </summary>
    internal void UpsertPeer(PeerSettings peer)
    {
        ArgumentNullException.ThrowIfNull(peer);
        dispatcher.VerifyAccess();
        if (disposed) return;
        if (peers.TryGetValue(peer.Id, out var existing)) CopyPeerFields(existing, peer);
        else peers[peer.Id] = peer;
    }
    /// <summary>
    /// Passing PeerPermissions.None first tears down outgoing and incoming state through the same
    /// path as a permission change. The later removals clear what that path keeps, such as
    /// capability and probe records.
    /// </summary>
    internal void RemovePeer(Guid peerId)
    {
        dispatcher.VerifyAccess();
        if (!peers.ContainsKey(peerId)) return;
        UpdatePeerPermissions(peerId, PeerPermissions.None);
        peers.TryRemove(peerId, out _);
        capabilities.TryRemove(peerId, out _);
        capabilityProbeSessions.Remove(peerId);
        advertisedSessions.Remove(peerId);
        CancelRequestedTransfers(peerId);
        if (remoteOffer?.PeerId == peerId) AbandonRemote();
    }
    /// <summary>
    /// Copies every field except Id, so the existing instance stays in the map.
    /// </summary>
    private static void CopyPeerFields(PeerSettings target, PeerSettings source)
    {
        target.RemoteDeviceId = source.RemoteDeviceId;
        target.RemoteCertificateFingerprint = source.RemoteCertificateFingerprint;
        target.CertificatePairingApproved = source.CertificatePairingApproved;
        target.DisplayName = source.DisplayName; target.Host = source.Host; target.LastKnownAddress = source.LastKnownAddress;
        target.Port = source.Port; target.DataPort = source.DataPort; target.Enabled = source.Enabled;
        target.RestrictToLocalSubnet = source.RestrictToLocalSubnet; target.Permissions = source.Permissions;
    }
    /// <summary>
    /// Every gate must hold. For example, if the capability was recorded in session A but the hub
    /// now reports session B, this returns false until a capability frame arrives in session B.
    /// </summary>
    private bool CanSend(Guid peer, Guid session) => settings.EnableFileClipboard && !disposed && peers.TryGetValue(peer, out var target)
        && target.Enabled && FileClipboardProtocol.CanSend(target.Permissions) && session != Guid.Empty && hub.IsPaidSessionActive(peer, session)
        && capabilities.GetValueOrDefault(peer) == session;
    /// <summary>
    /// Uses the same gates as CanSend, except that receive permission is checked.
    /// </summary>
    private bool CanReceive(Guid peer, Guid session) => settings.EnableFileClipboard && !disposed
        && peers.TryGetValue(peer, out var target) && target.Enabled && FileClipboardProtocol.CanReceive(target.Permissions)
        && session != Guid.Empty && hub.IsPaidSessionActive(peer, session) && capabilities.GetValueOrDefault(peer) == session;
    /// <summary>
    /// Posts are dropped once dispatcher shutdown has begun. The disposed flag is read when the
    /// action runs, so actions queued before dispose do nothing. Exceptions become status text.
    /// </summary>
    private void Post(Action action)
    {
        if (dispatcher.HasShutdownStarted) return;
        dispatcher.BeginInvoke(() =>
        {
            if (disposed) return;
            try { action(); }
            catch (Exception ex) { StatusChanged?.Invoke($"文件剪贴板：{ex.Message}"); }
        });
    }
    /// <summary>
    /// The continuation runs on the thread pool and posts the removal back, because operations is
    /// an unsynchronised HashSet used only on the dispatcher. A faulted task is reported through
    /// StatusChanged.
    /// </summary>
    private void Track(Task task)
    {
        dispatcher.VerifyAccess();
        operations.Add(task);
        _ = task.ContinueWith(completed => Post(() =>
        {
            operations.Remove(completed);
            if (completed.IsFaulted) StatusChanged?.Invoke($"文件剪贴板：{completed.Exception.GetBaseException().Message}");
        }), CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
    }
    private uint ClipboardSequence() => ClipboardSequenceOverride?.Invoke() ?? NativeMethods.GetClipboardSequenceNumber();
    /// <summary>
    /// If the clipboard still holds the DataObject this controller placed, the change came from
    /// that placement and is ignored. Any other change abandons the remote offer, stops the earlier
    /// capture, withdraws the local offer, and then starts a new capture.
    /// </summary>
    private void OnClipboardChanged(uint sequence)
    {
        dispatcher.VerifyAccess();
        if (disposed) return;
        if (remoteOffer?.Data is { } offered && VirtualFileClipboardNative.IsCurrent(offered)) return;
        AbandonRemote();
        captureCancellation?.Cancel();
        ClearLocal();
        if (!settings.EnableFileClipboard) return;
        var cancellation = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        // The previous source was cancelled above and is disposed only after that cancel.
        captureCancellation?.Dispose(); captureCancellation = cancellation;
        Track(CaptureLocalAsync(cancellation.Token));
    }
    private async Task CaptureLocalAsync(CancellationToken token)
    {
        try
        {
            // The 100 ms wait lets clipboard owners finish writing. A newer change cancels this
            // token during the wait.
            await Task.Delay(100, token).ConfigureAwait(true);
            // The sequence is read before the data. It is compared again after planning, so a plan
            // built from data that has since been replaced is thrown away.
            var sequence = ClipboardSequence();
            System.Windows.IDataObject? data = null;
            // Up to six reads. A COMException on the first five is retried after 25, 50, 75, 100
            // and 125 ms; the sixth failure propagates and Track reports it.
            for (var attempt = 0; attempt < 6; attempt++)
            {
                token.ThrowIfCancellationRequested();
                try { data = ReadClipboardOverride?.Invoke() ?? System.Windows.Clipboard.GetDataObject(); break; }
                catch (COMException) when (attempt < 5) { await Task.Delay(25 * (attempt + 1), token).ConfigureAwait(true); }
            }
            // Ignores data that carries this custom format, data without a FileDrop, and, on the
            // next line, an empty path list.
            if (data is null || data.GetDataPresent("ZalroLia.RemoteClipboard.5C54779A-10FD-48C2-8C3A-9C473AF45598", false) || !data.GetDataPresent(System.Windows.DataFormats.FileDrop, false)) return;
            if (data.GetData(System.Windows.DataFormats.FileDrop, false) is not string[] { Length: > 0 } paths) return;
            if (!IsCopyEffect(data))
            {
                StatusChanged?.Invoke("文件跨电脑粘贴仅支持复制（Ctrl+C），不支持剪切或其他文件操作。");
                return;
            }
            // More than 4096 top-level paths throws, which Track turns into status text.
            if (paths.Length > 4096) throw new InvalidDataException("复制文件数量超过上限。");
            // The plan is built on the thread pool. ConfigureAwait(true) resumes on the dispatcher
            // so that localPlan and the peer loop run there.
            var plan = await Task.Run(() => FileTransferPlan.CreateAsync(paths, settings.DeviceId, "来自 " + settings.DeviceName, token), token).ConfigureAwait(true);
            token.ThrowIfCancellationRequested();
            if (sequence != ClipboardSequence()) return;
            localPlan = plan;
            StatusChanged?.Invoke($"文件清单已准备（{plan.Manifest.Entries.Count} 项），请到另一台电脑按 Ctrl+V 传输。");
            // Probing comes first. AdvertiseLocal only sends where the capability already matches;
            // otherwise the capability reply later calls AdvertiseLocal.
            foreach (var peer in peers.Keys) { ProbeCapability(peer); AdvertiseLocal(peer); }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
    }
    /// <summary>
    /// A missing Preferred DropEffect counts as copy. The value must be a byte[] or Stream of at
    /// least 4 bytes. Effect 1 (Copy) or 5 (Copy plus Link) pass, while 2 (Move) or 3 (Copy plus
    /// Move) fail. Any other value type fails.
    /// </summary>
    internal static bool IsCopyEffect(System.Windows.IDataObject data)
    {
        if (!data.GetDataPresent("Preferred DropEffect", false)) return true;
        var value = data.GetData("Preferred DropEffect", false);
        if (value is byte[] bytes) return bytes.Length >= 4 && IsCopyOnlyDropEffect(BitConverter.ToUInt32(bytes));
        if (value is not Stream stream) return false;
        // The caller's stream position is restored in finally. A stream that cannot seek is read
        // from its current position.
        var position = stream.CanSeek ? stream.Position : 0L;
        try
        {
            var buffer = new byte[4];
            if (stream.CanSeek) stream.Position = 0;
            return stream.Read(buffer, 0, buffer.Length) == 4 && IsCopyOnlyDropEffect(BitConverter.ToUInt32(buffer));
        }
        finally { if (stream.CanSeek) stream.Position = position; }
    }
    // Move-and-Copy combinations include Copy, but are neither pure copy nor
    // avoidable by receiver drop-effect policy later in the paste pipeline.
    private static bool IsCopyOnlyDropEffect(uint effect) => (effect & 1) != 0 && (effect & ~5u) == 0;
    /// <summary>
    /// The session is recorded only when TrySend succeeds. After a failed send, requests from that
    /// peer are rejected because advertisedSessions does not match.
    /// </summary>
    private void AdvertiseLocal(Guid peer)
    {
        var session = hub.GetPaidSessionToken(peer); var plan = localPlan;
        if (plan is null || !CanSend(peer, session) || !hub.SupportsExplicitFileDestination(peer, session)) return;
        if (hub.TrySend(peer, new DataFrame { Kind = DataFrameKind.FileClipboardManifestOffer, Sequence = hub.NextSequence(), TransferId = plan.TransferId, ChunkCount = 1, Payload = plan.ManifestPayload }, session))
            advertisedSessions[peer] = session;
    }
    /// <summary>
    /// Sends a cancel for the current plan to each advertised peer in the session it was offered
    /// in. It then clears all local offer state and cancels every outgoing transfer.
    /// </summary>
    private void ClearLocal()
    {
        if (localPlan is { } plan)
            foreach (var (peer, session) in advertisedSessions)
                hub.TrySend(peer, new DataFrame { Kind = DataFrameKind.FileClipboardCancel, Sequence = hub.NextSequence(), TransferId = plan.TransferId, ChunkCount = 1 }, session);
        localPlan = null; advertisedSessions.Clear(); CancelRequestedTransfers();
    }
    /// <summary>
    /// At most four handlers can wait. For example, a fifth concurrent frame raises the count to 5,
    /// which is over 4, so it is decremented back and dropped. The count is released in finally
    /// after each handler runs.
    /// </summary>
    private void QueueFrame(Action action)
    {
        if (Interlocked.Increment(ref queuedFrames) > 4 || dispatcher.HasShutdownStarted) { Interlocked.Decrement(ref queuedFrames); return; }
        dispatcher.BeginInvoke(() =>
        {
            try { if (!disposed) action(); }
            catch (Exception ex) { StatusChanged?.Invoke($"文件剪贴板：{ex.Message}"); }
            finally { Interlocked.Decrement(ref queuedFrames); }
        });
    }
    private void CancelRequestedTransfers(Guid? peer = null)
    {
        // A null peer means all peers. The keys are copied with ToArray because entries are
        // removed inside the loop.
        foreach (var key in requestedTransfers.Keys.Where(key => !peer.HasValue || key.PeerId == peer.Value).ToArray())
        { files.Cancel(key.PeerId, key.Transfer); requestedTransfers.Remove(key); }
    }
    /// <summary>
    /// Withdraws the local offer, marks the controller disposed, cancels and unsubscribes
    /// everything, and abandons the remote offer. It then awaits the tracked tasks, logging
    /// failures instead of throwing, before disposing the token sources.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        dispatcher.VerifyAccess();
        if (disposed) return;
        ClearLocal();
        disposed = true; lifetime.Cancel(); captureCancellation?.Cancel();
        bridge.ClipboardChanged -= OnClipboardChanged; bridge.Dispose();
        hub.AuthenticatedFrameReceived -= OnFrameReceived; hub.StatusChanged -= OnHubStatusChanged;
        hub.PeerDisconnected -= OnDisconnected; files.StatusChanged -= OnFileStatusChanged; AbandonRemote();
        foreach (var task in operations.ToArray())
        {
            try { await task.ConfigureAwait(true); }
            catch (Exception ex) { Trace.WriteLine($"文件剪贴板停止任务：{ex.GetType().Name}"); }
        }
        captureCancellation?.Dispose(); lifetime.Dispose();
    }
    internal void AuthorizePaste()
    {
        // This can run off the dispatcher, so the offer and intent are accessed with Volatile.
        // Without a current offer nothing is recorded.
        var offer = Volatile.Read(ref remoteOffer);
        if (offer is not null)
            Volatile.Write(ref pasteIntent, new PasteIntent(offer, ClipboardSequence(), Environment.TickCount64));
    }
    /// <summary>
    /// The Exchange consumes the intent, so one paste authorises one download start. Example:
    /// authorised at t=1000 and checked at t=6500 gives 5500 ms, which is over 5000, so it throws.
    /// A different offer or a changed clipboard sequence also throws.
    /// </summary>
    private void RequirePasteIntent(RemoteOffer offer)
    {
        var intent = Interlocked.Exchange(ref pasteIntent, null);
        if (intent is null || intent.Offer != offer || Environment.TickCount64 - intent.ObservedAt > 5000 || intent.Sequence != ClipboardSequence())
            throw new IOException("请在目标电脑按 Ctrl+V 粘贴文件；预览或剪贴板监视不会启动传输。");
    }
    /// <summary>
    /// Checks that the offer is still the current one, has not been cancelled, and that receive is
    /// still allowed in its session.
    /// </summary>
    private bool CanReadOffer(RemoteOffer offer) => ReferenceEquals(remoteOffer, offer)
        && !offer.Cancellation.IsCancellationRequested && CanReceive(offer.PeerId, offer.Session);
    /// <summary>
    /// Shell reads may arrive on other threads. They run inline on the dispatcher, or otherwise at
    /// Send priority. Shutdown or dispose either throws at once or cancels the wait through the
    /// lifetime token.
    /// </summary>
    private T ReadOnPasteDispatcher<T>(Func<T> read)
    {
        if (dispatcher.CheckAccess()) return read();
        if (dispatcher.HasShutdownStarted || lifetime.IsCancellationRequested)
            throw new OperationCanceledException("文件粘贴控制器已停止。");
        // Bounded by a timeout so a wedged UI never blocks Shell indefinitely.
        return dispatcher.Invoke(read, DispatcherPriority.Send, lifetime.Token, TimeSpan.FromSeconds(10));
    }
    /// <summary>
    /// The manifest path must resolve under the download root, and no reparse point may appear
    /// along it. An index outside Entries throws from the list access.
    /// </summary>
    private string ResolveFileOnPaste(RemoteOffer offer, int index)
    {
        var root = ResolveSnapshotOnPaste(offer);
        var path = SafeRelativePath.CombineUnderRoot(root, offer.Manifest.Entries[index].RelativePath);
        SafeRelativePath.EnsureNoReparsePoints(root, path);
        return path;
    }
    private IReadOnlyList<string> ResolveDropPathsOnPaste(RemoteOffer offer)
    {
        var root = ResolveSnapshotOnPaste(offer);
        // The snapshot lease is created once per offer and then reused. It receives the validity
        // check and the pump used to keep the dispatcher responsive.
        offer.Snapshot ??= FileClipboardSnapshotLease.Create(
            root, offer.Manifest, () => CanReadOffer(offer), PumpPasteProgress);
        if (!CanReadOffer(offer)) throw new IOException("文件粘贴快照已失效。");
        return offer.Snapshot.TopPaths;
    }
    /// <summary>
    /// The first call needs a paste intent and starts the download; later calls reuse the same
    /// task. While the task runs, a nested dispatcher frame keeps messages flowing, and the task's
    /// continuation ends that frame. GetResult then rethrows any download failure. The final check
    /// catches an abandon that happened during the pump.
    /// </summary>
    private string ResolveSnapshotOnPaste(RemoteOffer offer)
    {
        dispatcher.VerifyAccess();
        if (!CanReadOffer(offer)) throw new IOException("文件剪贴板已变更或连接/权限已失效，请重新复制。");
        if (offer.Download is null)
        {
            RequirePasteIntent(offer);
            offer.Download = DownloadOnPasteAsync(offer);
            Track(offer.Download);
        }
        var task = offer.Download;
        if (!task.IsCompleted)
        {
            var frame = new DispatcherFrame();
            _ = task.ContinueWith(_ => dispatcher.BeginInvoke(() => frame.Continue = false),
                CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
            Dispatcher.PushFrame(frame);
        }
        var root = task.GetAwaiter().GetResult();
        if (!CanReadOffer(offer)) throw new IOException("文件粘贴权限已撤回或剪贴板已变更。");
        return root;
    }
    private async Task<string> DownloadOnPasteAsync(RemoteOffer offer)
    {
        if (!CanReadOffer(offer)) throw new OperationCanceledException("文件粘贴已失效。");
        // The cache is sized from the manifest's total byte count. It is stored on the offer so
        // AbandonRemote can dispose it.
        offer.Cache = CacheFactoryOverride?.Invoke(offer.Manifest.TotalBytes) ?? FileClipboardCache.Create(offer.Manifest.TotalBytes);
        var transfer = Guid.NewGuid();
        // The 48-byte request is the 16-byte offer id followed by the 32-byte SHA-256 of the
        // received manifest payload. HandleClipboardFrame on the sending side checks exactly this
        // layout.
        var request = new byte[48];
        offer.OfferId.TryWriteBytes(request);
        SHA256.HashData(offer.Payload).CopyTo(request, 16);
        StatusChanged?.Invoke("文件粘贴：正在传输并校验，完成后由 Windows 保存到粘贴位置……");
        // This token is cancelled by dispose or by abandoning this offer.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token, offer.Cancellation.Token);
        try
        {
            // The request frame is sent through this callback with a fresh transfer id, so the
            // sender's transfer uses the receiver's id.
            var root = await files.ReceiveClipboardAsync(offer.PeerId, transfer, offer.Payload, offer.Cache.Directory, offer.Session,
                async token => await hub.SendAsync(offer.PeerId, new DataFrame
                {
                    Kind = DataFrameKind.FileClipboardRequest,
                    Sequence = hub.NextSequence(),
                    TransferId = transfer,
                    ChunkCount = 1,
                    Payload = request
                }, token, offer.Session),
                linked.Token).ConfigureAwait(true);
            // Permission or offer changes during the transfer still fail the paste and, through
            // the catch, dispose the cache.
            if (!CanReadOffer(offer)) throw new OperationCanceledException(linked.Token);
            // Applications such as Office/Explorer may still snapshot the file-drop data after
            // Ctrl+V enumeration. Keep only the CAS cache root after the real pasteboard write.
            return root;
        }
        catch { offer.Cache.Dispose(); throw; }
    }
    /// <summary>
    /// The offer is detached before anything else, so CanReadOffer fails at once for callbacks on
    /// the shell side. Its clipboard object is removed only if still current, unless the clear hook
    /// is set. Cache and token source are disposed only after an unfinished download ends, so the
    /// download never writes into a disposed cache.
    /// </summary>
    private void AbandonRemote()
    {
        Volatile.Write(ref pasteIntent, null);
        var offer = remoteOffer;
        remoteOffer = null;
        if (offer is null) return;
        offer.Cancellation.Cancel();
        offer.Snapshot?.Dispose();
        if (offer.Data is not null)
        {
            if (ClearClipboardOverride is { } clear) clear(offer.Data);
            else VirtualFileClipboardNative.ClearIfCurrent(offer.Data);
        }
        var download = offer.Download;
        if (download is not null && !download.IsCompleted)
            _ = download.ContinueWith(_ => { offer.Cache?.Dispose(); offer.Cancellation.Dispose(); },
                TaskScheduler.Default);
        else { offer.Cache?.Dispose(); offer.Cancellation.Dispose(); }
    }
    /// <summary>
    /// Runs one nested frame that ends when a Background-priority item runs, which happens after
    /// queued higher-priority work has been processed.
    /// </summary>
    private void PumpPasteProgress()
    {
        dispatcher.VerifyAccess();
        var frame = new DispatcherFrame();
        dispatcher.BeginInvoke(DispatcherPriority.Background, () => frame.Continue = false);
        Dispatcher.PushFrame(frame);
    }
    private void OnHubStatusChanged(PeerStatusUpdate update)
    {
        // The status event may be raised off the dispatcher, so the probe is posted.
        if (update.Status == TransportStatus.Connected && update.PeerId is { } peer)
            Post(() => ProbeCapability(peer));
    }
    private void ProbeCapability(Guid peer)
    {
        dispatcher.VerifyAccess(); var session = hub.GetPaidSessionToken(peer);
        // Skips if the capability is already confirmed for this session, a probe for it is already
        // running, the peer is unknown or disabled, or the hub lacks explicit file destinations.
        if (disposed || session == Guid.Empty || capabilities.GetValueOrDefault(peer) == session
            || capabilityProbeSessions.GetValueOrDefault(peer) == session
            || !peers.TryGetValue(peer, out var target) || !target.Enabled
            || !hub.SupportsExplicitFileDestination(peer, session)) return;
        capabilityProbeSessions[peer] = session;
        Track(ProbeCapabilityAsync(peer, session));
    }
    /// <summary>
    /// Sends up to five capability frames 500 ms apart, about 2.5 s in all. It stops early on
    /// dispose, a session change or confirmation. The probe record is cleared only if it still
    /// names this session.
    /// </summary>
    private async Task ProbeCapabilityAsync(Guid peer, Guid session)
    {
        try
        {
            for (var attempt = 0; attempt < 5; attempt++)
            {
                if (disposed || hub.GetPaidSessionToken(peer) != session || capabilities.GetValueOrDefault(peer) == session) return;
                hub.TrySend(peer, FileClipboardProtocol.Capability(hub.NextSequence()), session);
                await Task.Delay(500, lifetime.Token).ConfigureAwait(true);
            }
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
        finally { if (capabilityProbeSessions.GetValueOrDefault(peer) == session) capabilityProbeSessions.Remove(peer); }
    }
    /// <summary>
    /// Keeps only state tied to the session the hub reports now. Capability, advertisement, request
    /// records and the remote offer from any other session are dropped. Request records are removed
    /// without calling files.Cancel.
    /// </summary>
    private void OnDisconnected(Guid peer) => Post(() =>
    {
        var current = hub.GetPaidSessionToken(peer);
        if (capabilities.GetValueOrDefault(peer) != current) capabilities.TryRemove(peer, out _);
        if (advertisedSessions.GetValueOrDefault(peer) != current) advertisedSessions.Remove(peer);
        foreach (var key in requestedTransfers.Keys.Where(key => key.PeerId == peer && requestedTransfers[key] != current).ToArray())
            requestedTransfers.Remove(key);
        if (remoteOffer?.PeerId == peer && remoteOffer.Session != current) AbandonRemote();
    });
    private void OnFileStatusChanged(FileTransferStatus status)
    {
        // A terminal phase frees the transfer's slot in requestedTransfers.
        if (status.Phase is FileTransferPhase.Completed or FileTransferPhase.Cancelled or FileTransferPhase.Discarded
            or FileTransferPhase.Rejected)
            Post(() => requestedTransfers.Remove((status.PeerId, status.TransferId)));
    }
    /// <summary>
    /// Frames may arrive off the dispatcher. This method only classifies them; state changes happen
    /// inside QueueFrame.
    /// </summary>
    private void OnFrameReceived(Guid peer, DataFrame frame, Guid session)
    {
        if (FileClipboardProtocol.IsCapability(frame))
        {
            QueueFrame(() =>
            {
                if (session == Guid.Empty || hub.GetPaidSessionToken(peer) != session) return;
                var changed = capabilities.GetValueOrDefault(peer) != session;
                capabilities[peer] = session;
                // A reply is sent only when the session is newly recorded, so the exchange ends.
                // Example: A probes; B records the session, replies and advertises; A records it,
                // replies and advertises; B's session is already recorded, so it stays quiet.
                if (changed) { hub.TrySend(peer, FileClipboardProtocol.Capability(hub.NextSequence()), session); AdvertiseLocal(peer); }
            });
            return;
        }
        if (!FileClipboardProtocol.HasValidShape(frame)) return;
        QueueFrame(() => HandleClipboardFrame(peer, frame, session));
    }
    private void HandleClipboardFrame(Guid peer, DataFrame frame, Guid session)
    {
        if (frame.Kind == DataFrameKind.FileClipboardRequest)
        {
            // Drops the request unless sending is allowed, a plan exists, it was advertised in
            // this session, fewer than two transfers are running, and this transfer id is new for
            // the peer.
            if (!CanSend(peer, session) || localPlan is not { } plan || advertisedSessions.GetValueOrDefault(peer) != session || requestedTransfers.Count >= 2 || requestedTransfers.ContainsKey((peer, frame.TransferId))) return;
            // Frame.Payload may be rented; compare before any copy or async use.
            if (new Guid(frame.Payload.Span[..16]) != plan.TransferId
                || !CryptographicOperations.FixedTimeEquals(frame.Payload.Span[16..], SHA256.HashData(plan.ManifestPayload.Span)))
                return;
            // The transfer is recorded before the send starts, so a duplicate request that arrives
            // meanwhile is rejected.
            requestedTransfers[(peer, frame.TransferId)] = session;
            Track(SendRequestedAsync(peer, frame.TransferId, plan, session)); return;
        }
        // Cancel and manifest frames both need receive permission in a confirmed session.
        if (!CanReceive(peer, session)) return;
        if (frame.Kind == DataFrameKind.FileClipboardCancel)
        {
            // A cancel applies only when peer, session and offer id all match the current offer.
            if (remoteOffer is { } cancelled && cancelled.PeerId == peer && cancelled.Session == session && cancelled.OfferId == frame.TransferId) AbandonRemote();
            return;
        }
        var manifest = FileTransferManifestCodec.Decode(frame.Payload.Span);
        // The manifest's origin must equal the peer's configured remote device id. A peer without
        // one can never place an offer.
        if (peers[peer].RemoteDeviceId is not { } expectedOriginDevice || manifest.OriginDeviceId != expectedOriginDevice) return;
        if (remoteOffer is { } current && current.PeerId == peer && current.Session == session
            && current.OfferId == frame.TransferId)
        {
            // Redundant offers are idempotent only when bit-for-bit identical; do not overwrite a
            // live shell DataObject with differently owned metadata.
            if (!current.Payload.AsSpan().SequenceEqual(frame.Payload.Span)) AbandonRemote();
            return;
        }
        // A new offer replaces everything: the pending capture, the local offer (with cancels
        // sent) and the previous remote offer.
        captureCancellation?.Cancel();
        ClearLocal();
        AbandonRemote();
        var offer = new RemoteOffer(peer, session, frame.TransferId, frame.Payload.ToArray(), manifest);
        remoteOffer = offer;
        // Each shell callback is marshalled to the dispatcher and bound to this offer instance, so
        // a replaced offer fails its checks.
        offer.Data = new VirtualFileClipboardDataObject(manifest,
            index => ReadOnPasteDispatcher(() => ResolveFileOnPaste(offer, index)),
            () => ReadOnPasteDispatcher(() => CanReadOffer(offer)),
            () => ReadOnPasteDispatcher(() => { PumpPasteProgress(); return true; }),
            () => ReadOnPasteDispatcher(() => ResolveDropPathsOnPaste(offer)));
        // Delivery status is shown only for the current offer once a download has started. A
        // negative status is shown as eight hex digits.
        offer.Data.ContentRendered += (format, status) => Post(() =>
        {
            if (!ReferenceEquals(remoteOffer, offer) || offer.Download is null) return;
            StatusChanged?.Invoke(status < 0
                ? $"文件粘贴：Windows数据交付失败（0x{status:X8}），请重新复制后重试。"
                : "文件数据已交付 Windows，等待目标文件夹完成粘贴。");
        });
        // If the clipboard write fails, the offer is abandoned and the exception rethrown, so
        // QueueFrame reports it as status.
        try { if (SetClipboardOverride is { } set) set(offer.Data); else VirtualFileClipboardNative.Set(offer.Data); }
        catch { AbandonRemote(); throw; }
        StatusChanged?.Invoke("文件已复制：到目标文件夹按 Ctrl+V 开始跨电脑传输。");
    }
    private async Task SendRequestedAsync(Guid peer, Guid transfer, FileTransferPlan plan, Guid session)
    {
        try
        {
            // The plan is re-keyed to the requester's transfer id. On success, the request record
            // is removed later by OnFileStatusChanged.
            await files.SendPlanAsync(peer, plan.WithTransferId(transfer), lifetime.Token, session).ConfigureAwait(true);
        }
        catch
        {
            // Code from here runs on the dispatcher because of ConfigureAwait(true), so
            // requestedTransfers is not touched concurrently.
            requestedTransfers.Remove((peer, transfer));
            // Partial non-resumable byte budgets cannot be reconciled after a announced
            // session. Notify before the flow can reconnect with a new session.
            hub.TrySend(peer, new DataFrame { Kind = DataFrameKind.Cancel, Sequence = hub.NextSequence(), TransferId = transfer, ChunkCount = 1 }, session);
            throw;
        }
    }
    /// <summary>
    /// Identity fields are fixed at construction. Data is set when placed on the clipboard,
    /// Download and Cache on the first paste, and Snapshot on the first drop-path read.
    /// </summary>
    private sealed class RemoteOffer(Guid peerId, Guid session, Guid offerId, byte[] payload, FileTransferManifest manifest)
    {
        internal Guid PeerId { get; } = peerId; internal Guid Session { get; } = session; internal Guid OfferId { get; } = offerId;
        internal byte[] Payload { get; } = payload; internal FileTransferManifest Manifest { get; } = manifest;
        internal CancellationTokenSource Cancellation { get; } = new();
        internal VirtualFileClipboardDataObject? Data { get; set; }
        internal Task<string>? Download { get; set; }
        internal FileClipboardCache? Cache { get; set; }
        internal FileClipboardSnapshotLease? Snapshot { get; set; }
    }
    /// <summary>
    /// ObservedAt is Environment.TickCount64 in milliseconds. Sequence is the clipboard sequence
    /// number at authorisation.
    /// </summary>
    private sealed record PasteIntent(RemoteOffer Offer, uint Sequence, long ObservedAt);
}
