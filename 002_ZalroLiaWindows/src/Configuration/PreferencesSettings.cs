/*
 * Holds the part of AppSettings that the preferences form edits. From reads the values out of
 * AppSettings, and MergeInto writes them back onto an existing AppSettings, leaving its other
 * members as they were. Validate should run before MergeInto: it checks the enum values, the dwell
 * range and the hotkeys. It throws InvalidOperationException with a user-facing message at the
 * first problem. It also stores the normalized dual-computer switch binding back into Hotkeys, so
 * a later merge saves the normalized form.
 */
using ZalroLia.Core.Configuration;
using ZalroLia.Windows.Hotkeys;

namespace ZalroLia.Windows.Configuration;

internal sealed class PreferencesSettings
{
    internal bool StartWithWindows { get; set; }
    internal bool AutoStartSharing { get; set; }
    internal bool MinimizeToTray { get; set; }
    internal bool PreventDisplaySleepWhileControlled { get; set; }
    internal bool BlockScreenCorners { get; set; }
    internal bool ResetPointerOnDualComputerSwitch { get; set; }
    internal bool EnableFileClipboard { get; set; }
    internal bool ClipboardFollowsPointer { get; set; }
    internal bool HideLocalCursorWhileControllingRemote { get; set; }
    internal bool EnableContinuousPeerSwitching { get; set; }
    internal bool EnableLocalDiscovery { get; set; }
    internal bool AllowPublicNetworks { get; set; }
    internal EdgeSwitchMode EdgeSwitchMode { get; set; }
    internal int EdgeDwellMilliseconds { get; set; }
    internal MouseMovementMode MouseMovementMode { get; set; }
    internal LockScope LockScope { get; set; }
    /// <summary>
    /// Initialized so Hotkeys is never null, even when the object is not built through From.
    /// </summary>
    internal HotkeySettings Hotkeys { get; set; } = new();

    internal static PreferencesSettings From(AppSettings source) => new()
    {
        StartWithWindows = source.StartWithWindows,
        AutoStartSharing = source.AutoStartSharing,
        MinimizeToTray = source.MinimizeToTray,
        PreventDisplaySleepWhileControlled = source.PreventDisplaySleepWhileControlled,
        BlockScreenCorners = source.BlockScreenCorners,
        ResetPointerOnDualComputerSwitch = source.ResetPointerOnDualComputerSwitch,
        EnableFileClipboard = source.EnableFileClipboard,
        ClipboardFollowsPointer = source.ClipboardFollowsPointer,
        HideLocalCursorWhileControllingRemote = source.HideLocalCursorWhileControllingRemote,
        EnableContinuousPeerSwitching = source.EnableContinuousPeerSwitching,
        EnableLocalDiscovery = source.EnableLocalDiscovery,
        AllowPublicNetworks = source.AllowPublicNetworks,
        EdgeSwitchMode = source.EdgeSwitchMode,
        EdgeDwellMilliseconds = source.EdgeDwellMilliseconds,
        MouseMovementMode = source.MouseMovementMode,
        LockScope = source.LockScope,
        Hotkeys = SettingsSnapshot.Capture(source.Hotkeys)
    };

    internal void MergeInto(AppSettings target)
    {
        target.StartWithWindows = StartWithWindows;
        target.AutoStartSharing = AutoStartSharing;
        target.MinimizeToTray = MinimizeToTray;
        target.PreventDisplaySleepWhileControlled = PreventDisplaySleepWhileControlled;
        target.BlockScreenCorners = BlockScreenCorners;
        target.ResetPointerOnDualComputerSwitch = ResetPointerOnDualComputerSwitch;
        target.EnableFileClipboard = EnableFileClipboard;
        target.ClipboardFollowsPointer = ClipboardFollowsPointer;
        target.HideLocalCursorWhileControllingRemote = HideLocalCursorWhileControllingRemote;
        target.EnableContinuousPeerSwitching = EnableContinuousPeerSwitching;
        target.EnableLocalDiscovery = EnableLocalDiscovery;
        target.AllowPublicNetworks = AllowPublicNetworks;
        target.EdgeSwitchMode = EdgeSwitchMode;
        target.EdgeDwellMilliseconds = EdgeDwellMilliseconds;
        target.MouseMovementMode = MouseMovementMode;
        target.LockScope = LockScope;
        target.Hotkeys = SettingsSnapshot.Capture(Hotkeys);
    }

