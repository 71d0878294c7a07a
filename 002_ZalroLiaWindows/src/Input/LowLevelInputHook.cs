using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using ZalroLia.Core.Configuration;
using ZalroLia.Windows.Interop;

namespace ZalroLia.Windows.Input;

/// <summary>
/// The low-level keyboard and mouse hooks, on their own thread with a message loop. A callback
/// decides at once whether to swallow its event and hands every notification to EventDispatcher,
/// so the hook never waits for the UI. Events injected by this program (extra information
/// 0x4C4D5031) are neither captured nor swallowed.
/// </summary>
internal sealed class LowLevelInputHook : IDisposable
{
    private const nuint InjectedMarker = 0x4C4D5031;
    private const int VirtualKeyEscape = 0x1B;
    private const int WmMouseMove = 0x0200;
    private const int WmLButtonDown = 0x0201;
    private const int WmLButtonUp = 0x0202;
    private const int WmRButtonDown = 0x0204;
    private const int WmRButtonUp = 0x0205;
    private const int WmMButtonDown = 0x0207;
    private const int WmMButtonUp = 0x0208;
    private const int WmMouseWheel = 0x020A;
    private const int WmXButtonDown = 0x020B;
    private const int WmXButtonUp = 0x020C;
    private const int WmMouseHWheel = 0x020E;
    private readonly object lifecycle = new();
    private readonly object stateSync = new();
    private readonly NativeMethods.LowLevelHookProc keyboardProc;
    private readonly NativeMethods.LowLevelHookProc mouseProc;
    private readonly SwitchShortcutCapture switchShortcut = new();
    private readonly ClipboardPasteShortcutTracker pasteShortcut = new();
    private readonly HashSet<int> heldKeys = [];
    private readonly HashSet<int> heldButtons = [];
    // Stopwatch timestamps of the presses, comparable with RawKeyboardState.
    private readonly Dictionary<int, long> keyHeldSince = [];
    private Thread? thread;
    private uint threadId;
    private nint keyboardHook;
    private nint mouseHook;
    private volatile bool suppressPhysicalInput;
    private volatile bool captureUnsuppressedMouseMovement;
    private volatile bool switchShortcutAvailable;
    private volatile bool relocating;
    private NativeMethods.POINT? pointerBaseline;
    private bool emergencyEscapeHeld;
    private nint leftButtonSourceWindow;
    private int lastVirtualKey;
    private long lastPhysicalMouseCallbackAt;
    private long lastPhysicalKeyboardCallbackAt;
    private long keyboardCallbackCount;

    internal LowLevelInputHook()
    {
        keyboardProc = OnKeyboard;
        mouseProc = OnMouse;
    }

    internal event Action<Exception>? Faulted;
    internal event Action<CapturedKey>? KeyCaptured;
    internal event Action? PhysicalPasteRequested;
    internal event Action<CapturedMouseMove>? MouseMoved;
    internal event Action<int, int>? LocalPointerMoved;
    internal event Action<CapturedMouseButton>? MouseButtonCaptured;
    internal event Action<CapturedMouseWheel>? MouseWheelCaptured;
    internal event Action? EmergencyReturnRequested;
    internal event Action? SwitchShortcutRequested;

    /// <summary>Every event is raised through this; by default on the hook thread.</summary>
    internal Action<Action> EventDispatcher { private get; set; } = action => action();

    /// <summary>Runs in the same dispatched step just before EmergencyReturnRequested (Ctrl+Alt+Shift+Esc).</summary>
    internal Action? BeforeEmergencyReturn { private get; set; }

    internal RawKeyboardState? RawKeyboardState { private get; set; }

    internal bool IsRunning => thread is not null && keyboardHook != 0 && mouseHook != 0;

    /// <summary>While set, physical input is swallowed here after it was reported.</summary>
    internal bool SuppressPhysicalInput
    {
        get => suppressPhysicalInput;
        set => suppressPhysicalInput = value;
    }

    /// <summary>While set (broadcast), unsuppressed physical moves are reported as MouseMoved deltas.</summary>
    internal bool CaptureUnsuppressedMouseMovement
    {
        get => captureUnsuppressedMouseMovement;
        set => captureUnsuppressedMouseMovement = value;
    }

    /// <summary>Turning it off cancels a gesture in progress.</summary>
    internal bool SwitchShortcutAvailable
    {
        get => switchShortcutAvailable;
        set
        {
            switchShortcutAvailable = value;
            if (!value)
                lock (stateSync) switchShortcut.Cancel();
        }
    }

