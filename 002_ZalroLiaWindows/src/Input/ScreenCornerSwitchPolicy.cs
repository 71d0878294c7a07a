/*
 * When enabled, exits whose along-edge position is at or below 3277 or at or above 62258 become
 * default, e.g. position 100 is blocked.
 */
using ZalroLia.Core.Configuration;

namespace ZalroLia.Windows.Input;

internal static class ScreenCornerSwitchPolicy
{
    internal static bool IsBlocked(bool enabled, int alongPosition)
        => enabled && (alongPosition <= 3277 || alongPosition >= 62258);

    internal static (bool Exited, EdgeSide Edge, int AlongPosition) FilterExit(
        bool enabled,
        (bool Exited, EdgeSide Edge, int AlongPosition) exit)
        => exit.Exited && IsBlocked(enabled, exit.AlongPosition) ? default : exit;
}
