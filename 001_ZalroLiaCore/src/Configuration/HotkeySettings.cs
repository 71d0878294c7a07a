namespace ZalroLia.Core.Configuration;

/// <summary>The Win32 MOD_* values: they are passed to RegisterHotKey unchanged.</summary>
[Flags]
public enum HotkeyModifiers
{
    None = 0,
    Alt = 0x1,
    Control = 0x2,
    Shift = 0x4,
    Win = 0x8
}

/// <summary>A global hotkey: modifiers plus one Win32 virtual key.</summary>
public sealed class HotkeyBinding
{
    public bool Enabled { get; set; } = true;

    public HotkeyModifiers Modifiers { get; set; }

    public int VirtualKey { get; set; }
}

public sealed class HotkeySettings
{
    public HotkeyBinding ShowWindow { get; set; } = CtrlAlt(0x4D);

    public HotkeyBinding Exit { get; set; } = CtrlAlt(0x51);

    public HotkeyBinding ToggleBroadcast { get; set; } = CtrlAlt(0x42);

    public HotkeyBinding LockPeers { get; set; } = CtrlAlt(0x4C);

    public HotkeyBinding CaptureScreen { get; set; } = CtrlAlt(0x53);

    public HotkeyBinding SwitchNext { get; set; } = CtrlAlt(0x4E);

    public HotkeyBinding ToggleEdgeMode { get; set; } = CtrlAlt(0x45);

    public HotkeyBinding Reconnect { get; set; } = CtrlAlt(0x52);

    /// <summary>The key of the first enabled peer; each further peer uses the next key, up to F12.</summary>
    public HotkeyBinding DirectPeerBase { get; set; } = CtrlAlt(0x70);

    public SwitchShortcutBinding DualComputerSwitch { get; set; } = new();

    private static HotkeyBinding CtrlAlt(int virtualKey) =>
        new() { Modifiers = HotkeyModifiers.Control | HotkeyModifiers.Alt, VirtualKey = virtualKey };
}
