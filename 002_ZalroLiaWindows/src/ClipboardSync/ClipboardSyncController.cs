using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Threading;
using ZalroLia.Core.Clipboard;
using ZalroLia.Core.Configuration;
using ZalroLia.Core.DataTransfer;
using ZalroLia.Windows.Input;
using ZalroLia.Windows.Interop;

namespace ZalroLia.Windows.ClipboardSync;

/// <summary>
/// Clipboard text and images between peers over the data channel. With ClipboardFollowsPointer the
/// clipboard travels with control: crossing from this desktop sends its clipboard to the target, and
/// leaving a peer fetches that peer's clipboard, applied here or passed on to the next peer.
/// Otherwise every local change goes to every peer. What is sent needs the peer's Send permission
/// for text or image, what is applied the matching Receive permission. Every content keeps the
/// origin (device, program instance and revision) it was first read under, also when passed on, so
/// receivers ignore their own content and revisions they already have. Runs on the window's UI
/// thread; the coordinator and hub callbacks are posted there.
/// </summary>
internal sealed class ClipboardSyncController : IAsyncDisposable
{
    private const PeerPermissions SendAny = PeerPermissions.SendClipboardText | PeerPermissions.SendClipboardImage;
    private const PeerPermissions ReceiveAny = PeerPermissions.ReceiveClipboardText | PeerPermissions.ReceiveClipboardImage;
    private readonly Dispatcher dispatcher;
    private readonly AppSettings settings;
    private readonly MultiPeerDataHub hub;
    private readonly WindowsClipboardBridge bridge;
    private readonly ConcurrentDictionary<Guid, PeerSettings> peers;
    private readonly ClipboardAssembler assembler;
    private readonly ClipboardPeerSendDispatcher sender;
    private readonly ConditionalWeakTable<ClipboardContent, Origin> origins = new();
    // Cancelled when the peer's clipboard send permission changes, so queued and running sends stop.
    private readonly Dictionary<Guid, CancellationTokenSource> epochs;
    private readonly Guid instanceId = Guid.NewGuid();
    private readonly CancellationTokenSource lifetime = new();
    private long revision;
    private Snapshot? local;
    private Snapshot? applied;
    private Fetch? fetch;
    private ReceivedClipboard? pendingHandoff;
    private CancellationTokenSource? captureCancellation;
    private bool started, disposed;

    internal ClipboardSyncController(Window window, AppSettings settings, MultiPeerDataHub hub)
    {
        dispatcher = window.Dispatcher;
        this.settings = SettingsNormalizer.Normalize(settings);
        this.hub = hub;
        peers = new(this.settings.Peers.ToDictionary(static peer => peer.Id));
        epochs = peers.Keys.ToDictionary(id => id, _ => new CancellationTokenSource());
        bridge = new WindowsClipboardBridge(window);
        assembler = new ClipboardAssembler(this.settings.DeviceId);
        sender = new ClipboardPeerSendDispatcher(peers.Keys, SendAsync, (peer, timedOut) => Post(() =>
            StatusChanged?.Invoke($"剪贴板：发送到 {Name(peer)} {(timedOut ? "超时" : "失败")}。")));
    }

    /// <summary>InputCoordinator.CanSupplyClipboardHandoff: whether a peer that controls (or just controlled) this desktop may fetch its clipboard.</summary>
    internal Func<Guid, int, bool>? CanSupplyHandoff { get; set; }

    /// <summary>InputCoordinator.CanAcceptClipboardHandoff: whether a clipboard from the peer controlling this desktop is taken.</summary>
    internal Func<Guid, int, bool>? CanAcceptHandoff { get; set; }

    /// <summary>InputCoordinator.IsClipboardDestinationActive: whether a fetched clipboard still has its destination.</summary>
    internal Func<Guid?, int, bool>? IsHandoffDestinationActive { get; set; }

    internal event Action<string>? StatusChanged;

    /// <summary>With observeSystemClipboard false, local changes are not watched.</summary>
    internal void Start(bool observeSystemClipboard)
    {
        dispatcher.VerifyAccess();
        if (started || disposed) return;
        if (observeSystemClipboard) bridge.Start();
        bridge.ClipboardChanged += OnClipboardChanged;
        hub.AuthenticatedFrameReceived += OnFrameReceived;
        hub.PeerDisconnected += assembler.RemovePeer;
        started = true;
    }

