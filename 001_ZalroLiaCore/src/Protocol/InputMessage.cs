using System.Buffers.Binary;
using ZalroLia.Core.Configuration;

namespace ZalroLia.Core.Protocol;

/// <summary>
/// One fixed-size input-session frame. For input and control kinds Data4 is the control
/// generation; a 64-bit value is split into Data(n) = low 32 bits and Data(n+1) = high 32 bits.
/// </summary>
public record struct InputMessage(MessageKind Kind, long Sequence, int Data1, int Data2, int Data3, int Data4)
{
    /// <summary>Bit in a capabilities frame's Data2: the sender accepts anchored pointer deltas.</summary>
    private const int AnchoredPointerCapability = 1;

    public static InputMessage Hello(long sequence, int protocolVersion) =>
        new(MessageKind.Hello, sequence, protocolVersion, 0, 0, 0);

    public static InputMessage PeerIdentity(long sequence, Guid deviceId) =>
        WithGuid(MessageKind.PeerIdentity, sequence, deviceId);

    public static InputMessage PeerCapabilities(long sequence, PeerPermissions permissions) =>
        new(MessageKind.PeerCapabilities, sequence, (int)permissions, AnchoredPointerCapability, 0, 0);

    public static InputMessage Heartbeat(long sequence, long timestamp) =>
        new(MessageKind.Heartbeat, sequence, Low(timestamp), High(timestamp), 0, 0);

    /// <summary>Echoes the heartbeat's timestamp so the sender can measure the round trip.</summary>
    public static InputMessage HeartbeatReply(long sequence, InputMessage heartbeat) =>
        new(MessageKind.HeartbeatReply, sequence, heartbeat.Data1, heartbeat.Data2, 0, 0);

    /// <summary>Flags are SendInput KEYEVENTF bits (2 = key up).</summary>
    public static InputMessage Key(long sequence, int virtualKey, int scanCode, int flags, int generation) =>
        new(MessageKind.Key, sequence, virtualKey, scanCode, flags, generation);

    public static InputMessage MouseMove(long sequence, int deltaX, int deltaY, int generation = 0) =>
        new(MessageKind.MouseMove, sequence, deltaX, deltaY, 0, generation);

    /// <summary>X and Y are normalized to 0..65535 across the target's virtual screen.</summary>
    public static InputMessage MouseMoveAbsolute(long sequence, int x, int y, int generation) =>
        new(MessageKind.Pointer, sequence, x, y, 0, generation);

    /// <summary>Button 1 left, 2 right, 3 middle, 4 X1, 5 X2; Data2 is 1 for down.</summary>
    public static InputMessage MouseButton(long sequence, int button, bool isDown, int mouseData, int generation) =>
        new(MessageKind.MouseButton, sequence, button, isDown ? 1 : 0, mouseData, generation);

    public static InputMessage MouseWheel(long sequence, int delta, bool horizontal, int generation) =>
        new(MessageKind.MouseWheel, sequence, delta, horizontal ? 1 : 0, 0, generation);

    /// <summary>Data1 is the target EdgeSide, Data2 the position along it, Data3 the display index.</summary>
    public static InputMessage RemoteStart(long sequence, int edge, int position, int generation, int displayIndex) =>
        new(MessageKind.RemotePointer, sequence, edge, position, displayIndex, generation);

    public static InputMessage RemoteStop(long sequence, int generation) =>
        new(MessageKind.RemoteStop, sequence, 0, 0, 0, generation);

    /// <summary>Data1 is the edge, Data2 the position along it.</summary>
    public static InputMessage SwitchBack(long sequence, int edge, int position, int generation) =>
        new(MessageKind.SwitchBack, sequence, edge, position, 0, generation);

    /// <summary>Names, by device id, the peer that a controlled device asks its controller to move on to.</summary>
    public static InputMessage PeerSwitchTarget(long sequence, Guid deviceId) =>
        WithGuid(MessageKind.PeerSwitchTarget, sequence, deviceId);

    public static InputMessage BroadcastStart(long sequence, int generation) =>
        new(MessageKind.BroadcastStart, sequence, 0, 0, 0, generation);

    public static InputMessage LockWorkstation(long sequence) =>
        new(MessageKind.LockWorkstation, sequence, 0, 0, 0, 0);

    public static InputMessage ReleaseAll(long sequence) =>
        new(MessageKind.ReleaseAll, sequence, 0, 0, 0, 0);

