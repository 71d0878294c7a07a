using System.Security.Cryptography;
using System.Threading.Channels;
using ZalroLia.Core.DataTransfer;
using ZalroLia.Core.FileTransfer;

namespace ZalroLia.Core.Tests;

public sealed class FileTransferTests
{
    [Fact]
    public async Task PlanManifestRoundTripsThroughCodec()
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        try
        {
            var folder = Directory.CreateDirectory(Path.Combine(root, "照片")).FullName;
            Directory.CreateDirectory(Path.Combine(folder, "sub"));
            // The 600_000-byte file needs more than one chunk. Together with the small text file
            // it makes three chunks, and the empty file adds none.
            File.WriteAllBytes(Path.Combine(folder, "sub", "b.bin"), new byte[600_000]);
            File.WriteAllText(Path.Combine(folder, "A.txt"), "hello");
            File.WriteAllBytes(Path.Combine(root, "empty.dat"), []);

            var plan = await FileTransferPlan.CreateAsync([folder, Path.Combine(root, "empty.dat")], Guid.NewGuid(), " 来自 测试 ");
            var decoded = FileTransferManifestCodec.Decode(plan.ManifestPayload.Span);

            Assert.Equal(plan.Manifest.Entries, decoded.Entries);
            // Records compare list properties by reference, so the entries are checked on the line
            // above and swapped in here before the whole manifest is compared.
            Assert.Equal(plan.Manifest with { Entries = decoded.Entries }, decoded);
            // Entries come back in sorted order, each folder before its contents, with '/' as
            // separator, whatever order the sources were given in.
            Assert.Equal(["empty.dat", "照片", "照片/A.txt", "照片/sub", "照片/sub/b.bin"], decoded.Entries.Select(entry => entry.RelativePath));
            Assert.Equal(3, decoded.TotalChunks);
            // Encoding the decoded manifest gives the same bytes again, so encoding is
            // deterministic.
            Assert.Equal(plan.ManifestPayload.ToArray(), FileTransferManifestCodec.Encode(decoded));
        }
        finally
        {
            Directory.Delete(root, true);
        }
    }

    [Fact]
    public void ManifestWithParentSegmentIsRefused()
    {
        var manifest = new FileTransferManifest
        {
            OriginDeviceId = Guid.NewGuid(),
            DisplayName = "测试",
            Entries = [new FileTransferEntry { RelativePath = "ab.cd", Kind = FileEntryKind.Directory }]
        };
        var payload = FileTransferManifestCodec.Encode(manifest);
        // "ab.cd" is five bytes long. Writing "../" over its start leaves "../cd", a parent
        // segment that decoding must refuse.
        var at = payload.AsSpan().IndexOf("ab.cd"u8);
        "../"u8.CopyTo(payload.AsSpan(at));

        Assert.Throws<InvalidDataException>(() => FileTransferManifestCodec.Decode(payload));
    }

    [Fact]
    public async Task FolderArrivesByteForByteAndALostChunkIsAskedForAgain()
    {
        // Chunks travel only in a paid session, so this pair starts a trial (see
        // WithoutTrialNoChunkIsSentButCancelsPass).
        await using var pair = new TransportTests.HubPair(trial: true);
        await pair.ConnectDataAsync();
        var root = Directory.CreateTempSubdirectory().FullName;
        await using var receiver = new FileTransferReceiver();
        try
        {
            var folder = Directory.CreateDirectory(Path.Combine(root, "source", "资料")).FullName;
            var destination = Directory.CreateDirectory(Path.Combine(root, "received")).FullName;
            Directory.CreateDirectory(Path.Combine(folder, "空"));
            File.WriteAllBytes(Path.Combine(folder, "a.bin"), RandomNumberGenerator.GetBytes(600_000));
            File.WriteAllText(Path.Combine(folder, "b.txt"), "你好");
            var plan = await FileTransferPlan.CreateAsync([folder], pair.A.DeviceId, "来自 A");
            var (a, b) = (pair.A.DataHub, pair.B.DataHub);

            // A only answers resume requests, sending exactly the chunks the map asks for and then
            // committing.
            Serve(a, (frame, session) => frame.Kind != DataFrameKind.ResumeRequest ? Task.CompletedTask :
                FileTransferSender.SendChunksAndCommitAsync(a, pair.A.PeerId, plan, FileResumeMap.Decode(frame.Payload.Span),
                    new Progress<FileTransferProgress>(), default, session));
            var requested = new List<int[]>();
            var done = new TaskCompletionSource<FileReceiveResult>(TaskCreationOptions.RunContinuationsAsynchronously);
            var lost = false;
            // An exception in this handler fails done through Serve, so the test stops with the
            // error instead of waiting out the timeout.
            Serve(b, async (frame, session) =>
            {
                // Chunk 1 never arrives the first time.
                if (frame is { Kind: DataFrameKind.FileChunk, ChunkIndex: 1 } && !lost) { lost = true; return; }
                var result = await receiver.ProcessAsync(pair.B.PeerId,
                    frame.Kind == DataFrameKind.FileManifestAdvanced ? frame with { Kind = DataFrameKind.FileManifest } : frame,
                    default, destination, () => b.IsPaidSessionActive(pair.B.PeerId, session));
                if (result.ResumeMap is { } map)
                {
                    requested.Add([.. map.RequestedIndices]);
                    await b.SendAsync(pair.B.PeerId, new DataFrame
                    {
                        Kind = DataFrameKind.ResumeRequest, Sequence = b.NextSequence(), TransferId = frame.TransferId,
                        ChunkCount = map.TotalChunks, Flags = DataFrameFlags.ConfirmedSavedDestination, Payload = map.Encode()
                    }, default, session);
                }
                if (result.Status is FileReceiveStatus.Completed or FileReceiveStatus.Rejected) done.TrySetResult(result);
            }, done);

            Assert.True(await FileTransferSender.SendOfferAsync(a, pair.A.PeerId, plan, default, a.GetPaidSessionToken(pair.A.PeerId)));
            var completed = await done.Task.WaitAsync(TransportTests.Wait);

            Assert.Equal((FileReceiveStatus.Completed, destination), (completed.Status, completed.CompletedPath));
            // The first request asks for all three chunks. Once chunk 1 has been dropped, the
            // second asks for it alone.
            Assert.Equal([[0, 1, 2], [1]], requested);
            // Only the received folder is left at the destination, with no staging files beside
            // it.
            Assert.Equal([Path.Combine(destination, "资料")], Directory.GetFileSystemEntries(destination));
            foreach (var name in new[] { "a.bin", "b.txt" })
                Assert.Equal(File.ReadAllBytes(Path.Combine(folder, name)), File.ReadAllBytes(Path.Combine(destination, "资料", name)));
            Assert.True(Directory.Exists(Path.Combine(destination, "资料", "空")));
        }
        finally
        {
            Directory.Delete(root, true);
        }
    }

    [Fact]
    public async Task CancelRemovesTheStagingFiles()
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        try
        {
            File.WriteAllBytes(Path.Combine(root, "a.bin"), new byte[1000]);
            var destination = Directory.CreateDirectory(Path.Combine(root, "received")).FullName;
            var plan = await FileTransferPlan.CreateAsync([Path.Combine(root, "a.bin")], Guid.NewGuid(), "测试");
            await using var receiver = new FileTransferReceiver();
            var peer = Guid.NewGuid();
            var manifest = new DataFrame
            {
                Kind = DataFrameKind.FileManifest, Sequence = 1, TransferId = plan.TransferId, ChunkCount = 1, Payload = plan.ManifestPayload
            };

            // The manifest arrives with no chunks yet, so the receiver asks for a resume and has
            // already created staging files under the destination.
            var result = await receiver.ProcessAsync(peer, manifest, default, destination, () => true);
            Assert.Equal(FileReceiveStatus.NeedsResume, result.Status);
            Assert.NotEmpty(Directory.GetFileSystemEntries(destination));

            Assert.True(await receiver.CancelAsync(peer, plan.TransferId));
            Assert.Empty(Directory.GetFileSystemEntries(destination));
        }
        finally
        {
            Directory.Delete(root, true);
        }
    }

    [Fact]
    public async Task WithoutTrialNoChunkIsSentButCancelsPass()
    {
        await using var pair = new TransportTests.HubPair(trial: false);
        await pair.ConnectDataAsync();
        var (a, id) = (pair.A.DataHub, Guid.NewGuid());
        var cancel = new TaskCompletionSource<Guid>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Any frame other than Cancel records Guid.Empty, so a chunk that slips through fails the
        // assertion instead of timing out.
        pair.B.DataHub.AuthenticatedFrameReceived += (_, frame, _) => cancel.TrySetResult(frame.Kind == DataFrameKind.Cancel ? frame.TransferId : Guid.Empty);

        // Without a trial there is no paid session, and the token is empty.
        Assert.Equal(Guid.Empty, a.GetPaidSessionToken(pair.A.PeerId));
        Assert.False(a.TrySend(pair.A.PeerId, new DataFrame
        {
            Kind = DataFrameKind.FileChunk, Sequence = a.NextSequence(), TransferId = id, ChunkCount = 1, Payload = new byte[8]
        }));
        Assert.True(a.TrySend(pair.A.PeerId, new DataFrame { Kind = DataFrameKind.Cancel, Sequence = a.NextSequence(), TransferId = id, ChunkCount = 1 }));
        Assert.Equal(id, await cancel.Task.WaitAsync(TransportTests.Wait));
    }

    /// <summary>Handles a hub's frames one at a time, in order, with the payload copied out of the hub's buffer.</summary>
    private static void Serve(MultiPeerDataHub hub, Func<DataFrame, Guid, Task> handle, TaskCompletionSource<FileReceiveResult>? failure = null)
    {
        var queue = Channel.CreateUnbounded<(DataFrame, Guid)>();
        // The payload is copied because the handler runs later on the reader task, after the hub
        // may have reused its buffer.
        hub.AuthenticatedFrameReceived += (_, frame, session) => queue.Writer.TryWrite((frame with { Payload = frame.Payload.ToArray() }, session));
        // A single reader task keeps the frames in the order they arrived.
        _ = Task.Run(async () =>
        {
            await foreach (var (frame, session) in queue.Reader.ReadAllAsync())
            {
                try { await handle(frame, session); }
                catch (Exception exception) { failure?.TrySetException(exception); }
            }
        });
    }
}
