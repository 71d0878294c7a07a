namespace ZalroLia.Core.Configuration;

/// <summary>
/// What completes the dual-computer switch gesture. The names are the item tags of the
/// preferences window.
/// </summary>
public enum SwitchShortcutTrigger
{
    Keyboard,
    MiddleButton,
    XButton1,
    XButton2
}

/// <summary>
/// The press-and-release gesture that moves control between exactly two computers. A keyboard
/// trigger needs a modifier; a mouse trigger takes none. The default is Ctrl+Shift+Space, off.
/// </summary>
public sealed class SwitchShortcutBinding
{
    private const int Escape = 0x1B;

    public bool Enabled { get; set; }

    public SwitchShortcutTrigger Trigger { get; set; } = SwitchShortcutTrigger.Keyboard;

    public HotkeyModifiers Modifiers { get; set; } = HotkeyModifiers.Control | HotkeyModifiers.Shift;

    public int VirtualKey { get; set; } = 0x20;

    /// <summary>
    /// Returns a copy. A keyboard trigger without a modifier, with Esc or a modifier as its key, or
    /// an unknown trigger gives the default binding, disabled. A mouse trigger drops its modifiers.
    /// </summary>
    public static SwitchShortcutBinding Normalize(SwitchShortcutBinding binding)
    {
        ArgumentNullException.ThrowIfNull(binding);
        var keyboard = binding.Trigger == SwitchShortcutTrigger.Keyboard;
        var valid = keyboard
            ? binding.Modifiers != HotkeyModifiers.None &&
              (binding.Modifiers & ~(HotkeyModifiers.Alt | HotkeyModifiers.Control | HotkeyModifiers.Shift | HotkeyModifiers.Win)) == 0 &&
              binding.VirtualKey is > 0 and < 0xFF and not Escape &&
              binding.VirtualKey is not (0x10 or 0x11 or 0x12 or >= 0xA0 and <= 0xA5 or 0x5B or 0x5C)
            : Enum.IsDefined(binding.Trigger);
        if (!valid) return new SwitchShortcutBinding();
        return new SwitchShortcutBinding
        {
            Enabled = binding.Enabled,
            Trigger = binding.Trigger,
            Modifiers = keyboard ? binding.Modifiers : HotkeyModifiers.None,
            VirtualKey = binding.VirtualKey
        };
    }

    /// <summary>
    /// True when this keyboard chord equals an enabled global hotkey or one of the direct-peer keys
    /// (the base key plus one per peer, at most twelve, never past F12).
    /// </summary>
    public bool ConflictsWith(HotkeySettings settings, int peerCount)
    {
        ArgumentNullException.ThrowIfNull(settings);
        if (Trigger != SwitchShortcutTrigger.Keyboard) return false;
        HotkeyBinding[] bindings =
        [
            settings.ShowWindow, settings.Exit, settings.ToggleBroadcast, settings.LockPeers,
            settings.CaptureScreen, settings.SwitchNext, settings.ToggleEdgeMode, settings.Reconnect
        ];
        if (bindings.Any(binding => binding.Enabled && binding.Modifiers == Modifiers && binding.VirtualKey == VirtualKey))
            return true;
        var direct = settings.DirectPeerBase;
        return direct.Enabled && direct.Modifiers == Modifiers && VirtualKey <= 0x7B &&
            VirtualKey >= direct.VirtualKey && VirtualKey < direct.VirtualKey + Math.Clamp(peerCount, 0, 12);
    }
}
