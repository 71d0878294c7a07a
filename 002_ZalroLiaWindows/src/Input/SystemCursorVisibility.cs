/*
 * Hides and restores the system cursor by driving the `ShowCursor` display counter on the
 * dispatcher's thread, because that counter is per thread. `Hide` lowers the counter until it is
 * negative and remembers how many calls that took. `Show` and `EnsureVisible` undo those calls and
 * then raise the counter until it is non-negative.
 */
using System.Windows.Threading;
using ZalroLia.Windows.Interop;

namespace ZalroLia.Windows.Input;

internal sealed class SystemCursorVisibility : IDisposable
{
    /// <summary>
    /// Caps each counter loop so an unexpected counter cannot spin forever.
    /// </summary>
    const int MaximumCounterCorrections = 64;
    private readonly Dispatcher dispatcher;
    private bool hidden;
    private int hideCalls;

    internal SystemCursorVisibility(Dispatcher dispatcher)
    {
        this.dispatcher = dispatcher;
    }

    internal void Hide()
    {
        RunOnOwnerThread(() =>
        {
            if (hidden) return;
            hideCalls = 0;
            int value;
            do
            {
                value = NativeMethods.ShowCursor(false);
                hideCalls++;
            } while (value >= 0 && hideCalls < MaximumCounterCorrections);
            hidden = value < 0;
            // If 64 calls never made the counter negative, all of them are undone so the counter
            // returns to where it started.
            if (!hidden)
            {
                while (hideCalls-- > 0) NativeMethods.ShowCursor(true);
                hideCalls = 0;
            }
        });
    }

    internal void Show()
    {
        RunOnOwnerThread(RestoreVisibilityOnOwnerThread);
    }

    internal void EnsureVisible()
    {
        RunOnOwnerThread(RestoreVisibilityOnOwnerThread);
    }

    private void RestoreVisibilityOnOwnerThread()
    {
        if (hidden)
        {
            for (var index = 0; index < hideCalls; index++) NativeMethods.ShowCursor(true);
            hidden = false;
            hideCalls = 0;
        }
        EnsureVisibleOnOwnerThread();
    }

    private static void EnsureVisibleOnOwnerThread()
    {
        // The false/true pair leaves the counter unchanged and reads its current value, which is
        // then raised up to 63 more times until it is non-negative.
        NativeMethods.ShowCursor(false);
        var value = NativeMethods.ShowCursor(true);
        var guard = 0;
        while (value < 0 && ++guard < MaximumCounterCorrections)
            value = NativeMethods.ShowCursor(true);
    }

    private void RunOnOwnerThread(Action action)
    {
        if (dispatcher.CheckAccess()) action();
        else dispatcher.Invoke(action, DispatcherPriority.Send);
    }

    public void Dispose()
    {
        Show();
    }
}
