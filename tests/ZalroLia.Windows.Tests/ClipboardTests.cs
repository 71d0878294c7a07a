using ZalroLia.Core.Clipboard;
using ZalroLia.Windows.ClipboardSync;

namespace ZalroLia.Windows.Tests;

public sealed class ClipboardTests
{
    [Fact]
    public async Task DispatcherSendsOneRevisionAtATimePerPeerAndOnlyNewerOnes()
    {
        var peer = Guid.NewGuid();
        int active = 0, most = 0;
        // This records the most sends in flight at once, which must stay 1 for the single peer.
        await using var dispatcher = new ClipboardPeerSendDispatcher([peer], async (job, token) =>
        {
            most = Math.Max(most, Interlocked.Increment(ref active));
            try
            {
                // Every send but the newest waits until a newer revision supersedes it.
                if (job.Revision != 7) await Task.Delay(Timeout.Infinite, token);
                return true;
            }
            finally
            {
                Interlocked.Decrement(ref active);
            }
        }, (_, _) => { });
        Task<bool> Send(long revision) =>
            dispatcher.Enqueue(peer, new ClipboardContent { Text = revision.ToString() }, revision, Guid.NewGuid(), default, default);

        // Revisions arrive out of order. 4 is already older than 5, and 5 and 6 are superseded by
        // later ones, so only 7 completes as sent.
        var sent = await Task.WhenAll(Send(5), Send(4), Send(6), Send(7)).WaitAsync(TimeSpan.FromSeconds(10));

        Assert.Equal([false, false, false, true], sent);
        Assert.Equal(1, most);
    }
}
