/*
 * Tracks raw keyboard make and break events per normalized virtual key under one lock, stamping
 * each press and release on the Stopwatch clock and counting activity with a tick stamp. Callers
 * that hold their own press timestamp ask ReleaseStatus or IsUnconfirmedHeldKey whether raw input
 * shows a release after that moment. Reset wipes everything, including the observedInput flag that
 * gates the unconfirmed check.
 */
using System.Diagnostics;
using System.Collections.Generic;
using ZalroLia.Windows.Interop;

namespace ZalroLia.Windows.Input;

internal sealed class RawKeyboardState
{
    private readonly object sync = new();
    private readonly Dictionary<int, (bool Down, long DownTime, long ReleaseTime)> keys = new();
    private bool observedInput;
    private long activityCount;
    private long lastActivityAt;

    internal long ActivityCount => Interlocked.Read(ref activityCount);
    internal long LastActivityAt => Interlocked.Read(ref lastActivityAt);
    internal bool HasHeldKeys { get { lock (sync) return keys.Values.Any(key => key.Down); } }

    internal void Observe(NativeMethods.RAWKEYBOARD data)
        => Observe(data.VirtualKey, data.MakeCode, data.Flags);

    internal void Observe(int virtualKey, int scanCode, int flags)
    {
        var key = NormalizeKey(virtualKey, scanCode, flags);
        // Keys outside 1..255 and virtual key 255 are dropped before any state or counter changes.
        if (key is <= 0 or >= 256 || virtualKey == 255) return;
        lock (sync)
        {
            observedInput = true;
            Interlocked.Increment(ref activityCount);
            Interlocked.Exchange(ref lastActivityAt, Environment.TickCount64);
            // Flag bit 1 clear means a make, which records a fresh DownTime; a break keeps the
            // earlier DownTime (0 if its make was never seen) so both stamps can be compared
            // later.
            if ((flags & 1) == 0) keys[key] = (true, Stopwatch.GetTimestamp(), 0);
            else keys[key] = (false, keys.TryGetValue(key, out var held) ? held.DownTime : 0, Stopwatch.GetTimestamp());
        }
    }

    internal bool ConfirmsReleased(int key, long heldSince)
        => ReleaseStatus(key, heldSince) is "raw-released";

    /// <summary>
    /// A missing key gives raw-no-make and a held key gives raw-still-down; raw-released needs a
    /// non-zero heldSince and a strictly later release, e.g. heldSince 100 with ReleaseTime 150 is
    /// released, ReleaseTime 100 is raw-release-not-after-held.
    /// </summary>
    internal string ReleaseStatus(int key, long heldSince)
    {
        lock (sync)
            return keys.TryGetValue(key, out var state) ? state.Down ? "raw-still-down" : heldSince != 0 && state.ReleaseTime > heldSince ? "raw-released" : "raw-release-not-after-held" : "raw-no-make";
    }

    /// <summary>
    /// True only once raw input has been seen since Reset and the hold is at least 500 ms old, when
    /// raw data has no entry for the key or shows it up with both stamps at or before heldSince.
    /// </summary>
    internal bool IsUnconfirmedHeldKey(int key, long heldSince)
    {
        lock (sync)
            return observedInput && heldSince != 0 && Stopwatch.GetElapsedTime(heldSince) >= TimeSpan.FromMilliseconds(500)
                && (!keys.TryGetValue(key, out var state) || (!state.Down && state.DownTime <= heldSince && state.ReleaseTime <= heldSince));
    }

    internal void Reset()
    {
        lock (sync)
        {
            keys.Clear();
            observedInput = false;
            Interlocked.Exchange(ref activityCount, 0);
            Interlocked.Exchange(ref lastActivityAt, 0);
        }
    }

    /// <summary>
    /// Splits generic Shift, Ctrl and Alt into left and right codes: Shift by scan code 0x36, Ctrl
    /// and Alt by flag bit 2.
    /// </summary>
    internal static int NormalizeKey(int virtualKey, int scanCode, int flags) => virtualKey switch
    {
        0x10 => scanCode == 0x36 ? 0xA1 : 0xA0,
        0x11 => (flags & 2) != 0 ? 0xA3 : 0xA2,
        0x12 => (flags & 2) != 0 ? 0xA5 : 0xA4,
        _ => virtualKey
    };
}