    /// <summary>Handler of InputCoordinator.ClipboardTraversalCommitted; may be raised off the UI thread.</summary>
    internal void NotifyTraversal(ClipboardTraversal? traversal) => Post(() =>
    {
        if (traversal is null || !settings.ClipboardFollowsPointer) return;
        fetch = null;
        if (traversal.SourcePeer is not { } source)
        {
            if (traversal.TargetPeer is { } target && Current() is { } content)
                _ = Enqueue(target, content, ClipboardDeliveryMode.ControlPlane, traversal.TargetGeneration);
            return;
        }
        var session = hub.GetPaidSessionToken(source);
        if (session == Guid.Empty || !CanReceive(source)) return;
        var request = new Fetch(Guid.NewGuid(), source, traversal.SourceGeneration, traversal.TargetPeer, traversal.TargetGeneration);
        if (hub.TrySend(source, ClipboardPackageCodec.Request(request.Id, request.Generation, hub.NextSequence()), session)) fetch = request;
    });

    /// <summary>Handler of InputCoordinator.ClipboardControlEntered: a handoff that came before the control does now apply.</summary>
    internal void NotifyIncomingControl(Guid peerId, int generation) => Post(() =>
    {
        if (pendingHandoff is not { } pending || pending.PeerId != peerId || pending.ControlGeneration != generation) return;
        pendingHandoff = null;
        if (CanAcceptHandoff?.Invoke(peerId, generation) == true) Apply(peerId, pending.Content);
    });

    /// <summary>Sends content (a screenshot) to one peer at once; true when all of it was queued on the data channel.</summary>
    internal Task<bool> SendClipboardContentAsync(Guid peerId, ClipboardContent content)
    {
        if (disposed) return Task.FromResult(false);
        origins.AddOrUpdate(content, new Origin(settings.DeviceId, instanceId, Interlocked.Increment(ref revision)));
        return Enqueue(peerId, content, ClipboardDeliveryMode.Automatic, 0);
    }

    internal void UpsertPeer(PeerSettings peer)
    {
        ArgumentNullException.ThrowIfNull(peer);
        dispatcher.VerifyAccess();
        if (disposed) return;
        if (!peers.TryGetValue(peer.Id, out var existing))
        {
            lock (epochs) epochs[peer.Id] = new CancellationTokenSource();
            peers[peer.Id] = peer;
            sender.AddPeer(peer.Id);
            return;
        }
        existing.DisplayName = peer.DisplayName;
        existing.Enabled = peer.Enabled;
        UpdatePeerPermissions(peer.Id, peer.Permissions);
    }

    internal void UpdatePeerPermissions(Guid peerId, PeerPermissions permissions)
    {
        dispatcher.VerifyAccess();
        if (!peers.TryGetValue(peerId, out var peer)) return;
        var previous = peer.Permissions;
        peer.Permissions = permissions;
        if ((previous & SendAny) != (permissions & SendAny)) RenewEpoch(peerId, remove: false);
        if ((permissions & ReceiveAny) == 0)
        {
            assembler.RemovePeer(peerId);
            if (pendingHandoff?.PeerId == peerId) pendingHandoff = null;
        }
    }

    internal void RemovePeer(Guid peerId)
    {
        dispatcher.VerifyAccess();
        if (!peers.TryRemove(peerId, out _)) return;
        sender.RemovePeer(peerId);
        RenewEpoch(peerId, remove: true);
        assembler.RemovePeer(peerId);
        if (pendingHandoff?.PeerId == peerId) pendingHandoff = null;
        if (fetch?.Peer == peerId) fetch = null;
    }

    public async ValueTask DisposeAsync()
    {
        dispatcher.VerifyAccess();
        if (disposed) return;
        disposed = true;
        hub.AuthenticatedFrameReceived -= OnFrameReceived;
        hub.PeerDisconnected -= assembler.RemovePeer;
        bridge.ClipboardChanged -= OnClipboardChanged;
        bridge.Dispose();
        lifetime.Cancel();
        captureCancellation?.Cancel();
        await sender.DisposeAsync();
        captureCancellation?.Dispose();
        lifetime.Dispose();
    }

