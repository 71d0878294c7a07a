namespace ZalroLia.Windows.Hotkeys;

/// <summary>The job a registered global hotkey starts.</summary>
internal enum HotkeyCommand
{
    ShowWindow,
    Exit,
    ToggleBroadcast,
    LockPeers,
    CaptureScreen,
    SwitchNext,
    ToggleEdgeMode,
    Reconnect,
    DirectPeer
}