    internal long LastPhysicalMouseCallbackAt => Interlocked.Read(ref lastPhysicalMouseCallbackAt);
    internal long LastPhysicalKeyboardCallbackAt => Interlocked.Read(ref lastPhysicalKeyboardCallbackAt);
    internal long KeyboardCallbackCount => Interlocked.Read(ref keyboardCallbackCount);

    internal string KeyboardDiagnosticSnapshot
    {
        get
        {
            lock (stateSync)
                return $"hookKeys={heldKeys.Count} hookButtons={heldButtons.Count} lastVk={lastVirtualKey:X2}";
        }
    }

    internal bool HasHeldInput
    {
        get { lock (stateSync) return heldKeys.Count != 0 || heldButtons.Count != 0; }
    }

    internal bool IsLeftButtonHeld
    {
        get { lock (stateSync) return heldButtons.Contains(1); }
    }

    /// <summary>The top-level window under the pointer at the last physical left-button press.</summary>
    internal nint LeftButtonSourceWindow
    {
        get { lock (stateSync) return leftButtonSourceWindow; }
    }

    internal void ConfigureSwitchShortcut(SwitchShortcutBinding binding)
    {
        lock (stateSync) switchShortcut.Configure(binding);
    }

    internal void Start()
    {
        lock (lifecycle)
        {
            if (thread is not null) return;
            lock (stateSync)
            {
                heldKeys.Clear();
                heldButtons.Clear();
                keyHeldSince.Clear();
                emergencyEscapeHeld = false;
                switchShortcut.Reset();
                pasteShortcut.Reset();
            }
            using var ready = new ManualResetEventSlim();
            Exception? failure = null;
            var hookThread = new Thread(() => Run(ready, exception => failure = exception))
            {
                IsBackground = true,
                Name = "ZalroLia input hook",
                // Windows removes a low-level hook that answers too slowly.
                Priority = ThreadPriority.Highest
            };
            hookThread.Start();
            ready.Wait();
            if (failure is not null)
            {
                hookThread.Join();
                throw failure;
            }
            thread = hookThread;
        }
    }

    internal void Stop()
    {
        lock (lifecycle)
        {
            if (thread is null) return;
            NativeMethods.PostThreadMessage(threadId, NativeMethods.WmQuit, 0, 0);
            thread.Join();
            thread = null;
        }
    }

    /// <summary>Reinstalls both hooks, but only if canRestart still holds once the lifecycle lock is taken.</summary>
    internal void RestartIf(Func<bool> canRestart)
    {
        lock (lifecycle)
        {
            if (!canRestart()) return;
            Stop();
            Start();
        }
    }

    public void Dispose() => Stop();

    internal void ResetPointerBaseline()
    {
        lock (stateSync)
            pointerBaseline = NativeMethods.GetCursorPos(out NativeMethods.POINT cursor) ? cursor : null;
    }

    /// <summary>The program's own pointer move is not user movement: moves until recovery completes are not reported.</summary>
    internal void RelocateLocalPointer(Action move)
    {
        relocating = true;
        try
        {
            move();
        }
        finally
        {
            ResetPointerBaseline();
        }
    }

    internal void CompleteLocalPointerRecovery()
    {
        relocating = false;
        ResetPointerBaseline();
    }

    /// <summary>The left button was released by injection (a drag moved to a peer); its press is no longer held.</summary>
    internal void ForgetLeftButtonGesture()
    {
        lock (stateSync)
        {
            heldButtons.Remove(1);
            leftButtonSourceWindow = 0;
        }
    }

    internal bool ReconcileReleasedHeldInput() => ReconcileReleasedHeldInput(out _);

