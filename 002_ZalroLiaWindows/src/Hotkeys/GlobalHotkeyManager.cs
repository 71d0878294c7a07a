/*
 * Registers system-wide hotkeys on the WPF window's handle and turns WM_HOTKEY messages into
 * Invoked events, holding each one back until every key of its chord is released. Start hooks the
 * window's message source, then registers eight fixed commands and a run of direct-peer keys, each
 * under a new ID from a counter. Stop unregisters exactly the IDs recorded in registrations.
 * WindowProc starts one polling task per ID, and pendingInvocations stops a chord from being
 * queued twice while it is still waiting. Start must run on the window's dispatcher.
 */
using System.Windows;
using System.Windows.Interop;
using System.Runtime.InteropServices;
using ZalroLia.Core.Configuration;
using ZalroLia.Windows.Interop;

namespace ZalroLia.Windows.Hotkeys;

/// <summary>只在一个所有权 ID 范围内注册热键，释放时依次撤销，绝不清空其他程序热键。</summary>
internal sealed class GlobalHotkeyManager : IDisposable
{
    private const int FirstId = 0x4C00;
    private readonly Window window;
    /// <summary>
    /// Holds only successful registrations, keyed by hotkey ID; Stop unregisters exactly these
    /// keys.
    /// </summary>
    private readonly Dictionary<int, RegisteredHotkey> registrations = new();
    /// <summary>
    /// IDs whose release-wait task is still running; a second WM_HOTKEY for the same ID is ignored
    /// until that task ends.
    /// </summary>
    private readonly HashSet<int> pendingInvocations = new();
    private HwndSource? source;
    private IntPtr handle;
    private int nextId = FirstId;
    private bool started;
    /// <summary>
    /// Cancelled by Stop so that release-wait tasks still polling end without firing Invoked.
    /// </summary>
    private CancellationTokenSource? invocationLifetime;

    internal GlobalHotkeyManager(Window window) => this.window = window ?? throw new ArgumentNullException(nameof(window));
    internal event Action<HotkeyInvocation>? Invoked;
    internal event Action<string>? RegistrationFailed;

    internal void Start(HotkeySettings settings, int directPeerSlots)
    {
        ArgumentNullException.ThrowIfNull(settings);
        window.Dispatcher.VerifyAccess();
        // Calling Stop first lets Start be called again with new settings: old IDs are released
        // and numbering restarts at FirstId.
        Stop();
        handle = new WindowInteropHelper(window).Handle;
        source = HwndSource.FromHwnd(handle) ?? throw new InvalidOperationException("无法取得全局热键窗口消息源。");
        source.AddHook(WindowProc);
        invocationLifetime = new CancellationTokenSource();
        started = true;
        Register(settings.ShowWindow, new(HotkeyCommand.ShowWindow));
        Register(settings.Exit, new(HotkeyCommand.Exit));
        Register(settings.ToggleBroadcast, new(HotkeyCommand.ToggleBroadcast));
        Register(settings.LockPeers, new(HotkeyCommand.LockPeers));
        Register(settings.CaptureScreen, new(HotkeyCommand.CaptureScreen));
        Register(settings.SwitchNext, new(HotkeyCommand.SwitchNext));
        Register(settings.ToggleEdgeMode, new(HotkeyCommand.ToggleEdgeMode));
        Register(settings.Reconnect, new(HotkeyCommand.Reconnect));
        // Slots are capped at 0 to 12 and also end early at 0x7B. For example, a base key of 0x75
        // gives slots 0x75 to 0x7B, which is seven slots, because the eighth would be 0x7C.
        int slotCount = Math.Clamp(directPeerSlots, 0, 12);
        for (int i = 0; i < slotCount; i++)
        {
            var binding = new HotkeyBinding
            {
                Enabled = settings.DirectPeerBase.Enabled,
                Modifiers = settings.DirectPeerBase.Modifiers,
                VirtualKey = settings.DirectPeerBase.VirtualKey + i
            };
            if (binding.VirtualKey > 0x7B) break;
            Register(binding, new(HotkeyCommand.DirectPeer, i));
        }
    }

    internal void Stop()
    {
        // Stop before any Start, or a second Stop, does nothing.
        if (!started) return;
        foreach (int id in registrations.Keys) NativeMethods.UnregisterHotKey(handle, id);
        registrations.Clear();
        pendingInvocations.Clear();
        invocationLifetime?.Cancel();
        invocationLifetime?.Dispose();
        invocationLifetime = null;
        source?.RemoveHook(WindowProc);
        source = null;
        handle = IntPtr.Zero;
        nextId = FirstId;
        started = false;
    }