    private void OnClipboardChanged(uint sequence)
    {
        // Following the pointer reads the clipboard only when control moves; this side's own writes
        // are never sent back.
        if (disposed || settings.ClipboardFollowsPointer || sequence == applied?.Sequence) return;
        captureCancellation?.Cancel();
        captureCancellation?.Dispose();
        captureCancellation = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        _ = BroadcastAsync(captureCancellation.Token);
    }

    private async Task BroadcastAsync(CancellationToken token)
    {
        try
        {
            // Several changes in a row are sent once.
            await Task.Delay(100, token);
            // Content applied from a peer was broadcast by its origin.
            if (Current() is not { } content || origins.TryGetValue(content, out var origin) && origin.Device != settings.DeviceId) return;
            foreach (var peer in peers.Keys) _ = Enqueue(peer, content, ClipboardDeliveryMode.Automatic, 0);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            StatusChanged?.Invoke("剪贴板：" + exception.Message);
        }
    }

    /// <summary>
    /// The clipboard now: the content last applied from a peer while nothing has changed since, else
    /// the local content, read once per clipboard sequence under a new revision of this instance.
    /// </summary>
    private ClipboardContent? Current()
    {
        var sequence = NativeMethods.GetClipboardSequenceNumber();
        if (applied?.Sequence == sequence) return applied.Content;
        if (local?.Sequence == sequence) return local.Content;
        var content = WindowsClipboardBridge.Read();
        if (content is not null) origins.AddOrUpdate(content, new Origin(settings.DeviceId, instanceId, Interlocked.Increment(ref revision)));
        local = content is null ? null : new Snapshot(sequence, content);
        return content;
    }

    /// <summary>Each send takes a new queue revision, so it supersedes any older one to the peer.</summary>
    private Task<bool> Enqueue(Guid peerId, ClipboardContent content, ClipboardDeliveryMode mode, int generation, Guid? transferId = null)
    {
        var session = hub.GetPaidSessionToken(peerId);
        if (session == Guid.Empty || !peers.TryGetValue(peerId, out var peer) || !peer.Enabled ||
            Permitted(content, peer.Permissions, PeerPermissions.SendClipboardText, PeerPermissions.SendClipboardImage) is null)
            return Task.FromResult(false);
        CancellationToken epoch;
        lock (epochs) epoch = epochs.TryGetValue(peerId, out var source) ? source.Token : new CancellationToken(true);
        return sender.Enqueue(peerId, content, Interlocked.Increment(ref revision), session, epoch, lifetime.Token, mode, generation, transferId);
    }

    /// <summary>Runs on a send worker: the manifest and chunks of the permitted formats.</summary>
    private async Task<bool> SendAsync(ClipboardPeerSendDispatcher.SendJob job, CancellationToken token)
    {
        if (!peers.TryGetValue(job.PeerId, out var peer) || !peer.Enabled || !origins.TryGetValue(job.Content, out var origin) ||
            Permitted(job.Content, peer.Permissions, PeerPermissions.SendClipboardText, PeerPermissions.SendClipboardImage) is not { } content)
            return false;
        foreach (var frame in ClipboardPackageCodec.Encode(content, job.TransferId ?? Guid.NewGuid(), origin.Device, origin.Instance,
                     origin.Revision, job.DeliveryMode, job.ControlGeneration, hub.NextSequence))
        {
            if (!await hub.SendAsync(job.PeerId, frame, token, job.Session).ConfigureAwait(false)) return false;
        }
        return true;
    }

    /// <summary>Runs on the hub's receive thread, which reuses the payload buffer once this returns.</summary>
    private void OnFrameReceived(Guid peerId, DataFrame frame, Guid session)
    {
        if (frame.Kind == DataFrameKind.ClipboardRequest)
        {
            var requestId = frame.TransferId;
            if (ClipboardPackageCodec.TryReadRequest(frame, out var generation)) Post(() => Supply(peerId, requestId, generation));
            return;
        }
        if (frame.Kind is not (DataFrameKind.ClipboardManifest or DataFrameKind.ClipboardChunk) || !CanReceive(peerId)) return;
        var result = assembler.Accept(peerId, frame);
        if (result is { Status: ClipboardAssemblyStatus.Completed, Clipboard: { } clipboard }) Post(() => Deliver(clipboard));
        else if (result.Status == ClipboardAssemblyStatus.Rejected) Post(() => StatusChanged?.Invoke($"剪贴板：{Name(peerId)} 的{result.RejectionReason}"));
    }

