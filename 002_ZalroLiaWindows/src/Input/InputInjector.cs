using System.IO;
using System.ComponentModel;
using System.Runtime.InteropServices;
using ZalroLia.Core.Protocol;
using ZalroLia.Windows.Hotkeys;
using ZalroLia.Windows.Interop;
using ZalroLia.Windows.SystemIntegration;

namespace ZalroLia.Windows.Input;

/// <summary>
/// Replays input frames with SendInput and remembers what it holds down, so ReleaseAll can let go.
/// Every event carries the extra-information value 0x4C4D5031 ("LMP1"), by which this program's
/// hook and Raw Input tell it from physical input.
/// </summary>
/// <remarks>
/// On the secure desktop this process cannot inject, so frames go to the lock-screen agent instead.
/// An injector that records failures for the supervisor is the one inside that agent; it always
/// injects itself. With suppressOutgoingHotkeys, keys arriving from a controlling peer never complete
/// one of this program's own global hotkeys here.
/// </remarks>
internal sealed class InputInjector(bool suppressOutgoingHotkeys = false, bool recordFailuresForSupervisor = false) : IDisposable
{
    private const uint InjectedMarker = 0x4C4D5031;
    private const long FailureEvidenceThrottleMilliseconds = 5_000;
    private const int VirtualKeyEscape = 0x1B;
    private readonly object sync = new();
    private readonly Dictionary<int, (int ScanCode, int Flags)> heldKeys = [];
    private readonly HashSet<int> heldButtons = [];
    private SecureDesktopInputClient? secureClient;
    private bool routedToSecureDesktop;
    private long nextFailureEvidenceTick;
    private bool disposed;

    internal bool IsSecureDesktop => DesktopContext.IsSecureInputDesktop();

    /// <summary>
    /// Key, MouseMove (pixels), Pointer (0..65535 over the virtual screen), RemoteRelativeMove (a
    /// 0..65535-scale step from where the cursor is), MouseButton, MouseWheel and ReleaseAll.
    /// </summary>
    internal bool Apply(InputMessage message)
    {
        if (!recordFailuresForSupervisor && IsSecureDesktop)
            return ApplyOnSecureDesktop(message);
        lock (sync)
        {
            if (disposed) return false;
            routedToSecureDesktop = false;
            bool sent = message.Kind switch
            {
                MessageKind.Key => InjectKey(message.Data1, message.Data2, message.Data3),
                MessageKind.MouseMove => SendMouse(message.Data1, message.Data2, 0, NativeMethods.MouseeventfMove),
                MessageKind.Pointer => MoveAbsolute(message.Data1, message.Data2),
                MessageKind.RemoteRelativeMove => MoveAnchored(message.Data1, message.Data2),
                MessageKind.MouseButton => InjectButton(message.Data1, message.Data2 != 0),
                MessageKind.MouseWheel => SendMouse(0, 0, unchecked((uint)message.Data1),
                    message.Data2 != 0 ? NativeMethods.MouseeventfHWheel : NativeMethods.MouseeventfWheel),
                MessageKind.ReleaseAll => ReleaseHeld(),
                _ => true
            };
            if (!sent) RecordFailure(message.Kind);
            return sent;
        }
    }

    internal void ReleaseAll()
    {
        lock (sync)
        {
            if (disposed) return;
            ReleaseHeld();
            secureClient?.ReleaseAll();
        }
    }

    /// <summary>
    /// Esc ends a running drag-and-drop loop; the injected left-button release then lets go of the
    /// button the user still holds physically.
    /// </summary>
    internal void CancelDragOperationAndReleaseLeftButton()
    {
        lock (sync)
        {
            if (!Send(
                    KeyInput(VirtualKeyEscape, 0, 0),
                    KeyInput(VirtualKeyEscape, 0, (int)NativeMethods.KeyeventfKeyUp),
                    MouseInput(0, 0, 0, NativeMethods.MouseeventfLeftUp)))
                throw new Win32Exception(Marshal.GetLastWin32Error(), "无法结束本机拖放操作。");
            heldButtons.Remove(1);
        }
    }

    public void Dispose()
    {
        lock (sync)
        {
            if (disposed) return;
            ReleaseHeld();
            secureClient?.ReleaseAll();
            secureClient?.Dispose();
            disposed = true;
        }
    }

    /// <summary>The first frame after leaving the normal desktop also asks the agent to wake the display.</summary>
    private bool ApplyOnSecureDesktop(InputMessage message)
    {
        SecureDesktopInputClient client;
        lock (sync)
        {
            if (disposed) return false;
            client = secureClient ??= new SecureDesktopInputClient();
            if (!routedToSecureDesktop)
            {
                routedToSecureDesktop = true;
                client.RequestWake();
            }
        }
        return client.TryApply(message);
    }

    private bool InjectKey(int virtualKey, int scanCode, int flags)
    {
        bool up = KeyInputFlags.IsKeyUp(flags);
        if (suppressOutgoingHotkeys) ShortcutRecordingGuard.InvalidatePendingHotkeys();
        bool sent = Send(KeyInput(virtualKey, scanCode, flags));
        if (suppressOutgoingHotkeys) ShortcutRecordingGuard.InvalidatePendingHotkeys();
        if (sent && up) heldKeys.Remove(virtualKey);
        else if (sent) heldKeys[virtualKey] = (scanCode, flags & (int)NativeMethods.KeyeventfExtendedKey);
        return sent;
    }