    public void Dispose() => Stop();

    private void Register(HotkeyBinding binding, HotkeyInvocation invocation)
    {
        if (!binding.Enabled) return;
        // The ID is taken before the call, so a failed registration still uses up its number.
        int id = nextId++;
        // 0x4000 is the Win32 MOD_NOREPEAT flag, so holding the chord down does not send repeated
        // WM_HOTKEY messages.
        uint modifiers = (uint)binding.Modifiers | 0x4000;
        // The checked cast throws OverflowException for a negative virtual key rather than
        // wrapping it.
        if (!NativeMethods.RegisterHotKey(handle, id, modifiers, checked((uint)binding.VirtualKey)))
        {
            RegistrationFailed?.Invoke(
                $"热键 {HotkeyTextCodec.Format(binding)} 注册失败（Win32 {Marshal.GetLastWin32Error()}），可能与其他程序冲突。");
            return;
        }
        registrations.Add(id, new RegisteredHotkey(invocation, binding.VirtualKey, binding.Modifiers));
    }

    private IntPtr WindowProc(IntPtr hwnd, int message, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        const int WmHotkey = 0x0312;
        if (message == WmHotkey)
        {
            int id = (int)wParam.ToInt64();
            // IDs that are not in registrations are left unhandled, so other hooks still receive
            // them.
            if (registrations.TryGetValue(id, out var registration))
            {
                handled = true;
                // The application is only notified after all pressed keys are
                // released. This prevents Ctrl/Alt/Shift/Win leaking into a peer
                // as separate key-downs when the next chord is used.
                if (!ShortcutRecordingGuard.IsActive && pendingInvocations.Add(id)
                    && invocationLifetime is { } lifetime)
                    _ = InvokeWhenReleasedAsync(id, registration, lifetime.Token);
            }
        }

        return IntPtr.Zero;
    }
    private async Task InvokeWhenReleasedAsync(int id, RegisteredHotkey registration, CancellationToken cancellationToken)
    {
        // The epoch is read when the key is pressed, so CanInvoke can later reject a chord if
        // recording state changed during the wait.
        long recordingEpoch = ShortcutRecordingGuard.Epoch;
        try
        {
            // Polls every 10 ms; cancellation from Stop ends the delay with
            // OperationCanceledException.
            while (!AreKeysReleased(registration, IsKeyDown))
                await Task.Delay(10, cancellationToken);
            // This is checked again after the wait because Stop may have run while the keys were
            // still held.
            if (started && !cancellationToken.IsCancellationRequested
                && ShortcutRecordingGuard.CanInvoke(recordingEpoch))
                Invoked?.Invoke(registration.Invocation);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Stop/Dispose cancelled the pending task.
        }
        finally { pendingInvocations.Remove(id); }
    }

    internal readonly record struct RegisteredHotkey(HotkeyInvocation Invocation, int VirtualKey, HotkeyModifiers Modifiers);

    /// <summary>
    /// The key-state probe is passed in as a parameter so the release rule can be driven without
    /// real keyboard state. Only modifiers that belong to the chord are checked: for Ctrl+F1, a
    /// Shift that is still held does not delay the invocation.
    /// </summary>
    internal static bool AreKeysReleased(RegisteredHotkey registration, Func<int, bool> isKeyDown)
    {
        if (isKeyDown(registration.VirtualKey)) return false;
        var modifiers = registration.Modifiers;
        if (modifiers.HasFlag(HotkeyModifiers.Control) && isKeyDown(0x11)) return false;
        if (modifiers.HasFlag(HotkeyModifiers.Alt) && isKeyDown(0x12)) return false;
        if (modifiers.HasFlag(HotkeyModifiers.Shift) && isKeyDown(0x10)) return false;
        // For Win, either the left (0x5B) or the right (0x5C) key still counts as held.
        if (modifiers.HasFlag(HotkeyModifiers.Win) && (isKeyDown(0x5B) || isKeyDown(0x5C))) return false;
        return true;
    }

    /// <summary>
    /// The high bit of GetAsyncKeyState means the key is down at the moment of the call.
    /// </summary>
    private static bool IsKeyDown(int virtualKey) => (NativeMethods.GetAsyncKeyState(virtualKey) & 0x8000) != 0;
}

/// <summary>
/// PeerIndex stays -1 for every command except DirectPeer, which carries its slot index from 0.
/// </summary>
internal readonly record struct HotkeyInvocation(HotkeyCommand Command, int PeerIndex = -1);