    public static InputMessage TopologyUpdate(long sequence, EdgeSide targetEdge, long revision) =>
        new(MessageKind.TopologyUpdate, sequence, (int)targetEdge, Low(revision), High(revision), 0);

    public static InputMessage FileDragProbe(long sequence, int generation) =>
        new(MessageKind.FileDragProbe, sequence, 0, 0, 0, generation);

    public static InputMessage FileDragReady(long sequence, bool accepted, int generation) =>
        new(MessageKind.FileDragReady, sequence, accepted ? 1 : 0, 0, 0, generation);

    public static InputMessage FileDragStart(long sequence, int itemCount, int generation) =>
        new(MessageKind.FileDragStart, sequence, itemCount, 0, 0, generation);

    public static InputMessage FileDragDrop(long sequence, int x, int y, int generation) =>
        new(MessageKind.FileDragDrop, sequence, x, y, 0, generation);

    public static InputMessage FileDragCancel(long sequence, int generation) =>
        new(MessageKind.FileDragCancel, sequence, 0, 0, 0, generation);

    /// <summary>True only on a capabilities frame whose sender accepts anchored pointer deltas.</summary>
    public readonly bool SupportsAnchoredPointer =>
        Kind == MessageKind.PeerCapabilities && (Data2 & AnchoredPointerCapability) != 0;

    public readonly bool TryGetPeerDeviceId(out Guid deviceId) =>
        TryGetGuid(MessageKind.PeerIdentity, out deviceId);

    public readonly bool TryGetPeerSwitchTarget(out Guid deviceId) =>
        TryGetGuid(MessageKind.PeerSwitchTarget, out deviceId);

    /// <summary>Refuses permission bits outside PeerPermissions.All.</summary>
    public readonly bool TryGetPeerCapabilities(out PeerPermissions permissions)
    {
        permissions = (PeerPermissions)Data1;
        if (Kind == MessageKind.PeerCapabilities && (Data1 & ~(int)PeerPermissions.All) == 0) return true;
        permissions = PeerPermissions.None;
        return false;
    }

    public readonly bool TryGetHeartbeatTimestamp(out long timestamp)
    {
        timestamp = Combine(Data1, Data2);
        if (Kind is MessageKind.Heartbeat or MessageKind.HeartbeatReply) return true;
        timestamp = 0;
        return false;
    }

    /// <summary>Only a defined edge with a positive revision is accepted.</summary>
    public readonly bool TryGetTopologyUpdate(out EdgeSide edge, out long revision)
    {
        edge = (EdgeSide)Data1;
        revision = Combine(Data2, Data3);
        if (Kind == MessageKind.TopologyUpdate && Enum.IsDefined(edge) && revision > 0) return true;
        edge = default;
        revision = 0;
        return false;
    }

    /// <summary>The 16 GUID bytes, big-endian, spread over Data1..Data4.</summary>
    private static InputMessage WithGuid(MessageKind kind, long sequence, Guid value)
    {
        Span<byte> bytes = stackalloc byte[16];
        value.TryWriteBytes(bytes, bigEndian: true, out _);
        return new(kind, sequence,
            BinaryPrimitives.ReadInt32BigEndian(bytes),
            BinaryPrimitives.ReadInt32BigEndian(bytes[4..]),
            BinaryPrimitives.ReadInt32BigEndian(bytes[8..]),
            BinaryPrimitives.ReadInt32BigEndian(bytes[12..]));
    }

    /// <summary>An empty GUID is never a valid device identity.</summary>
    private readonly bool TryGetGuid(MessageKind kind, out Guid value)
    {
        value = Guid.Empty;
        if (Kind != kind) return false;
        Span<byte> bytes = stackalloc byte[16];
        BinaryPrimitives.WriteInt32BigEndian(bytes, Data1);
        BinaryPrimitives.WriteInt32BigEndian(bytes[4..], Data2);
        BinaryPrimitives.WriteInt32BigEndian(bytes[8..], Data3);
        BinaryPrimitives.WriteInt32BigEndian(bytes[12..], Data4);
        value = new Guid(bytes, bigEndian: true);
        return value != Guid.Empty;
    }

    private static int Low(long value) => unchecked((int)value);

    private static int High(long value) => unchecked((int)(value >> 32));

    private static long Combine(int low, int high) => ((long)high << 32) | (uint)low;
}
