using System.Security.Cryptography;
using System.Threading.Channels;
using ZalroLia.Core.DataTransfer;
using ZalroLia.Core.Tests;
using ZalroLia.Windows.FileTransfer;

namespace ZalroLia.Windows.Tests;

public sealed class FileTransferTests
{
    [Fact]
    public Task ConsentChoosesTheFolderAndADeclineWritesNothing() => WithTransferAsync(async (pair, sender, receiver, root) =>
    {
        // A non-ASCII folder name checks that names survive both the offer and the save path.
        var folder = Directory.CreateDirectory(Path.Combine(root, "source", "资料")).FullName;
        File.WriteAllBytes(Path.Combine(folder, "a.bin"), RandomNumberGenerator.GetBytes(700_000));
        var destination = Directory.CreateDirectory(Path.Combine(root, "received")).FullName;
        var offers = new List<IncomingFileOffer>();
        // The first offer is declined, the second saved in destination.
        receiver.ConfirmIncomingAsync = (offer, _) =>
        {
            offers.Add(offer);
            // Returning null declines the offer.
            return Task.FromResult(offers.Count == 1 ? null : destination);
        };
        var outcomes = Channel.CreateUnbounded<FileTransferPhase>();
        sender.StatusChanged += status =>
        {
            if (status.Phase is FileTransferPhase.Completed or FileTransferPhase.Rejected) outcomes.Writer.TryWrite(status.Phase);
        };
        sender.Start();
        receiver.Start();

        await sender.SendAsync(pair.A.PeerId, [folder]);
        // A declined offer reaches the sender as Rejected and leaves destination untouched.
        Assert.Equal(FileTransferPhase.Rejected, await outcomes.Reader.ReadAsync().AsTask().WaitAsync(TransportTests.Wait));
        Assert.Empty(Directory.GetFileSystemEntries(destination));

        await sender.SendAsync(pair.A.PeerId, [folder]);
        Assert.Equal(FileTransferPhase.Completed, await outcomes.Reader.ReadAsync().AsTask().WaitAsync(TransportTests.Wait));
        // The folder itself is recreated under destination, not just its contents.
        Assert.Equal(File.ReadAllBytes(Path.Combine(folder, "a.bin")), File.ReadAllBytes(Path.Combine(destination, "资料", "a.bin")));
        // As seen by the receiver, both offers name the sender as pair.B.PeerId and list one file
        // and one directory, with the folder name first.
        Assert.Equal(Enumerable.Repeat((pair.B.PeerId, 1, 1, "资料"), 2),
            offers.Select(offer => (offer.PeerId, offer.FileCount, offer.DirectoryCount, offer.Files[0])));
    });

    [Fact]
    public Task ASendCancelledWhileTheReceiverIsNotReadingEndsThereWithItsStagingRemoved() =>
        WithTransferAsync(async (pair, sender, receiver, root) =>
    {
        var file = Path.Combine(root, "a.bin");
        // 48 << 20 is 50,331,648 bytes, large enough that the transfer is still under way when
        // reception stalls.
        File.WriteAllBytes(file, RandomNumberGenerator.GetBytes(48 << 20));
        var destination = Directory.CreateDirectory(Path.Combine(root, "received")).FullName;
        receiver.ConfirmIncomingAsync = (_, _) => Task.FromResult<string?>(destination);
        // Subscribed before the receiver's controller: from the second chunk on, the receiving
        // side stops reading until the cancel is sent, so the sender's chunk queue fills.
        var stalled = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var reading = new ManualResetEventSlim();
        pair.B.DataHub.AuthenticatedFrameReceived += (_, frame, _) =>
        {
            if (frame.Kind != DataFrameKind.FileChunk || frame.ChunkIndex != 1) return;
            stalled.TrySetResult();
            // This blocks the receiving side, for up to TransportTests.Wait, until the cancel has
            // been sent.
            reading.Wait(TransportTests.Wait);
        };
        var transferId = new TaskCompletionSource<Guid>(TaskCreationOptions.RunContinuationsAsynchronously);
        sender.StatusChanged += status => transferId.TrySetResult(status.TransferId);
        var ended = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        receiver.StatusChanged += status => { if (status.Phase == FileTransferPhase.Cancelled) ended.TrySetResult(); };
        sender.Start();
        receiver.Start();

        await sender.SendAsync(pair.A.PeerId, [file]);
        await stalled.Task.WaitAsync(TransportTests.Wait);
        // This gives the sender time to fill its chunk queue before the cancel.
        await Task.Delay(1000);
        Assert.True(sender.Cancel(pair.A.PeerId, await transferId.Task));
        // Reading resumes only after the cancel, so the receiver must end the transfer and remove
        // what it staged.
        reading.Set();

        await ended.Task.WaitAsync(TransportTests.Wait);
        Assert.Empty(Directory.GetFileSystemEntries(destination));
    });

    [Fact]
    public Task ADropFolderRegisteredForTheDragGenerationTakesTheSendersFilesWithoutAPrompt() =>
        WithTransferAsync(async (pair, sender, receiver, root) =>
    {
        var file = Path.Combine(root, "a.bin");
        File.WriteAllBytes(file, RandomNumberGenerator.GetBytes(1000));
        var drop = Directory.CreateDirectory(Path.Combine(root, "drop")).FullName;
        var completed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        sender.StatusChanged += status => { if (status.Phase == FileTransferPhase.Completed) completed.TrySetResult(); };
        sender.Start();
        // No prompt is set, so an offer without a drop folder would be refused.
        receiver.Start();

        // The side under the drop registers its folder for the drag generation; the side with
        // the files derives the same transfer id from that generation.
        Assert.True(receiver.SetNextReceiveDirectory(pair.B.PeerId, 7, drop, pair.B.DataHub.GetPaidSessionLease(pair.B.PeerId)!.Session));
        Assert.True(sender.TryDeriveDragTransferId(7, out var transferId));
        // Passing the derived id lets the receiver match this offer to the registered folder.
        await sender.SendAsync(pair.A.PeerId, [file], default, transferId);

        await completed.Task.WaitAsync(TransportTests.Wait);
        Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(Path.Combine(drop, "a.bin")));
    });

    /// <summary>Two connected data hubs with a file transfer controller each, and a temporary folder.</summary>
    private static async Task WithTransferAsync(
        Func<TransportTests.HubPair, FileTransferController, FileTransferController, string, Task> test)
    {
        // A trial pair, so that paid data transfer is allowed.
        await using var pair = new TransportTests.HubPair(trial: true);
        await pair.ConnectDataAsync();
        // The controllers are declared after the pair, so they are disposed before it.
        await using var sender = new FileTransferController(pair.A.Settings, pair.A.DataHub);
        await using var receiver = new FileTransferController(pair.B.Settings, pair.B.DataHub);
        var root = Directory.CreateTempSubdirectory().FullName;
        try
        {
            await test(pair, sender, receiver, root);
        }
        finally
        {
            Directory.Delete(root, true);
        }
    }
}
