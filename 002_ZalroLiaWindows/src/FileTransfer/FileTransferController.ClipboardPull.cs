using System.Buffers.Binary;
using System.IO;
using System.Security.Cryptography;
using ZalroLia.Core.Configuration;
using ZalroLia.Core.DataTransfer;
using ZalroLia.Core.FileTransfer;

namespace ZalroLia.Windows.FileTransfer;

internal sealed partial class FileTransferController
{
    // Keep clipboard correlation out of the UI and transport assemblies. The sender proves
    // knowledge of the exact authenticated capability and the manifest digest before a
    // receiver creates exactly one temporary pull target.
    private sealed record ClipboardPull(
        Guid Session,
        string Digest,
        string Directory,
        TaskCompletionSource<string> Completion);

    /// <summary>
    /// Null means no paste request exists for this key, so the offer falls through to the drop or
    /// prompt path. A mismatch throws, and the frame handler rejects the offer.
    /// </summary>
    private string? ClipboardDestination(
        Guid peerId, Guid transferId, Guid session, string digest)
    {
        if (!clipboardPulls.TryGetValue((peerId, transferId), out var pull))
        {
            return null;
        }
        // A stale or replayed Complete sits at the same application boundary as ordinary file consent.
        // A product-domain exception must fail closed instead of disappearing into
        // asynchronous callback exception routing.
        if (pull.Session != session || pull.Digest != digest ||
            !hub.IsPaidSessionActive(peerId, session))
        {
            throw new InvalidDataException("粘贴请求的来源会话或文件清单发生变化。");
        }
        return pull.Directory;
    }

    private bool FinishClipboardPull(
        Guid peerId, Guid transferId, Guid session, string? path, string? error = null)
    {
        // Only the owning session can finish a pull. TrySet makes any later finish a no-op that
        // still returns true.
        if (!clipboardPulls.TryGetValue((peerId, transferId), out var pull) || pull.Session != session)
        {
            return false;
        }
        if (path is not null) { pull.Completion.TrySetResult(path); }
        else { pull.Completion.TrySetException(new IOException(error ?? "文件粘贴传输未完成。")); }
        return true;
    }

    internal async Task<string> ReceiveClipboardAsync(
        Guid peerId, Guid transferId, ReadOnlyMemory<byte> manifest,
        string directory, Guid licenseSession,
        Func<CancellationToken, Task<bool>> request, CancellationToken cancellationToken)
    {
        // The capability id is reserved and never names a pull.
        if (transferId == Guid.Empty || transferId == FileClipboardProtocol.CapabilityId ||
            !hub.IsPaidSessionActive(peerId, licenseSession))
        {
            throw new InvalidOperationException("文件剪贴板认证会话已失效。");
        }
        // Resolve the final destination before anything is requested from the peer.
        var destination = FileReceiveDestination.NormalizeExisting(directory);
        // A clipboard request has the same authenticated-session and permission-epoch lifetime as
        // an ordinary receive. Teardown must release the admission without waiting for its deadline.
        using var scope = CancellationTokenSource.CreateLinkedTokenSource(
            lifetime.Token, PermissionEpoch(peerId, sending: false), cancellationToken);
        // Ten minutes bounds the whole paste, including the request and the transfer.
        scope.CancelAfter(TimeSpan.FromMinutes(10));
        var token = scope.Token;
        // The digest binds this pull to the exact manifest bytes; ClipboardDestination compares it
        // with the SHA-256 of the offered manifest.
        var pull = new ClipboardPull(licenseSession,
            Convert.ToHexString(SHA256.HashData(manifest.Span)), destination,
            new(TaskCreationOptions.RunContinuationsAsynchronously));
        lock (permissionSync)
        {
            // Invalidation can run between TryAdd and the last ThrowIfCancellationRequested.
            // Keep capability removal under the same lock/check as the invalidation sweep so an
            // outstanding Temporary paste cannot survive pairing revocation until its timeout.
            token.ThrowIfCancellationRequested();
            // Coalesce both grant fanout and management callers to the same bound used by public drag.
            if (clipboardPulls.Count >= 2 ||
                !clipboardPulls.TryAdd((peerId, transferId), pull))
            {
                // Reached when two pulls are already outstanding across all peers, or when a pull
                // is already registered for this key.
                throw new InvalidOperationException("文件粘贴任务已达到并发上限。");
            }
        }
        try
        {
            var requestSent = await request(token).ConfigureAwait(false);
            if (!requestSent)
            {
                throw new IOException("无法请求远端文件，请检查连接和权限。");
            }
            var result = await pull.Completion.Task.WaitAsync(token).ConfigureAwait(false);
            // A completion source can win a shutdown race; never return a staged path after
            // teardown asynchronously begins recursively deleting that staging root.
            token.ThrowIfCancellationRequested();
            // A synchronous source completion can otherwise win after session/gate shutdown and return
            // a staged path whose storage authority has already been released.
            if (!hub.IsPaidSessionActive(peerId, licenseSession)) { throw new OperationCanceledException(token); }
            return result;
        }
        finally
        {
            // Removes only this pull. Any outcome other than a delivered path ends the offer on
            // both sides.
            clipboardPulls.TryRemove(new KeyValuePair<(Guid PeerId, Guid TransferId), ClipboardPull>(
                (peerId, transferId), pull));
            if (!pull.Completion.Task.IsCompletedSuccessfully)
            {
                terminalOffers.Remember(peerId, licenseSession, transferId);
                await CancelIncomingSessionAsync(
                        (peerId, transferId), licenseSession)
                    .ConfigureAwait(false);
                SendCancel(peerId, transferId, "文件粘贴已取消或失败。", licenseSession);
            }
        }
    }
}