    /// <summary>
    /// Release events can be lost, for example on the lock screen. A held key counts as released when
    /// Raw Input saw its release after the press, when Raw Input never saw it held at all, or when
    /// user32 reports it up and Raw Input does not report it still down. A button counts as released
    /// when user32 reports it up. Only when everything is released is the held state cleared.
    /// </summary>
    internal bool ReconcileReleasedHeldInput(out string reason)
    {
        lock (stateSync)
        {
            RawKeyboardState? raw = RawKeyboardState;
            foreach ((int key, long since) in keyHeldSince)
            {
                bool user32Down = IsDown(key);
                string rawStatus = raw?.ReleaseStatus(key, since) ?? "raw-off";
                if (raw?.ConfirmsReleased(key, since) == true ||
                    raw?.IsUnconfirmedHeldKey(key, since) == true ||
                    (!user32Down && rawStatus != "raw-still-down"))
                    continue;
                reason = $"key={key:X2} user32={(user32Down ? "down" : "up")} {rawStatus}";
                return false;
            }
            foreach (int button in heldButtons)
            {
                if (!IsDown(button switch { 1 => 0x01, 2 => 0x02, 3 => 0x04, 4 => 0x05, _ => 0x06 }))
                    continue;
                reason = $"button={button} user32=down";
                return false;
            }
            heldKeys.Clear();
            heldButtons.Clear();
            keyHeldSince.Clear();
            reason = "released";
            return true;
        }
    }

    private static bool IsDown(int virtualKey) => (NativeMethods.GetAsyncKeyState(virtualKey) & 0x8000) != 0;

    private void Run(ManualResetEventSlim ready, Action<Exception> fail)
    {
        threadId = NativeMethods.GetCurrentThreadId();
        // Creates this thread's message queue before Stop can post WM_QUIT to it.
        NativeMethods.PeekMessage(out _, 0, 0, 0, 0);
        nint module = NativeMethods.GetModuleHandle(null);
        keyboardHook = NativeMethods.SetWindowsHookEx(NativeMethods.WhKeyboardLl, keyboardProc, module, 0);
        mouseHook = keyboardHook == 0 ? 0 : NativeMethods.SetWindowsHookEx(NativeMethods.WhMouseLl, mouseProc, module, 0);
        if (keyboardHook == 0 || mouseHook == 0)
        {
            fail(new Win32Exception(Marshal.GetLastWin32Error(), "无法安装键鼠低级钩子。"));
            Unhook();
            ready.Set();
            return;
        }
        ready.Set();
        // The hook callbacks run inside this loop.
        while (NativeMethods.GetMessage(out _, 0, 0, 0) > 0)
        {
        }
        Unhook();
    }

    private void Unhook()
    {
        if (keyboardHook != 0) NativeMethods.UnhookWindowsHookEx(keyboardHook);
        if (mouseHook != 0) NativeMethods.UnhookWindowsHookEx(mouseHook);
        keyboardHook = 0;
        mouseHook = 0;
    }

    private nint OnKeyboard(int code, nint wParam, nint lParam)
    {
        if (code >= 0)
        {
            try
            {
                if (ProcessKey(Marshal.PtrToStructure<NativeMethods.KBDLLHOOKSTRUCT>(lParam)))
                    return 1;
            }
            catch (Exception exception)
            {
                Raise(() => Faulted?.Invoke(exception));
            }
        }
        return NativeMethods.CallNextHookEx(keyboardHook, code, wParam, lParam);
    }

    private nint OnMouse(int code, nint wParam, nint lParam)
    {
        if (code >= 0)
        {
            try
            {
                if (ProcessMouse((int)wParam, Marshal.PtrToStructure<NativeMethods.MSLLHOOKSTRUCT>(lParam)))
                    return 1;
            }
            catch (Exception exception)
            {
                Raise(() => Faulted?.Invoke(exception));
            }
        }
        return NativeMethods.CallNextHookEx(mouseHook, code, wParam, lParam);
    }

