using System.Collections.Generic;

namespace ZalroLia.Windows.Input;

/// <summary>
/// Detects the Ctrl+V shortcut while preserving every currently-held V key.
///
/// The low-level keyboard hook's KBDLLHOOKSTRUCT.scanCode is version-specific,
/// so the generic virtual key is the stable identity here. key-up must remove
/// the same key that entered the held set; clearing the set on shortcut detection
/// would lose another held key and strand its eventual release.
/// </summary>
internal sealed class ClipboardPasteShortcutTracker
{
    /// <summary>
    /// Virtual-key codes currently down. The shortcut is tested only when V first goes down, so
    /// pressing Ctrl after V never fires.
    /// </summary>
    private readonly HashSet<int> _held = [];

    /// <returns>True only the first time the shortcut's main key is pressed while Ctrl is held.</returns>
    internal bool Observe(int key, bool down)
    {
        if (!down)
        {
            // Removing a key that was never added does nothing, so releases arriving after Reset
            // leave the set unchanged.
            _held.Remove(key);
            return false;
        }

        if (!_held.Add(key))
            return false; // Repeat key-down refreshes state without refiring.

        // 86 = V; Ctrl, LCtrl, RCtrl; then Shift, Alt and Win keys (generic, left, right).
        return key == 86
            && _held.Overlaps([17, 162, 163])
            && !_held.Overlaps([16, 160, 161, 18, 164, 165, 91, 92]);
    }

    /// <summary>Clears stale shortcut state when the local forwarding session suspends.</summary>
    internal void Reset() => _held.Clear();
}
