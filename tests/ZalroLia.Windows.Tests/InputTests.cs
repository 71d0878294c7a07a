using System.Collections.Concurrent;
using ZalroLia.Core.Configuration;
using ZalroLia.Core.Protocol;
using ZalroLia.Windows.Input;

namespace ZalroLia.Windows.Tests;

public sealed class InputTests
{
    [Fact]
    public void RemoteStartCarriesPreferenceBitsAndOtherKindsAreRefused()
    {
        InputMessage start = InputMessage.RemoteStart(1, (int)EdgeSide.Left, 0, 7, 0);
        // Data2 packs the edge position together with flag bits, and PositionMask recovers the
        // position.
        start.Data2 = RemoteControlPreferences.EncodePosition(40_000, blockCorners: true, shortcut: true, resetPointer: true);

        Assert.True(RemoteControlPreferences.TryDecode(start, out bool blockCorners));
        Assert.True(blockCorners);
        Assert.True(RemoteControlPreferences.IsShortcut(start));
        Assert.True(RemoteControlPreferences.ShouldResetPointer(start));
        Assert.Equal(40_000, start.Data2 & RemoteControlPreferences.PositionMask);
        // Only RemoteStart messages carry these preferences.
        Assert.False(RemoteControlPreferences.TryDecode(start with { Kind = MessageKind.SwitchBack }, out _));
        // A flag combined with a bare position, without the bits EncodePosition adds, is refused.
        Assert.False(RemoteControlPreferences.TryDecode(start with { Data2 = RemoteControlPreferences.ResetPointer | 5 }, out _));
    }

    [Theory]
    [InlineData(0, 30_000, EdgeSide.Left, 30_000)]
    [InlineData(65_535, 100, EdgeSide.Right, 100)]
    [InlineData(20_000, 0, EdgeSide.Top, 20_000)]
    [InlineData(20_000, 65_535, EdgeSide.Bottom, 20_000)]
    public void NormalizedHitTestFindsEachEdge(int x, int y, EdgeSide edge, int along)
    {
        // This is the band thickness for one pixel out of 1920, in the normalized 0 to 65,535
        // range.
        int thickness = NormalizedEdgeHitTest.ThicknessFromPixels(1, 1920);

        Assert.True(NormalizedEdgeHitTest.TryResolve(x, y, thickness, out NormalizedEdgeHit hit));
        Assert.Equal(new NormalizedEdgeHit(edge, along), hit);
        // A point exactly one thickness away from the left and bottom edges lies outside the band.
        Assert.False(NormalizedEdgeHitTest.TryResolve(thickness, 65_535 - thickness, thickness, out _));
    }

    [Fact]
    public void WorkerHandsMessagesOnInOrderAndHoldsWorkAfterAPause()
    {
        var seen = new ConcurrentQueue<long>();
        using var worker = new InputProcessingWorker((_, message, _) => seen.Enqueue(message.Sequence), 16);
        Guid peer = Guid.NewGuid();
        for (int sequence = 1; sequence <= 5; sequence++)
            worker.Enqueue(peer, InputMessage.Key(sequence, 0x41, 0, 0, 1), Guid.Empty);

        // Pause returns true only once queued work is handed on, so all five are seen by then.
        Assert.True(worker.Pause(TimeSpan.FromSeconds(5)));
        Assert.Equal([1L, 2, 3, 4, 5], seen);
        worker.Enqueue(peer, InputMessage.Key(6, 0x41, 0, 2, 1), Guid.Empty);
        // This gives the worker time it would need if it were running. Nothing may be handed on
        // while paused.
        Thread.Sleep(100);
        Assert.Equal(5, seen.Count);
        worker.Resume();
        Assert.True(worker.Pause(TimeSpan.FromSeconds(5)));
        Assert.Equal(6, seen.Last());
    }

    [Fact]
    public void SwitchShortcutCompletesOnlyWhenTheCleanGestureIsFullyReleased()
    {
        var capture = new SwitchShortcutCapture();
        capture.Configure(new SwitchShortcutBinding
        {
            Enabled = true,
            Trigger = SwitchShortcutTrigger.Keyboard,
            Modifiers = HotkeyModifiers.Control | HotkeyModifiers.Shift,
            VirtualKey = 0x20
        });
        var held = new HashSet<int>();
        (bool, bool) Key(int key, bool down)
        {
            if (down) held.Add(key);
            else held.Remove(key);
            return capture.Keyboard(key, down, !down, physical: true, available: true, held, new HashSet<int>());
        }

        // The first flag is raised only for the bound key's press and release. The second is
        // raised only when the last key of the chord is up.
        Assert.Equal((false, false), Key(0xA2, true));
        Assert.Equal((false, false), Key(0xA0, true));
        Assert.Equal((true, false), Key(0x20, true));
        Assert.Equal((true, false), Key(0x20, false));
        Assert.Equal((false, false), Key(0xA0, false));
        Assert.Equal((false, true), Key(0xA2, false));
        // Another key pressed during the chord cancels it.
        Key(0xA2, true);
        Key(0xA0, true);
        Key(0x20, true);
        Key(0x41, true);
        Key(0x41, false);
        Key(0x20, false);
        Key(0xA0, false);
        // Released last, the spoiled chord still reports nothing.
        Assert.Equal((false, false), Key(0xA2, false));

        capture.Configure(new SwitchShortcutBinding { Enabled = true, Trigger = SwitchShortcutTrigger.MiddleButton });
        // The middle button is given as 3. Its press and release behave like the keyboard chord.
        Assert.Equal((true, false), capture.Mouse(3, true, true, true, new HashSet<int>(), new HashSet<int> { 3 }));
        Assert.Equal((true, true), capture.Mouse(3, false, true, true, new HashSet<int>(), new HashSet<int>()));
    }

    [Fact]
    public void PasteShortcutFiresOnceForCtrlVOnly()
    {
        var tracker = new ClipboardPasteShortcutTracker();

        Assert.False(tracker.Observe(0xA2, true));
        Assert.True(tracker.Observe(86, true));
        Assert.False(tracker.Observe(86, true)); // auto-repeat
        Assert.False(tracker.Observe(86, false));
        Assert.False(tracker.Observe(0xA0, true));
        Assert.False(tracker.Observe(86, true)); // Ctrl+Shift+V
        tracker.Reset();
        Assert.False(tracker.Observe(86, true));
        Assert.False(tracker.Observe(0x11, true)); // Ctrl after V
    }
}
