namespace ZalroLia.Core.Configuration;

/// <summary>
/// What this device grants one paired peer. The value is exchanged in the capabilities frame, so
/// the bits are wire format.
/// </summary>
[Flags]
public enum PeerPermissions
{
    None = 0,
    /// <summary>This device may control the peer with its keyboard and mouse.</summary>
    ControlRemote = 1 << 0,
    /// <summary>The peer may control this device.</summary>
    ReceiveControl = 1 << 1,
    SendClipboardText = 1 << 2,
    SendClipboardImage = 1 << 3,
    ReceiveClipboardText = 1 << 4,
    ReceiveClipboardImage = 1 << 5,
    FileSend = 1 << 6,
    FileReceive = 1 << 7,
    /// <summary>The peer may lock this device.</summary>
    LockRemote = 1 << 8,
    All = (1 << 9) - 1
}