    internal void Validate(int peerCount)
    {
        if (!Enum.IsDefined(EdgeSwitchMode) || !Enum.IsDefined(MouseMovementMode) ||
            !Enum.IsDefined(LockScope))
        {
            throw new InvalidOperationException("请选择有效的切换、鼠标与锁定模式。");
        }

        // The range is inclusive, so 0 and 10000 are both accepted.
        if (EdgeDwellMilliseconds is < 0 or > 10000)
            throw new InvalidOperationException("边缘停留时间须为 0–10000 毫秒的整数。");
        ValidateHotkeys(Hotkeys, peerCount);
    }

    internal static void ValidateHotkeys(HotkeySettings settings, int peerCount)
    {
        // Normalize can turn an unusable keyboard binding into a disabled one. If the user had it
        // enabled, that counts as an error rather than a silent disable.
        var switchShortcut = SwitchShortcutBinding.Normalize(settings.DualComputerSwitch);
        if (settings.DualComputerSwitch.Enabled && !switchShortcut.Enabled)
        {
            throw new InvalidOperationException("双机切换键无效：键盘须包含修饰键，不能使用 Esc 或仅修饰键。");
        }

        // The conflict check runs only for keyboard triggers, using peerCount.
        if (switchShortcut.Enabled && switchShortcut.Trigger == SwitchShortcutTrigger.Keyboard &&
            switchShortcut.ConflictsWith(settings, peerCount))
        {
            throw new InvalidOperationException("双机切换组合键与全局热键冲突，请使用其他组合键。");
        }
        settings.DualComputerSwitch = switchShortcut;

        var bindings = new[]
        {
            settings.ShowWindow, settings.Exit, settings.ToggleBroadcast, settings.LockPeers,
            settings.CaptureScreen, settings.SwitchNext, settings.ToggleEdgeMode, settings.Reconnect
        };
        // One set is shared by the general bindings and the direct-peer keys, so a clash between
        // the two groups is caught. Disabled bindings never enter it.
        var seen = new HashSet<(HotkeyModifiers Modifiers, int Virtual)>();
        foreach (var binding in bindings.Where(binding => binding.Enabled))
        {
            // Ctrl+Alt+Shift+Esc is reserved, and the modifiers must match exactly. Esc with
            // Ctrl+Alt alone passes this check.
            if (binding.VirtualKey == (int)System.Windows.Forms.Keys.Escape &&
                binding.Modifiers == (HotkeyModifiers.Control | HotkeyModifiers.Alt | HotkeyModifiers.Shift))
            {
                throw new InvalidOperationException("该组合是固定紧急返回本机键，不能用于其他功能。");
            }

            // The round-trip result is thrown away. The call is here only for whatever Format or
            // Parse raise on this binding.
            HotkeyTextCodec.Parse(HotkeyTextCodec.Format(binding));
            if (!seen.Add((binding.Modifiers, binding.VirtualKey)))
                throw new InvalidOperationException("全局热键存在重复组合。");
        }

        var directBase = settings.DirectPeerBase;
        // When direct peer switching is off, its keys are not checked at all.
        if (!directBase.Enabled) return;
        HotkeyTextCodec.Parse(HotkeyTextCodec.Format(directBase));
        // F1 through F12 have consecutive Keys values, so the base plus a peer index gives the
        // next F key.
        if (directBase.VirtualKey is < (int)System.Windows.Forms.Keys.F1 or > (int)System.Windows.Forms.Keys.F12)
        {
            throw new InvalidOperationException("直接切换设备热键必须从 F1–F12 开始。");
        }

        // peerCount is clamped to 0–12, and a negative count checks nothing. For example, with
        // base F10 and 4 peers, F10, F11 and F12 pass, and index 3 gives F13, which throws.
        for (var index = 0; index < Math.Clamp(peerCount, 0, 12); index++)
        {
            var key = directBase.VirtualKey + index;
            if (key > (int)System.Windows.Forms.Keys.F12)
                throw new InvalidOperationException("设备数量超过直接切换热键剩余的 F 键范围。");
            // Each generated key uses the base's modifiers, so Ctrl+F10 clashes only with an
            // existing Ctrl+F10.
            if (!seen.Add((directBase.Modifiers, key)))
                throw new InvalidOperationException("直接切换设备热键与其他全局热键冲突。");
        }
    }
}
