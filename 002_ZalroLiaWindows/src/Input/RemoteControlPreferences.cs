/*
 * Holds input-routing helpers: a timed record of where the pointer left a route, a bit packing of
 * position and corner/shortcut flags into a remote-pointer message's Data2, activation-driven
 * keyboard registration, per-peer revocation watermarks for control sessions, and a window hook
 * that turns WM_INPUT into relative mouse moves and keyboard observations. RawMouseInput owns a
 * RawKeyboardRegistration whose callback re-registers the keyboard device, and each registration
 * change or stop resets the shared RawKeyboardState. Start checks that it runs on the window's
 * dispatcher thread.
 */
using ZalroLia.Core.Protocol;
using ZalroLia.Windows.Interop;

namespace ZalroLia.Windows.Input;

internal sealed record ReconnectPointerPosition(
    Guid PeerId,
    string LocalDisplayId,
    ZalroLia.Core.Configuration.EdgeSide LocalEdge,
    string TargetDisplayId,
    int X,
    int Y,
    long CapturedAt)
{
    private const long RetentionMilliseconds = 30000;

    /// <summary>
    /// Needs now within 0..30000 after CapturedAt on the same clock, e.g. captured 1000 matches at
    /// now 31000 but not at 31001 or 999; peer, edge and both display ids (case-insensitive) must
    /// also agree.
    /// </summary>
    internal bool Matches(ZalroLia.Core.Configuration.InputRoute route, long now)
        => now >= CapturedAt && now - CapturedAt <= RetentionMilliseconds
            && route.PeerId == PeerId
            && route.Portal.LocalEdge == LocalEdge
            && string.Equals(route.Portal.LocalDisplayId, LocalDisplayId, StringComparison.OrdinalIgnoreCase)
            && string.Equals(route.Portal.TargetDisplayId, TargetDisplayId, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A stored LocalDisplayId of primary matches whichever display the caller flags as primary.
    /// </summary>
    internal bool IsAtOriginalEdge(string displayId, bool primaryDisplay, ZalroLia.Core.Configuration.EdgeSide edge)
        => edge == LocalEdge
            && (string.Equals(displayId, LocalDisplayId, StringComparison.OrdinalIgnoreCase)
                || primaryDisplay && string.Equals(LocalDisplayId, "primary", StringComparison.OrdinalIgnoreCase));
}

/// <summary>
/// Data2 layout: low 16 bits hold the position, bits 16 to 19 hold declared, corner blocking,
/// shortcut and reset.
/// </summary>
internal static class RemoteControlPreferences
{
    internal const int PositionMask = 0xFFFF;
    internal const int CornerPolicyDeclared = 1 << 16;
    internal const int CornerPolicyEnabled = 1 << 17;
    internal const int ShortcutPointer = 1 << 18;
    internal const int ResetPointer = 1 << 19;
    private const int AllowedMask = (1 << 20) - 1;

    /// <summary>
    /// Clamping to 0..65535 keeps the position out of the flag bits, e.g. 70000 with blockCorners
    /// becomes 65535 plus bits 16 and 17; the declared bit is always set and reset only rides with
    /// shortcut.
    /// </summary>
    internal static int EncodePosition(
        int position,
        bool blockCorners,
        bool shortcut = false,
        bool resetPointer = false)
        => Math.Clamp(position, 0, PositionMask)
            | CornerPolicyDeclared
            | (blockCorners ? CornerPolicyEnabled : 0)
            | (shortcut ? ShortcutPointer : 0)
            | (shortcut && resetPointer ? ResetPointer : 0);

    internal static bool TryDecode(InputMessage message, out bool blockCorners)
    {
        blockCorners = false;
        // Rejects any other message kind, bits above 19, corner or shortcut bits without the
        // declared bit, or reset without shortcut; blockCorners stays false on rejection.
        if (message.Kind != MessageKind.RemotePointer
            || (message.Data2 & ~AllowedMask) != 0
            || ((message.Data2 & (CornerPolicyEnabled | ShortcutPointer)) != 0
                && (message.Data2 & CornerPolicyDeclared) == 0)
            || ((message.Data2 & ResetPointer) != 0 && (message.Data2 & ShortcutPointer) == 0))
            return false;
        blockCorners = (message.Data2 & CornerPolicyEnabled) != 0;
        return true;
    }

    internal static bool IsShortcut(InputMessage message)
        => (message.Data2 & ShortcutPointer) != 0;

    internal static bool ShouldResetPointer(InputMessage message)
        => (message.Data2 & ResetPointer) != 0;
}

/// <summary>
/// Keyboard raw input is registered only while this application is inactive.
/// </summary>
internal sealed class RawKeyboardRegistration(Action<bool> register, RawKeyboardState state)
{
    internal bool IsRegistered { get; private set; }

    internal void ApplyActivation(bool applicationActive)
    {
        var shouldRegister = !applicationActive;
        if (shouldRegister == IsRegistered) return;
        // The callback runs before IsRegistered changes, so if it throws the old value stands;
        // each real change then clears keyboard state, whose make and break pairs may be
        // incomplete.
        register(shouldRegister);
        IsRegistered = shouldRegister;
        state.Reset();
    }

    /// <summary>
    /// Marks unregistered without calling the callback, for when devices have already been removed.
    /// </summary>
    internal void ResetAfterStop()
    {
        IsRegistered = false;
        state.Reset();
    }
}

internal sealed class RevokedControlSessions
{
    /// <summary>
    /// Per peer, one session with a sequence floor and up to 128 recent revoked generations kept in
    /// arrival order.
    /// </summary>
    private sealed class Watermark(Guid session)
    {
        internal Guid Session { get; } = session;
        internal long Sequence { get; set; } = long.MinValue;
        internal HashSet<int> Generations { get; } = [];
        internal Queue<int> Ordered { get; } = new();
    }

    private const int RecentGenerationLimit = 128;
    private readonly Dictionary<Guid, Watermark> watermarks = new();

    internal void Revoke(Guid peerId, Guid session, int generation, long startSequence)
    {
        // A different session for the peer replaces the whole watermark, dropping the old floor
        // and generations.
        if (!watermarks.TryGetValue(peerId, out var watermark) || watermark.Session != session)
            watermarks[peerId] = watermark = new(session);
        watermark.Sequence = Math.Max(watermark.Sequence, startSequence);
        if (watermark.Generations.Add(generation)) watermark.Ordered.Enqueue(generation);
        // Past 128 entries the oldest generation is evicted, leaving only the sequence floor to
        // cover it.
        if (watermark.Ordered.Count <= RecentGenerationLimit) return;
        watermark.Generations.Remove(watermark.Ordered.Dequeue());
    }

    /// <summary>
    /// Revoked when the session matches and either startSequence is at or below the floor or the
    /// generation is listed, e.g. floor 10 revokes start 10 but not start 11 with an unlisted
    /// generation.
    /// </summary>
    internal bool IsRevoked(Guid peerId, Guid session, int generation, long startSequence)
        => watermarks.TryGetValue(peerId, out var watermark) && watermark.Session == session
            && (startSequence <= watermark.Sequence || watermark.Generations.Contains(generation));
}

internal sealed class RawMouseInput(System.Windows.Window window) : IDisposable
{
    private System.Windows.Interop.HwndSource? source;
    private nint handle;
    private RawKeyboardRegistration? keyboardRegistration;

    internal RawKeyboardState KeyboardState { get; } = new();
    internal bool KeyboardObservationEnabled => keyboardRegistration?.IsRegistered == true;
    internal Func<bool>? ZeroDeviceMouseIsPhysical { get; set; }
    internal event Action<CapturedMouseMove>? Moved;
    internal event Action<Exception>? Faulted;

    /// <summary>
    /// Input counts as physical unless ExtraInformation equals 1280135217, and a zero device handle
    /// counts only when recentPhysicalHook is true.
    /// </summary>
    internal static bool IsPhysicalMouseInput(nint device, uint extraInformation, bool recentPhysicalHook)
        => extraInformation != 1280135217u
            && (device != 0 || recentPhysicalHook);

    internal void Start()
    {
        window.Dispatcher.VerifyAccess();
        // A second Start while the hook is installed does nothing.
        if (source is not null) return;
        // Stale keyboard state is cleared before the hook can deliver new events.
        KeyboardState.Reset();
        handle = new System.Windows.Interop.WindowInteropHelper(window).Handle;
        source = System.Windows.Interop.HwndSource.FromHwnd(handle)
            ?? throw new InvalidOperationException("无法取得 Raw Input 窗口消息源。");
        source.AddHook(WindowProc);
        keyboardRegistration ??= new(SetKeyboardRegistration, KeyboardState);
        try
        {
            Register([Device(2, NativeMethods.InputSink, handle)]);
            // The foreground window's process sets initial activation, so the keyboard is
            // registered only when another process is in front.
            _ = NativeMethods.GetWindowThreadProcessId(NativeMethods.GetForegroundWindow(), out var processId);
            keyboardRegistration.ApplyActivation(processId == Environment.ProcessId);
        }
        catch
        {
            // Any failure rolls back registrations and the hook so a later Start begins from
            // scratch, then rethrows.
            UnregisterDevices();
            source.RemoveHook(WindowProc);
            source = null;
            handle = 0;
            throw;
        }
    }

    internal void Stop()
    {
        if (source is null) return;
        UnregisterDevices();
        source.RemoveHook(WindowProc);
        source = null;
        handle = 0;
    }

    public void Dispose() => Stop();

    private nint WindowProc(nint hwnd, int message, nint wParam, nint lParam, ref bool handled)
    {
        if (message == NativeMethods.WmActivateApp)
        {
            // Activation failures go to Faulted instead of escaping the window procedure.
            try { keyboardRegistration?.ApplyActivation(wParam != 0); }
            catch (Exception ex) { Faulted?.Invoke(ex); }
            return 0;
        }
        if (message != NativeMethods.WmInput) return 0;
        uint size = (uint)System.Runtime.InteropServices.Marshal.SizeOf<NativeMethods.RAWINPUT>();
        var measured = NativeMethods.GetRawInputData(
            lParam, NativeMethods.RawInputInput, out var input,
            ref size,
            (uint)System.Runtime.InteropServices.Marshal.SizeOf<NativeMethods.RAWINPUTHEADER>());
        // Failed reads (uint.MaxValue) or reads shorter than the header's own size are ignored.
        if (measured == uint.MaxValue || measured < input.Header.Size) return 0;
        // Keyboard packets count only while keyboard registration is on; mouse packets need
        // physical origin, relative movement (flag bit 1 clear) and a non-zero delta.
        if (input.Header.Type == NativeMethods.RimTypeKeyboard && KeyboardObservationEnabled)
            KeyboardState.Observe(input.Keyboard);
        else if (input.Header.Type == NativeMethods.RimTypeMouse
            && IsPhysicalMouseInput(
                input.Header.Device,
                input.Mouse.ExtraInformation,
                ZeroDeviceMouseIsPhysical?.Invoke() == true)
            && (input.Mouse.Flags & 0x01) == 0 && (input.Mouse.LastX != 0 || input.Mouse.LastY != 0))
                Moved?.Invoke(new(input.Mouse.LastX, input.Mouse.LastY));
        // Returns 0 and leaves handled unset, so the window keeps its normal message processing.
        return 0;
    }

    /// <summary>
    /// Enabling targets this window with InputSink; disabling removes the keyboard with a zero
    /// target.
    /// </summary>
    private void SetKeyboardRegistration(bool enabled)
        => Register([Device(NativeMethods.KeyboardUsage,
            enabled ? NativeMethods.InputSink : NativeMethods.RemoveDevice,
            enabled ? handle : 0)]);

    private void Register(NativeMethods.RAWINPUTDEVICE[] devices)
    {
        if (!NativeMethods.RegisterRawInputDevices(
            devices, (uint)devices.Length,
            (uint)System.Runtime.InteropServices.Marshal.SizeOf<NativeMethods.RAWINPUTDEVICE>()))
            throw new System.ComponentModel.Win32Exception(
                System.Runtime.InteropServices.Marshal.GetLastWin32Error(),
                "无法更新键鼠 Raw Input 注册。");
    }

    private static NativeMethods.RAWINPUTDEVICE Device(ushort usage, uint flags, nint target)
        => new()
        {
            UsagePage = NativeMethods.HidUsagePage,
            Usage = usage,
            Flags = flags,
            Target = target
        };

    /// <summary>
    /// Removes both devices and ignores the result, then marks the keyboard unregistered and clears
    /// its state.
    /// </summary>
    private void UnregisterDevices()
    {
        var devices = BuildDevices(NativeMethods.RemoveDevice, 0);
        _ = NativeMethods.RegisterRawInputDevices(
            devices, (uint)devices.Length,
            (uint)System.Runtime.InteropServices.Marshal.SizeOf<NativeMethods.RAWINPUTDEVICE>());
        keyboardRegistration?.ResetAfterStop();
    }

    internal static NativeMethods.RAWINPUTDEVICE[] BuildDevices(uint flags, nint target)
        => [
            Device(2, flags, target),
            Device(NativeMethods.KeyboardUsage, flags, target)
        ];
}
