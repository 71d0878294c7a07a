using System.Collections.Concurrent;
using System.Security.Cryptography;
using ZalroLia.Core.DataTransfer;

namespace ZalroLia.Core.FileTransfer;

/// <summary>
/// The receiving side of transfers, per peer and transfer id. A manifest opens a private stage in
/// the chosen folder; chunks are written there; a plain CommitResult checks that every chunk came,
/// verifies each file's SHA-256 and moves the top-level entries into the folder, renaming rather
/// than overwriting. Frames of one transfer must not be processed concurrently.
/// </summary>
public sealed class FileTransferReceiver : IAsyncDisposable
{
    private readonly ConcurrentDictionary<(Guid PeerId, Guid TransferId), Incoming> transfers = new();

    /// <summary>
    /// The destination is read only with a manifest. isStillAuthorized is asked before every write
    /// and publish step; once false, the result is AuthorizationLost and what exists stays.
    /// </summary>
    public async Task<FileReceiveResult> ProcessAsync(Guid peerId, DataFrame frame, CancellationToken cancellationToken,
        string? destinationDirectory, Func<bool> isStillAuthorized)
    {
        var key = (peerId, frame.TransferId);
        if (frame.Kind == DataFrameKind.FileManifest)
            return await AcceptManifestAsync(key, frame, destinationDirectory, isStillAuthorized, cancellationToken).ConfigureAwait(false);
        if (frame.Kind is not (DataFrameKind.FileChunk or DataFrameKind.CommitResult) || frame.Flags != DataFrameFlags.None)
            return Rejected("文件接收不支持该数据帧。");
        if (!transfers.TryGetValue(key, out var incoming)) return Rejected("没有对应的文件接收任务。");
        return frame.Kind == DataFrameKind.FileChunk
            ? await WriteChunkAsync(incoming, frame, isStillAuthorized, cancellationToken).ConfigureAwait(false)
            : await CommitAsync(key, incoming, isStillAuthorized, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Forgets the transfer and deletes its stage. False when there was none.</summary>
    public async Task<bool> CancelAsync(Guid peerId, Guid transferId)
    {
        if (!transfers.TryRemove((peerId, transferId), out var incoming)) return false;
        await Task.Run(() => DeleteStage(incoming.Stage)).ConfigureAwait(false);
        return true;
    }

    public async ValueTask DisposeAsync()
    {
        foreach (var key in transfers.Keys.ToArray()) await CancelAsync(key.PeerId, key.TransferId).ConfigureAwait(false);
    }

    private async Task<FileReceiveResult> AcceptManifestAsync((Guid PeerId, Guid TransferId) key, DataFrame frame,
        string? destinationDirectory, Func<bool> isStillAuthorized, CancellationToken cancellationToken)
    {
        var manifest = FileTransferManifestCodec.Decode(frame.Payload.Span);
        var digest = SHA256.HashData(frame.Payload.Span);
        // A repeated manifest (a resend after reconnect) only reports what is still missing.
        if (transfers.TryGetValue(key, out var existing))
            return existing.Digest.AsSpan().SequenceEqual(digest) ? Missing(existing) : Rejected("重复文件清单与已接收的清单不一致。");
        if (destinationDirectory is null) return Rejected("尚未选择文件保存位置。");
        if (!isStillAuthorized()) return new(FileReceiveStatus.AuthorizationLost);
        var destination = FileReceiveDestination.NormalizeExisting(destinationDirectory);
        var stage = Path.Combine(destination, $".zalrolia-{key.TransferId:N}.partial");
        var incoming = new Incoming(manifest, digest, destination, stage);
        if (!transfers.TryAdd(key, incoming)) return Rejected("文件接收任务重复。");
        DeleteStage(stage);
        Directory.CreateDirectory(stage);
        SafeRelativePath.EnsureNoReparsePoints(destination, stage);
        foreach (var entry in manifest.Entries)
        {
            var path = SafeRelativePath.CombineUnderRoot(stage, entry.RelativePath);
            if (entry.Kind == FileEntryKind.Directory)
            {
                Directory.CreateDirectory(path);
                continue;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            using var file = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            file.SetLength(entry.Length);
        }
        // An offer of empty files and folders only has nothing to wait for.
        return manifest.TotalChunks == 0
            ? await CommitAsync(key, incoming, isStillAuthorized, cancellationToken).ConfigureAwait(false)
            : Missing(incoming);
    }

    private static async Task<FileReceiveResult> WriteChunkAsync(Incoming incoming, DataFrame frame, Func<bool> isStillAuthorized,
        CancellationToken cancellationToken)
    {
        var manifest = incoming.Manifest;
        if (frame.ChunkCount != manifest.TotalChunks) return Rejected("文件分块超出清单范围。");
        var (entry, offset, length) = incoming.Layout.Locate(frame.ChunkIndex);
        if (frame.Payload.Length != length) return Rejected("文件分块长度与清单不一致。");
        if (!isStillAuthorized()) return new(FileReceiveStatus.AuthorizationLost);
        if (!incoming.Received[frame.ChunkIndex])
        {
            using (var handle = File.OpenHandle(SafeRelativePath.CombineUnderRoot(incoming.Stage, entry.RelativePath),
                       FileMode.Open, FileAccess.Write, FileShare.None, FileOptions.Asynchronous))
            {
                await RandomAccess.WriteAsync(handle, frame.Payload, offset, cancellationToken).ConfigureAwait(false);
            }
            incoming.Mark(frame.ChunkIndex, length, received: true);
        }
        return new(FileReceiveStatus.Receiving) { Progress = incoming.Progress(frame.TransferId) };
    }

    private async Task<FileReceiveResult> CommitAsync((Guid PeerId, Guid TransferId) key, Incoming incoming, Func<bool> isStillAuthorized,
        CancellationToken cancellationToken)
    {
        var manifest = incoming.Manifest;
        if (incoming.ReceivedChunks < manifest.TotalChunks) return Missing(incoming);
        foreach (var entry in manifest.Entries.Where(entry => entry.Kind == FileEntryKind.File && !incoming.Verified.Contains(entry.RelativePath)))
        {
            if (!isStillAuthorized()) return new(FileReceiveStatus.AuthorizationLost);
            byte[] hash;
            await using (var stream = new FileStream(SafeRelativePath.CombineUnderRoot(incoming.Stage, entry.RelativePath), FileMode.Open,
                             FileAccess.Read, FileShare.Read, 1 << 20, FileOptions.Asynchronous | FileOptions.SequentialScan))
            {
                hash = await SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(false);
            }
            if (Convert.ToHexString(hash) == entry.Sha256)
            {
                incoming.Verified.Add(entry.RelativePath);
                continue;
            }
            // A file that fails its check is asked for again in full.
            for (var index = entry.StartChunk; index < entry.StartChunk + entry.ChunkCount; index++)
                incoming.Mark(index, incoming.Layout.Locate(index).Length, received: false);
        }
        if (incoming.ReceivedChunks < manifest.TotalChunks) return Missing(incoming);
        foreach (var entry in manifest.Entries.Where(entry => !entry.RelativePath.Contains('/') && !incoming.Published.Contains(entry.RelativePath)))
        {
            if (!isStillAuthorized()) return new(FileReceiveStatus.AuthorizationLost);
            var source = SafeRelativePath.CombineUnderRoot(incoming.Stage, entry.RelativePath);
            var target = FreeTarget(incoming.Destination, entry);
            if (entry.Kind == FileEntryKind.Directory) Directory.Move(source, target);
            else File.Move(source, target, overwrite: false);
            incoming.Published.Add(entry.RelativePath);
        }
        transfers.TryRemove(key, out _);
        DeleteStage(incoming.Stage);
        return new(FileReceiveStatus.Completed) { CompletedPath = incoming.Destination, Progress = incoming.Progress(key.TransferId) };
    }

    /// <summary>The entry's own name, or "name (2).ext" and up when that is taken.</summary>
    private static string FreeTarget(string destination, FileTransferEntry entry)
    {
        var name = entry.RelativePath;
        var extension = entry.Kind == FileEntryKind.File ? Path.GetExtension(name) : string.Empty;
        var stem = name[..^extension.Length];
        for (var number = 1; ; number++)
        {
            var target = SafeRelativePath.CombineUnderRoot(destination, number == 1 ? name : $"{stem} ({number}){extension}");
            if (!File.Exists(target) && !Directory.Exists(target)) return target;
        }
    }

    private static FileReceiveResult Missing(Incoming incoming) =>
        new(FileReceiveStatus.NeedsResume) { ResumeMap = FileResumeMap.Missing(incoming.Received) };

    private static FileReceiveResult Rejected(string reason) => new(FileReceiveStatus.Rejected) { RejectionReason = reason };

    /// <summary>Cleanup runs on cancel paths, so it never throws.</summary>
    private static void DeleteStage(string stage)
    {
        try
        {
            if (Directory.Exists(stage)) Directory.Delete(stage, recursive: true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }

    private sealed class Incoming(FileTransferManifest manifest, byte[] digest, string destination, string stage)
    {
        internal FileTransferManifest Manifest { get; } = manifest;
        internal byte[] Digest { get; } = digest;
        internal string Destination { get; } = destination;
        internal string Stage { get; } = stage;
        internal FileChunkLayout Layout { get; } = new(manifest);
        internal bool[] Received { get; } = new bool[manifest.TotalChunks];
        internal HashSet<string> Verified { get; } = new(StringComparer.Ordinal);
        internal HashSet<string> Published { get; } = new(StringComparer.Ordinal);
        internal int ReceivedChunks { get; private set; }
        internal long ReceivedBytes { get; private set; }

        internal void Mark(int index, int length, bool received)
        {
            if (Received[index] == received) return;
            Received[index] = received;
            ReceivedChunks += received ? 1 : -1;
            ReceivedBytes += received ? length : -length;
        }

        internal FileTransferProgress Progress(Guid transferId) =>
            new(transferId, ReceivedBytes, Manifest.TotalBytes, ReceivedChunks, Manifest.TotalChunks);
    }
}
