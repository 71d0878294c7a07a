namespace ZalroLia.Core.Protocol;

/// <summary>
/// Kinds of input-session frames. The numbers go on the wire (and into the secure-desktop pipe
/// packet), so existing values never change.
/// </summary>
public enum MessageKind
{
    // Session management.
    Hello = 1,
    PeerIdentity = 2,
    PeerCapabilities = 3,
    Heartbeat = 4,
    HeartbeatReply = 5,
    LicenseRevocations = 6,

    // Keyboard and pointer input; Data4 holds the control generation.
    Key = 10,
    MouseMove = 11,
    Pointer = 12,
    RemoteRelativeMove = 13,
    MouseButton = 14,
    MouseWheel = 15,
    ReleaseAll = 16,

    // Control hand-over between devices.
    RemotePointer = 20,
    RemoteProbe = 21,
    RemoteStop = 22,
    SwitchBack = 23,
    BroadcastStart = 24,
    PeerSwitchTarget = 25,
    TopologyUpdate = 26,
    LockWorkstation = 27,

    // Clipboard.
    ClipboardAnnouncement = 30,
    ClipboardBytes = 31,
    ClipboardRelease = 32,

    // File drag between devices.
    FileDragProbe = 40,
    FileDragReady = 41,
    FileDragStart = 42,
    FileDragDrop = 43,
    FileDragCancel = 44
}
