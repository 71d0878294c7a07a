using System.Security.Cryptography;
using ZalroLia.Core.Clipboard;
using ZalroLia.Core.DataTransfer;

namespace ZalroLia.Core.Tests;

public sealed class ClipboardTests
{
    private static readonly Guid Peer = Guid.NewGuid();
    private static readonly Guid ThisDevice = Guid.NewGuid();
    private static readonly Guid OriginInstance = Guid.NewGuid();
    private long sequence;

    [Fact]
    public void TextAndImageAreAssembledAndEchoesAndOldRevisionsIgnored()
    {
        // ChunkBytes + 100 pushes the image across a chunk boundary, which gives the three frames
        // expected below.
        var image = RandomNumberGenerator.GetBytes(ClipboardPackageCodec.ChunkBytes + 100);
        var origin = Guid.NewGuid();
        var assembler = new ClipboardAssembler(ThisDevice);

        var results = Pack(new ClipboardContent { Text = "剪贴板 ✓", Image = image }, origin, 3).Select(frame => assembler.Accept(Peer, frame)).ToArray();
        Assert.Equal([ClipboardAssemblyStatus.Pending, ClipboardAssemblyStatus.Pending, ClipboardAssemblyStatus.Completed],
            results.Select(result => result.Status));
        var received = results[^1].Clipboard!.Value;
        // Revision 3 is passed through Pack, along with the delivery mode and generation 7.
        Assert.Equal(("剪贴板 ✓", 3L, ClipboardDeliveryMode.ControlPlane, 7), (received.Content.Text, received.Revision, received.DeliveryMode, received.ControlGeneration));
        Assert.Equal(image, received.Content.Image.ToArray());

        // The same origin with revision 3 again is not newer than the package already assembled.
        Assert.Equal(ClipboardAssemblyStatus.Ignored, assembler.Accept(Peer, Pack(new ClipboardContent { Text = "旧" }, origin, 3)[0]).Status);
        // A package whose origin is this device is an echo. It is dropped even though revision 9
        // is higher.
        Assert.Equal(ClipboardAssemblyStatus.Ignored, assembler.Accept(Peer, Pack(new ClipboardContent { Text = "回声" }, ThisDevice, 9)[0]).Status);
    }

    [Fact]
    public void TamperedPackageIsRefused()
    {
        var frames = Pack(new ClipboardContent { Text = "原文" }, Guid.NewGuid(), 1);
        var tampered = frames[1].Payload.ToArray();
        // One flipped bit in the last frame's payload makes the completed package fail its check,
        // while the first frame is still accepted as pending.
        tampered[0] ^= 1;
        var assembler = new ClipboardAssembler(ThisDevice);

        Assert.Equal(ClipboardAssemblyStatus.Pending, assembler.Accept(Peer, frames[0]).Status);
        Assert.Equal(ClipboardAssemblyStatus.Rejected, assembler.Accept(Peer, frames[1] with { Payload = tampered }).Status);
    }

    private IReadOnlyList<DataFrame> Pack(ClipboardContent content, Guid originDevice, long revision) =>
        ClipboardPackageCodec.Encode(content, Guid.NewGuid(), originDevice, OriginInstance, revision, ClipboardDeliveryMode.ControlPlane, 7,
            () => ++sequence);
}
