using ZalroLia.Core.DataTransfer;

namespace ZalroLia.Core.FileTransfer;

/// <summary>
/// The sending side of a transfer: the offer (the manifest), then whatever chunks the receiver's
/// resume map asks for, then a plain CommitResult asking it to verify and publish. False means the
/// data channel was lost; a source that can no longer be read throws.
/// </summary>
public static class FileTransferSender
{
    public static Task<bool> SendOfferAsync(MultiPeerDataHub hub, Guid peerId, FileTransferPlan plan,
        CancellationToken cancellationToken, Guid licenseSession) =>
        hub.SendAsync(peerId, new DataFrame
        {
            Kind = DataFrameKind.FileManifestAdvanced,
            Sequence = hub.NextSequence(),
            TransferId = plan.TransferId,
            ChunkIndex = 0,
            ChunkCount = Math.Max(1, plan.Manifest.TotalChunks),
            Flags = DataFrameFlags.ConfirmedSavedDestination,
            Payload = plan.ManifestPayload
        }, cancellationToken, licenseSession);

    public static async Task<bool> SendChunksAndCommitAsync(MultiPeerDataHub hub, Guid peerId, FileTransferPlan plan,
        FileResumeMap resumeMap, IProgress<FileTransferProgress> progress, CancellationToken cancellationToken, Guid licenseSession)
    {
        var manifest = plan.Manifest;
        var layout = new FileChunkLayout(manifest);
        var requested = resumeMap.RequestedIndices.ToArray();
        // What the receiver already holds counts as transferred.
        var bytes = manifest.TotalBytes - requested.Sum(index => (long)layout.Locate(index).Length);
        var chunks = manifest.TotalChunks - requested.Length;
        foreach (var index in requested)
        {
            var chunk = await plan.ReadChunkAsync(index, cancellationToken).ConfigureAwait(false);
            if (!await hub.SendAsync(peerId, new DataFrame
                {
                    Kind = DataFrameKind.FileChunk,
                    Sequence = hub.NextSequence(),
                    TransferId = plan.TransferId,
                    ChunkIndex = index,
                    ChunkCount = manifest.TotalChunks,
                    Payload = chunk.Payload
                }, cancellationToken, licenseSession).ConfigureAwait(false))
            {
                return false;
            }
            bytes += chunk.Payload.Length;
            progress.Report(new(plan.TransferId, bytes, manifest.TotalBytes, ++chunks, manifest.TotalChunks));
        }
        return await hub.SendAsync(peerId, new DataFrame
        {
            Kind = DataFrameKind.CommitResult,
            Sequence = hub.NextSequence(),
            TransferId = plan.TransferId,
            ChunkIndex = 0,
            ChunkCount = 1
        }, cancellationToken, licenseSession).ConfigureAwait(false);
    }
}