    /// <summary>Buttons 1 left, 2 right, 3 middle, 4 X1, 5 X2.</summary>
    private bool InjectButton(int button, bool down)
    {
        (uint downFlag, uint upFlag, uint data) = button switch
        {
            1 => (NativeMethods.MouseeventfLeftDown, NativeMethods.MouseeventfLeftUp, 0u),
            2 => (NativeMethods.MouseeventfRightDown, NativeMethods.MouseeventfRightUp, 0u),
            3 => (NativeMethods.MouseeventfMiddleDown, NativeMethods.MouseeventfMiddleUp, 0u),
            4 => (NativeMethods.MouseeventfXDown, NativeMethods.MouseeventfXUp, 1u),
            5 => (NativeMethods.MouseeventfXDown, NativeMethods.MouseeventfXUp, 2u),
            _ => (0u, 0u, 0u)
        };
        if (downFlag == 0) return true;
        bool sent = SendMouse(0, 0, data, down ? downFlag : upFlag);
        if (sent && down) heldButtons.Add(button);
        else if (sent) heldButtons.Remove(button);
        return sent;
    }

    private static bool MoveAbsolute(int x, int y) =>
        SendMouse(
            Math.Clamp(x, 0, 65535),
            Math.Clamp(y, 0, 65535),
            0,
            NativeMethods.MouseeventfMove | NativeMethods.MouseeventfAbsolute | NativeMethods.MouseeventfVirtualDesk);

    /// <summary>An anchored step moves exactly, with no pointer acceleration, from the current cursor.</summary>
    private static bool MoveAnchored(int deltaX, int deltaY)
    {
        if (!NativeMethods.GetCursorPos(out NativeMethods.POINT cursor)) return false;
        int left = NativeMethods.GetSystemMetrics(NativeMethods.SM_XVIRTUALSCREEN);
        int top = NativeMethods.GetSystemMetrics(NativeMethods.SM_YVIRTUALSCREEN);
        int width = Math.Max(1, NativeMethods.GetSystemMetrics(NativeMethods.SM_CXVIRTUALSCREEN));
        int height = Math.Max(1, NativeMethods.GetSystemMetrics(NativeMethods.SM_CYVIRTUALSCREEN));
        long x = (long)Math.Round(Math.Clamp(cursor.X - left, 0, width - 1) * 65535d / Math.Max(1, width - 1)) + deltaX;
        long y = (long)Math.Round(Math.Clamp(cursor.Y - top, 0, height - 1) * 65535d / Math.Max(1, height - 1)) + deltaY;
        return MoveAbsolute((int)Math.Clamp(x, 0, 65535), (int)Math.Clamp(y, 0, 65535));
    }

    private bool ReleaseHeld()
    {
        bool sent = true;
        foreach ((int key, (int scanCode, int flags)) in heldKeys.ToArray())
            sent &= InjectKey(key, scanCode, flags | (int)NativeMethods.KeyeventfKeyUp);
        foreach (int button in heldButtons.ToArray())
            sent &= InjectButton(button, down: false);
        heldKeys.Clear();
        heldButtons.Clear();
        return sent;
    }

    private static bool SendMouse(int x, int y, uint data, uint flags) => Send(MouseInput(x, y, data, flags));

    private static bool Send(params NativeMethods.INPUT[] inputs) =>
        NativeMethods.SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<NativeMethods.INPUT>()) == inputs.Length;

    private static NativeMethods.INPUT KeyInput(int virtualKey, int scanCode, int flags) => new()
    {
        Type = NativeMethods.InputKeyboard,
        Data = new()
        {
            Keyboard = new()
            {
                VirtualKey = (ushort)virtualKey,
                ScanCode = (ushort)scanCode,
                Flags = (uint)flags & (NativeMethods.KeyeventfExtendedKey | NativeMethods.KeyeventfKeyUp),
                ExtraInfo = InjectedMarker
            }
        }
    };

    private static NativeMethods.INPUT MouseInput(int x, int y, uint data, uint flags) => new()
    {
        Type = NativeMethods.InputMouse,
        Data = new() { Mouse = new() { X = x, Y = y, MouseData = data, Flags = flags, ExtraInfo = InjectedMarker } }
    };

    /// <summary>The supervisor reads the evidence file; at most one record per 5 s.</summary>
    private void RecordFailure(MessageKind kind)
    {
        int error = Marshal.GetLastWin32Error();
        if (!recordFailuresForSupervisor || Environment.TickCount64 < nextFailureEvidenceTick) return;
        nextFailureEvidenceTick = Environment.TickCount64 + FailureEvidenceThrottleMilliseconds;
        try
        {
            var directory = ApplicationDataPaths.DiagnosticsDirectory;
            Directory.CreateDirectory(directory);
            File.WriteAllText(
                Path.Combine(directory, "secure-input-injection.txt"),
                $"Utc={DateTime.UtcNow:O};Kind={kind};Error={error};SecureDesktop={IsSecureDesktop}");
        }
        catch
        {
        }
    }
}
