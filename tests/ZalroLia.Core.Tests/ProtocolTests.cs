using ZalroLia.Core.Configuration;
using ZalroLia.Core.Protocol;

namespace ZalroLia.Core.Tests;

public sealed class ProtocolTests
{
    [Fact]
    public async Task MessagesRoundTripThroughFramesUntilCleanEnd()
    {
        var deviceId = Guid.NewGuid();
        InputMessage[] sent =
        [
            InputMessage.PeerIdentity(1, deviceId),
            InputMessage.PeerCapabilities(2, PeerPermissions.All),
            InputMessage.TopologyUpdate(3, EdgeSide.Bottom, 5_000_000_000),
            InputMessage.Key(4, 0x41, 30, 2, 7)
        ];
        using var stream = new MemoryStream();
        foreach (var message in sent) await FrameReader.WriteAsync(stream, message, CancellationToken.None);
        stream.Position = 0;

        foreach (var message in sent) Assert.Equal(message, await FrameReader.ReadAsync(stream, CancellationToken.None));
        // A stream that ends exactly on a frame boundary reads as null, not as an error.
        Assert.Null(await FrameReader.ReadAsync(stream, CancellationToken.None));

        Assert.True(sent[0].TryGetPeerDeviceId(out var id) && id == deviceId);
        Assert.True(sent[1].TryGetPeerCapabilities(out var granted) && granted == PeerPermissions.All && sent[1].SupportsAnchoredPointer);
        Assert.True(sent[2].TryGetTopologyUpdate(out var edge, out var revision) && edge == EdgeSide.Bottom && revision == 5_000_000_000);
    }

    [Fact]
    public async Task MalformedFramesAreRefused()
    {
        using var frames = new MemoryStream();
        await FrameReader.WriteAsync(frames, InputMessage.Heartbeat(1, 42), CancellationToken.None);
        var unknownKind = frames.ToArray();
        // Byte 7 of the frame gets a value the reader must refuse as a message kind.
        unknownKind[7] = 0xEE;
        await Assert.ThrowsAsync<InvalidDataException>(() => FrameReader.ReadAsync(new MemoryStream(unknownKind), CancellationToken.None));
        // The first 20 bytes cut a frame short. Unlike a clean end, a partial frame throws.
        await Assert.ThrowsAsync<EndOfStreamException>(() => FrameReader.ReadAsync(new MemoryStream(frames.ToArray()[..20]), CancellationToken.None));
    }
}
