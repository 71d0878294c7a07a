using System.Security.Cryptography;
using System.Threading.Channels;
using ZalroLia.Core.Tests;
using ZalroLia.Windows.FileTransfer;

namespace ZalroLia.Windows.Tests;

public sealed class FileTransferTests
{
    [Fact]
    public async Task ConsentChoosesTheFolderAndADeclineWritesNothing()
    {
        await using var pair = new TransportTests.HubPair(trial: true);
        await pair.ConnectDataAsync();
        await using var sender = new FileTransferController(pair.A.Settings, pair.A.DataHub);
        await using var receiver = new FileTransferController(pair.B.Settings, pair.B.DataHub);
        var root = Directory.CreateTempSubdirectory().FullName;
        try
        {
            var folder = Directory.CreateDirectory(Path.Combine(root, "source", "资料")).FullName;
            File.WriteAllBytes(Path.Combine(folder, "a.bin"), RandomNumberGenerator.GetBytes(700_000));
            var destination = Directory.CreateDirectory(Path.Combine(root, "received")).FullName;
            var offers = new List<IncomingFileOffer>();
            // The first offer is declined, the second saved in destination.
            receiver.ConfirmIncomingAsync = (offer, _) =>
            {
                offers.Add(offer);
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
            Assert.Equal(FileTransferPhase.Rejected, await outcomes.Reader.ReadAsync().AsTask().WaitAsync(TransportTests.Wait));
            Assert.Empty(Directory.GetFileSystemEntries(destination));

            await sender.SendAsync(pair.A.PeerId, [folder]);
            Assert.Equal(FileTransferPhase.Completed, await outcomes.Reader.ReadAsync().AsTask().WaitAsync(TransportTests.Wait));
            Assert.Equal(File.ReadAllBytes(Path.Combine(folder, "a.bin")), File.ReadAllBytes(Path.Combine(destination, "资料", "a.bin")));
            Assert.Equal(Enumerable.Repeat((pair.B.PeerId, 1, 1, "资料"), 2),
                offers.Select(offer => (offer.PeerId, offer.FileCount, offer.DirectoryCount, offer.Files[0])));
        }
        finally
        {
            Directory.Delete(root, true);
        }
    }

    [Fact]
    public async Task ADropFolderRegisteredForTheDragGenerationTakesTheSendersFilesWithoutAPrompt()
    {
        await using var pair = new TransportTests.HubPair(trial: true);
        await pair.ConnectDataAsync();
        await using var sender = new FileTransferController(pair.A.Settings, pair.A.DataHub);
        await using var receiver = new FileTransferController(pair.B.Settings, pair.B.DataHub);
        var root = Directory.CreateTempSubdirectory().FullName;
        try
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
            await sender.SendAsync(pair.A.PeerId, [file], default, transferId);

            await completed.Task.WaitAsync(TransportTests.Wait);
            Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(Path.Combine(drop, "a.bin")));
        }
        finally
        {
            Directory.Delete(root, true);
        }
    }
}
