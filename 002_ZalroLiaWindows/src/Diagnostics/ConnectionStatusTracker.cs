/*
 * Keeps the last status update plus separate failure records for each peer, for peerless reports
 * and for the listener, and reduces them to one effective status. Record feeds every update in.
 * GetEffective, GetFailure and GetPeer read the stored state. Reset returns everything to the
 * not-started state.
 */
using ZalroLia.Core.Transport;

namespace ZalroLia.Windows.Diagnostics;

/// <summary>
/// UI-owned aggregation of connection status across peers and protocol-version diagnostics.
/// </summary>
internal sealed class ConnectionStatusTracker
{
    /// <summary>
    /// Keyed by peer id, so each peer has at most one failure and a newer failure replaces the
    /// older one.
    /// </summary>
    private readonly Dictionary<Guid, PeerStatusUpdate> failures = [];
    private PeerStatusUpdate latest = new(null, TransportStatus.Stopped, "未启动");
    private PeerStatusUpdate? generalFailure;
    private PeerStatusUpdate? listenerFailure;

    internal bool HasFailure => listenerFailure is not null || generalFailure is not null || failures.Count > 0;

    internal void Record(PeerStatusUpdate update)
    {
        latest = update;
        // Listener-origin updates touch only listenerFailure and never the peer or general
        // records, though they still become latest.
        if (update.FailureOrigin == TransportFailureOrigin.Listener)
        {
            // Only a listening report without a peer clears the listener issue.
            bool listenerFailed =
                update.FailureKind != TransportFailureKind.None || update.Status == TransportStatus.Failed;
            if (listenerFailed) listenerFailure = update;
            else if (update.PeerId is null && update.Status == TransportStatus.Listening)
                listenerFailure = null;
            return;
        }
        if (update.PeerId is { } peer)
        {
            bool failed = update.FailureKind != TransportFailureKind.None || update.Status == TransportStatus.Failed;
            if (failed) failures[peer] = update;
            else if (update.Status is TransportStatus.Stopped or TransportStatus.Connected)
                failures.Remove(peer);

            // Any peer reaching Connected also clears the peerless failure.
            if (update.Status == TransportStatus.Connected)
                generalFailure = null;
        }
        else
        {
            if (update.FailureKind != TransportFailureKind.None || update.Status == TransportStatus.Failed)
                generalFailure = update;
            else if (update.Status is TransportStatus.Stopped or TransportStatus.Connected)
                generalFailure = null;
        }
    }

    /// <summary>
    /// With any connected peer the result is a synthetic Connected update. For example, two
    /// connected peers and one stored failure give the two-device warning text. With no connected
    /// peer, the chosen failure is returned, or else the last recorded update.
    /// </summary>
    internal PeerStatusUpdate GetEffective(IReadOnlyCollection<Guid> connected)
    {
        return connected.Count > 0
            ? new(null, TransportStatus.Connected,
                HasFailure ? $"网络：{connected.Count} 台设备已连接；另有连接未就绪，请查看设备状态详情。" : "网络：已连接 — 设备管理通道在线")
            : (GetFailure() ?? latest);
    }

    internal PeerStatusUpdate? GetFailure()
    {
        return failures.Values
            .Concat(new[] { generalFailure, listenerFailure }
                .Where(failure => failure is not null)
                .Cast<PeerStatusUpdate>())
            .OrderByDescending(update => update.FailureKind == TransportFailureKind.IncompatibleProtocol)
            .Select(update => (PeerStatusUpdate?)update)
            .FirstOrDefault();
    }

    internal PeerStatusUpdate GetPeer(Guid peer, TransportStatus status) =>
        status == TransportStatus.Connected
            ? new(peer, status, "网络已连接")
            : failures.GetValueOrDefault(peer, new(peer, status, "网络：尚未建立连接"));

    internal void RemovePeer(Guid peer) => failures.Remove(peer);

    internal void Reset()
    {
        failures.Clear();
        generalFailure = null;
        listenerFailure = null;
        latest = new(null, TransportStatus.Stopped, "未启动");
    }
}