    /// <returns>True when the event is swallowed.</returns>
    private bool ProcessKey(NativeMethods.KBDLLHOOKSTRUCT data)
    {
        if (data.ExtraInfo == InjectedMarker) return false;
        int key = (int)data.VirtualKey;
        bool up = (data.Flags & NativeMethods.LlkhfUp) != 0;
        bool physical = (data.Flags & NativeMethods.LlkhfInjected) == 0;
        bool suppress;
        bool complete;
        lock (stateSync)
        {
            if (physical)
            {
                Interlocked.Exchange(ref lastPhysicalKeyboardCallbackAt, Environment.TickCount64);
                Interlocked.Increment(ref keyboardCallbackCount);
                lastVirtualKey = key;
                if (up)
                {
                    heldKeys.Remove(key);
                    keyHeldSince.Remove(key);
                }
                else if (heldKeys.Add(key))
                {
                    keyHeldSince[key] = Stopwatch.GetTimestamp();
                }
                // Ctrl+Alt+Shift+Esc is reserved for the emergency return; its Esc never goes anywhere.
                if (key == VirtualKeyEscape && (emergencyEscapeHeld || !up &&
                        heldKeys.Overlaps([0xA2, 0xA3]) && heldKeys.Overlaps([0xA4, 0xA5]) && heldKeys.Overlaps([0xA0, 0xA1])))
                {
                    if (!up && !emergencyEscapeHeld)
                        Raise(() =>
                        {
                            BeforeEmergencyReturn?.Invoke();
                            EmergencyReturnRequested?.Invoke();
                        });
                    emergencyEscapeHeld = !up;
                    return true;
                }
            }
            (suppress, complete) = switchShortcut.Keyboard(
                key, !up, up, physical, switchShortcutAvailable, heldKeys, heldButtons);
        }
        if (complete) Raise(() => SwitchShortcutRequested?.Invoke());
        if (suppress) return true;
        if (physical && pasteShortcut.Observe(key, !up)) Raise(() => PhysicalPasteRequested?.Invoke());
        CapturedKey captured = new(
            key,
            (int)data.ScanCode,
            ((data.Flags & NativeMethods.LlkhfExtended) != 0 ? 1 : 0) | (up ? 2 : 0),
            !up,
            physical);
        Raise(() => KeyCaptured?.Invoke(captured));
        return physical && suppressPhysicalInput;
    }

    /// <returns>True when the event is swallowed.</returns>
    private bool ProcessMouse(int message, NativeMethods.MSLLHOOKSTRUCT data)
    {
        if (data.ExtraInfo == InjectedMarker) return false;
        bool physical = (data.Flags & NativeMethods.LlmhfInjected) == 0;
        if (physical) Interlocked.Exchange(ref lastPhysicalMouseCallbackAt, Environment.TickCount64);
        int high = (short)(data.MouseData >> 16);
        switch (message)
        {
            case WmMouseMove:
                return ProcessMove(data.Point, physical);
            case WmMouseWheel or WmMouseHWheel:
                CapturedMouseWheel wheel = new(high, message == WmMouseHWheel, physical);
                Raise(() => MouseWheelCaptured?.Invoke(wheel));
                return physical && suppressPhysicalInput;
        }
        (int button, bool down) = message switch
        {
            WmLButtonDown => (1, true),
            WmLButtonUp => (1, false),
            WmRButtonDown => (2, true),
            WmRButtonUp => (2, false),
            WmMButtonDown => (3, true),
            WmMButtonUp => (3, false),
            WmXButtonDown => (high == 2 ? 5 : 4, true),
            WmXButtonUp => (high == 2 ? 5 : 4, false),
            _ => (0, false)
        };
        if (button == 0) return false;
        bool suppress;
        bool complete;
        lock (stateSync)
        {
            if (physical && down)
            {
                heldButtons.Add(button);
                if (button == 1)
                    leftButtonSourceWindow = NativeMethods.GetAncestor(
                        NativeMethods.WindowFromPoint(data.Point),
                        NativeMethods.GA_ROOT);
            }
            else if (physical)
            {
                heldButtons.Remove(button);
            }
            (suppress, complete) = switchShortcut.Mouse(
                button, down, physical, switchShortcutAvailable, heldKeys, heldButtons);
        }
        if (complete) Raise(() => SwitchShortcutRequested?.Invoke());
        if (suppress) return true;
        CapturedMouseButton captured = new(button, down, button >= 4 ? high : 0, physical);
        Raise(() => MouseButtonCaptured?.Invoke(captured));
        return physical && suppressPhysicalInput;
    }

    /// <summary>
    /// While suppressed the cursor stays put and Raw Input carries the movement to the peer. Otherwise
    /// the move is the local pointer's; in broadcast it is also reported as a delta.
    /// </summary>
    private bool ProcessMove(NativeMethods.POINT point, bool physical)
    {
        if (!physical || relocating) return false;
        if (suppressPhysicalInput) return true;
        NativeMethods.POINT? previous;
        lock (stateSync)
        {
            previous = pointerBaseline;
            pointerBaseline = point;
        }
        if (captureUnsuppressedMouseMovement && previous is { } from && (point.X != from.X || point.Y != from.Y))
        {
            CapturedMouseMove move = new(point.X - from.X, point.Y - from.Y);
            Raise(() => MouseMoved?.Invoke(move));
        }
        Raise(() => LocalPointerMoved?.Invoke(point.X, point.Y));
        return false;
    }

    private void Raise(Action action) => EventDispatcher(action);
}