    private void Supply(Guid peerId, Guid requestId, int generation)
    {
        if (CanSupplyHandoff?.Invoke(peerId, generation) == true && Current() is { } content)
            _ = Enqueue(peerId, content, ClipboardDeliveryMode.ControlPlane, generation, requestId);
    }

    private void Deliver(ReceivedClipboard clipboard)
    {
        if (!peers.TryGetValue(clipboard.PeerId, out var peer) ||
            Permitted(clipboard.Content, peer.Permissions, PeerPermissions.ReceiveClipboardText, PeerPermissions.ReceiveClipboardImage) is not { } content)
            return;
        origins.AddOrUpdate(content, new Origin(clipboard.OriginDeviceId, clipboard.OriginInstanceId, clipboard.Revision));
        if (clipboard.DeliveryMode != ClipboardDeliveryMode.ControlPlane)
        {
            Apply(clipboard.PeerId, content);
            return;
        }
        if (fetch is { } request && request.Id == clipboard.TransferId && request.Peer == clipboard.PeerId &&
            request.Generation == clipboard.ControlGeneration)
        {
            fetch = null;
            if (IsHandoffDestinationActive?.Invoke(request.Target, request.TargetGeneration) != true) return;
            if (request.Target is { } target) _ = Enqueue(target, content, ClipboardDeliveryMode.ControlPlane, request.TargetGeneration);
            else Apply(clipboard.PeerId, content);
            return;
        }
        // The control switch may still be on its way over the input channel.
        if (CanAcceptHandoff?.Invoke(clipboard.PeerId, clipboard.ControlGeneration) == true) Apply(clipboard.PeerId, content);
        else pendingHandoff = clipboard with { Content = content };
    }

    private void Apply(Guid peerId, ClipboardContent content)
    {
        applied = new Snapshot(WindowsClipboardBridge.Write(content), content);
        var kind = string.IsNullOrEmpty(content.Text) ? "图片" : content.Image.IsEmpty ? "文本" : "文本和图片";
        StatusChanged?.Invoke($"剪贴板：已收到 {Name(peerId)} 的{kind}。");
    }

    private bool CanReceive(Guid peerId) => peers.TryGetValue(peerId, out var peer) && peer.Enabled && (peer.Permissions & ReceiveAny) != 0;

    /// <summary>The formats the two permissions allow, the same object when nothing is left out, or null when nothing is allowed.</summary>
    private static ClipboardContent? Permitted(ClipboardContent content, PeerPermissions permissions, PeerPermissions text, PeerPermissions image)
    {
        var hasText = !string.IsNullOrEmpty(content.Text);
        var keepText = hasText && permissions.HasFlag(text);
        var keepImage = !content.Image.IsEmpty && permissions.HasFlag(image);
        if (!keepText && !keepImage) return null;
        return keepText == hasText && keepImage == !content.Image.IsEmpty
            ? content
            : new ClipboardContent { Text = keepText ? content.Text : null, Image = keepImage ? content.Image : default };
    }

    private void RenewEpoch(Guid peerId, bool remove)
    {
        CancellationTokenSource? old;
        lock (epochs)
        {
            epochs.Remove(peerId, out old);
            if (!remove) epochs[peerId] = new CancellationTokenSource();
        }
        old?.Cancel();
    }

    private string Name(Guid peerId) => peers.TryGetValue(peerId, out var peer) && peer.DisplayName.Length > 0 ? peer.DisplayName : "对端";

    private void Post(Action action)
    {
        if (dispatcher.HasShutdownStarted) return;
        dispatcher.BeginInvoke(() =>
        {
            if (disposed) return;
            try { action(); }
            catch (Exception exception) { StatusChanged?.Invoke("剪贴板：" + exception.Message); }
        });
    }

    private sealed record Snapshot(uint Sequence, ClipboardContent Content);

    private sealed record Origin(Guid Device, Guid Instance, long Revision);

    private sealed record Fetch(Guid Id, Guid Peer, int Generation, Guid? Target, int TargetGeneration);
}
