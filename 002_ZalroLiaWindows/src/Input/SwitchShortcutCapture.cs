/*
 * Recognises a configured switch shortcut from physical keyboard or mouse events. Capture starts
 * when the trigger is pressed with exactly the configured modifiers and nothing else held. While
 * it is active, the trigger's own events are reported for suppression. It completes once the
 * trigger is released and every key and button is up. It reports true unless another non-modifier
 * key or button was pressed, or `Cancel` was called, during the capture.
 */
using ZalroLia.Core.Configuration;

namespace ZalroLia.Windows.Input;

internal sealed class SwitchShortcutCapture
{
    private SwitchShortcutBinding binding = new();
    private bool active;
    private bool triggerReleased;
    private bool cancelled;

    internal void Configure(SwitchShortcutBinding value)
    {
        binding = SwitchShortcutBinding.Normalize(value);
        Reset();
    }

    internal (bool SuppressOriginal, bool Complete) Keyboard(int key, bool isDown, bool isUp, bool physical,
        bool available, IReadOnlySet<int> heldKeys, IReadOnlySet<int> heldButtons)
    {
        // Non-physical events return (false, false) and leave the capture state untouched.
        if (!physical) return default;
        var isTrigger = binding.Trigger == SwitchShortcutTrigger.Keyboard && key == binding.VirtualKey;
        // Example with binding Ctrl+K: held {0xA2, K} gives `Control` and activates; if Shift is
        // also held, the modifier sets differ and nothing starts.
        if (!active && isTrigger && isDown && available && binding.Enabled && heldButtons.Count == 0 &&
            heldKeys.All(candidate => candidate == key || IsModifier(candidate)) &&
            Modifiers(heldKeys) == binding.Modifiers)
            active = true;
        // Only the trigger's events are suppressed; modifier events pass through.
        var suppress = active && isTrigger;
        if (active)
        {
            if (isTrigger && isUp) triggerReleased = true;
            else if (isDown && !isTrigger && !IsModifier(key)) cancelled = true;
        }
        return (suppress, CompleteIfReleased(heldKeys, heldButtons));
    }

    internal (bool SuppressOriginal, bool Complete) Mouse(int button, bool isDown, bool physical, bool available,
        IReadOnlySet<int> heldKeys, IReadOnlySet<int> heldButtons)
    {
        if (!physical) return default;
        // 0 means the binding is not a mouse trigger, so `isTrigger` stays false for every button.
        var triggerButton = binding.Trigger switch { SwitchShortcutTrigger.MiddleButton => 3, SwitchShortcutTrigger.XButton1 => 4, SwitchShortcutTrigger.XButton2 => 5, _ => 0 };
        var isTrigger = button == triggerButton && triggerButton != 0;
        // Unlike the keyboard path, a mouse trigger only starts with no keys held at all,
        // modifiers included.
        if (!active && isTrigger && isDown && available && binding.Enabled && heldKeys.Count == 0 &&
            heldButtons.All(candidate => candidate == button)) active = true;
        var suppress = active && isTrigger;
        if (active)
        {
            if (isTrigger && !isDown) triggerReleased = true;
            else if (isDown && !isTrigger) cancelled = true;
        }
        return (suppress, CompleteIfReleased(heldKeys, heldButtons));
    }

    internal void Reset()
    {
        active = false;
        triggerReleased = false;
        cancelled = false;
    }

    internal void Cancel()
    {
        // Does not end the capture; `Reset` only happens once every key and button is released.
        if (active) cancelled = true;
    }

    private bool CompleteIfReleased(IReadOnlySet<int> heldKeys, IReadOnlySet<int> heldButtons)
    {
        // Example with Ctrl+K: releasing K while Ctrl is still held sets `triggerReleased` but
        // waits; releasing Ctrl then completes.
        if (!active || !triggerReleased || heldKeys.Count != 0 || heldButtons.Count != 0) return false;
        var complete = !cancelled;
        Reset();
        return complete;
    }

    /// <summary>
    /// Windows virtual-key codes for Shift, Control and Alt in generic, left and right forms, plus
    /// the left and right Windows keys.
    /// </summary>
    private static bool IsModifier(int key) => key is 0x10 or 0xA0 or 0xA1 or 0x11 or 0xA2 or 0xA3 or 0x12 or 0xA4 or 0xA5 or 0x5B or 0x5C;

    private static HotkeyModifiers Modifiers(IReadOnlySet<int> keys)
    {
        HotkeyModifiers modifiers = 0;
        if (keys.Any(key => key is 0x10 or 0xA0 or 0xA1)) modifiers |= HotkeyModifiers.Shift;
        if (keys.Any(key => key is 0x11 or 0xA2 or 0xA3)) modifiers |= HotkeyModifiers.Control;
        if (keys.Any(key => key is 0x12 or 0xA4 or 0xA5)) modifiers |= HotkeyModifiers.Alt;
        if (keys.Any(key => key is 0x5B or 0x5C)) modifiers |= HotkeyModifiers.Win;
        return modifiers;
    }
}
