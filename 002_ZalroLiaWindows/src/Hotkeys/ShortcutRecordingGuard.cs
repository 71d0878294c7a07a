namespace ZalroLia.Windows.Hotkeys;

/// <summary>
/// While a shortcut is being recorded, global hotkeys do nothing. Every start and end of a
/// recording advances the epoch, so a hotkey pressed before or during a recording and released
/// after it never fires.
/// </summary>
internal sealed class ShortcutRecordingGuard : IDisposable
{
    private static int activeRecordings;
    private static long epoch;
    private bool disposed;

    internal ShortcutRecordingGuard()
    {
        Interlocked.Increment(ref activeRecordings);
        Interlocked.Increment(ref epoch);
    }

    internal static bool IsActive => Volatile.Read(ref activeRecordings) > 0;

    internal static long Epoch => Interlocked.Read(ref epoch);

    /// <summary>True only when no recording runs and none started or ended since the press.</summary>
    internal static bool CanInvoke(long epochAtPress) => !IsActive && Epoch == epochAtPress;

    /// <summary>Injected keys from a controlling peer advance the epoch, so the chord they form here is void.</summary>
    internal static void InvalidatePendingHotkeys() => Interlocked.Increment(ref epoch);

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        Interlocked.Decrement(ref activeRecordings);
        Interlocked.Increment(ref epoch);
    }
}
