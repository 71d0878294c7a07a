namespace ZalroLia.Windows.Input;

/// <summary>
/// Decides whether the low-level keyboard hook has gone silent: Raw Input saw new keyboard
/// activity, but the hook's last physical callback is 1 500 ms or more older than that activity.
/// Only activity newer than the previous call counts, so one silent stretch asks for one restart.
/// </summary>
internal sealed class KeyboardHookHealth
{
    private const long SilentMilliseconds = 1_500;
    private long lastRawActivityCount;

    internal bool ShouldRecover(
        long rawActivityCount,
        long rawLastActivityAt,
        long hookLastPhysicalKeyboardCallbackAt,
        long now)
    {
        bool freshActivity = rawActivityCount != lastRawActivityCount;
        lastRawActivityCount = rawActivityCount;
        return freshActivity &&
            rawLastActivityAt != 0 &&
            now - rawLastActivityAt <= SilentMilliseconds &&
            rawLastActivityAt - hookLastPhysicalKeyboardCallbackAt >= SilentMilliseconds;
    }
}
