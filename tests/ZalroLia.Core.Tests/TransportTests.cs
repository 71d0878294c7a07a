using ZalroLia.Core.Configuration;
using ZalroLia.Core.DataTransfer;
using ZalroLia.Core.Licensing;
using ZalroLia.Core.Protocol;
using ZalroLia.Core.Security;
using ZalroLia.Core.Transport;

namespace ZalroLia.Core.Tests;

public sealed partial class TransportTests
{
    [Fact]
    public async Task TrialPairConnectsCarriesKeysAndMeasuresLatency()
    {
        await using var pair = new HubPair(trial: true);
        // RunContinuationsAsynchronously keeps the test's continuation off the thread that raises
        // the hub event.
        var key = new TaskCompletionSource<InputMessage>(TaskCreationOptions.RunContinuationsAsynchronously);
        var latency = new TaskCompletionSource<TimeSpan>(TaskCreationOptions.RunContinuationsAsynchronously);
        pair.B.Hub.MessageReceived += (_, message) => { if (message.Kind == MessageKind.Key) key.TrySetResult(message); };
        pair.A.Hub.PeerLatencyMeasured += (_, measured) => latency.TrySetResult(measured);
        await pair.ConnectAsync();

        // A trial pair counts as a paid session, so key input may flow.
        Assert.True(pair.A.Hub.CanSendInputToPeer(pair.A.PeerId));
        Assert.True(pair.A.Hub.TrySendReliable(pair.A.PeerId, InputMessage.Key(pair.A.Hub.NextSequence(), 0x41, 30, 0, 1)));
        Assert.Equal(0x41, (await key.Task.WaitAsync(Wait)).Data1);
        // Only a non-negative round trip is asserted, because the measured value depends on the
        // machine.
        Assert.True(await latency.Task.WaitAsync(Wait) >= TimeSpan.Zero);
    }

    [Fact]
    public async Task PairWithoutTrialKeepsManagementConnectionButRefusesPaidInput()
    {
        await using var pair = new HubPair(trial: false);
        await pair.ConnectAsync();

        var hub = pair.A.Hub;
        Assert.True(hub.IsConnected(pair.A.PeerId));
        Assert.False(hub.IsPaidSessionActive(pair.A.PeerId));
        // Without a paid session the token reads as Guid.Empty.
        Assert.Equal(Guid.Empty, hub.GetPaidSessionToken(pair.A.PeerId));
        Assert.False(hub.TrySendReliable(pair.A.PeerId, InputMessage.Key(hub.NextSequence(), 0x41, 30, 0, 1)));
        // The receiving side refuses key input as well, not only the sending side.
        Assert.False(hub.CanReceiveLicensedMessage(pair.A.PeerId, InputMessage.Key(1, 0x41, 30, 0, 1), default));
    }

    [Fact]
    public async Task PeerWithOtherThanPinnedCertificateIsRefused()
    {
        // A is pinned to a fixed value that B's certificate is expected not to match.
        await using var pair = new HubPair(trial: false, pinnedAtA: new string('A', 64));
        // This is subscribed before Start so the failure update cannot be missed.
        var refused = Status(pair.A.Hub, update =>
            update.Status == TransportStatus.Failed && update.FailureKind == TransportFailureKind.AuthenticationRejected);
        pair.Start();

        var update = await refused.WaitAsync(Wait);
        Assert.Equal((pair.A.PeerId, new IdentityMismatchException().Message), (update.PeerId!.Value, update.Description));
        Assert.False(pair.A.Hub.IsConnected(pair.A.PeerId));
        // Both sides end disconnected, not only the side that refused.
        Assert.False(pair.B.Hub.IsConnected(pair.B.PeerId));
    }
}
