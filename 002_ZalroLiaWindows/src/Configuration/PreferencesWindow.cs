/*
 * Edits a draft copy of the application settings in a modal preferences dialog and hands the
 * result to a caller-supplied save callback. The constructor copies the settings into the draft
 * and fills the controls. ApplySettingsAsync reads every control back into the draft, validates it
 * against the peer count and awaits the callback. Shortcut boxes are filled by a capture dialog,
 * and each recorded value is checked against the full hotkey set before it is kept. The shared
 * applying flag blocks re-entry, recording and closing while a save or the secure-input repair is
 * running.
 */
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using ZalroLia.Core.Configuration;
using ZalroLia.Windows.Hotkeys;

namespace ZalroLia.Windows.Configuration;

public partial class PreferencesWindow : Window
{
    /// <summary>
    /// Working copy that the controls are read into; the same instance is kept across failed
    /// attempts and is what the apply callback receives.
    /// </summary>
    private readonly PreferencesSettings draft;
    private readonly Func<PreferencesSettings, Task> apply;
    /// <summary>
    /// Peer count at construction, used to bound hotkey validation.
    /// </summary>
    private readonly int peerCount;
    private readonly Func<Task>? enableSecureInput;
    private readonly Func<IDisposable>? suspendForShortcutRecording;
    /// <summary>
    /// True only while an awaited save or repair is in progress; checked by the save, record,
    /// repair and closing paths.
    /// </summary>
    private bool applying;

    internal PreferencesWindow(AppSettings settings,
        Func<PreferencesSettings, Task> apply,
        Func<Task>? enableSecureInput = null,
        Func<IDisposable>? suspendForShortcutRecording = null)
    {
        InitializeComponent();
        PreferencesHelpPresentation.Apply(this);
        // The draft is a copy, so the caller's settings stay untouched until the callback persists
        // them.
        draft = PreferencesSettings.From(settings);
        this.apply = apply;
        this.enableSecureInput = enableSecureInput;
        this.suspendForShortcutRecording = suspendForShortcutRecording;
        // The count is captured once, so peers changed elsewhere while the dialog is open are not
        // reflected in validation.
        peerCount = settings.Peers.Count;
        StartWithWindowsCheck.IsChecked = draft.StartWithWindows;
        AutoStartSharingCheck.IsChecked = draft.AutoStartSharing;
        MinimizeToTrayCheck.IsChecked = draft.MinimizeToTray;
        PreventDisplaySleepWhileControlledCheck.IsChecked = draft.PreventDisplaySleepWhileControlled;
        BlockScreenCornersCheck.IsChecked = draft.BlockScreenCorners;
        ResetPointerOnDualComputerSwitchCheck.IsChecked = draft.ResetPointerOnDualComputerSwitch;
        EnableFileClipboardCheck.IsChecked = draft.EnableFileClipboard;
        ClipboardFollowsPointerCheck.IsChecked = draft.ClipboardFollowsPointer;
        HideLocalCursorWhileControllingRemoteCheck.IsChecked = draft.HideLocalCursorWhileControllingRemote;
        EnableContinuousPeerSwitchingCheck.IsChecked = draft.EnableContinuousPeerSwitching;
        EnableLocalDiscoveryCheck.IsChecked = draft.EnableLocalDiscovery;
        AllowPublicNetworksCheck.IsChecked = draft.AllowPublicNetworks;
        EdgeDwellMillisecondsBox.Text = draft.EdgeDwellMilliseconds.ToString(CultureInfo.InvariantCulture);
        // Select throws if no item's Tag matches the enum name, so every enum value must have a
        // matching ComboBoxItem.
        Select(EdgeSwitchModeBox, draft.EdgeSwitchMode.ToString());
        // Called after the mode is selected, so the dwell panel's visibility matches the loaded
        // mode.
        UpdateEdgeDwellEditor();
        Select(MouseMovementModeBox, draft.MouseMovementMode.ToString());
        Select(LockScopeBox, draft.LockScope.ToString());
        // A disabled hotkey shows as an empty box; ParseOptional maps an empty box back to a
        // disabled binding.
        ShowWindowBox.Text = draft.Hotkeys.ShowWindow.Enabled ? HotkeyTextCodec.Format(draft.Hotkeys.ShowWindow) : string.Empty;
        ExitBox.Text = draft.Hotkeys.Exit.Enabled ? HotkeyTextCodec.Format(draft.Hotkeys.Exit) : string.Empty;
        ToggleBroadcastBox.Text = draft.Hotkeys.ToggleBroadcast.Enabled ? HotkeyTextCodec.Format(draft.Hotkeys.ToggleBroadcast) : string.Empty;
        LockPeersBox.Text = draft.Hotkeys.LockPeers.Enabled ? HotkeyTextCodec.Format(draft.Hotkeys.LockPeers) : string.Empty;
        CaptureScreenBox.Text = draft.Hotkeys.CaptureScreen.Enabled ? HotkeyTextCodec.Format(draft.Hotkeys.CaptureScreen) : string.Empty;
        SwitchNextBox.Text = draft.Hotkeys.SwitchNext.Enabled ? HotkeyTextCodec.Format(draft.Hotkeys.SwitchNext) : string.Empty;
        ToggleEdgeModeBox.Text = draft.Hotkeys.ToggleEdgeMode.Enabled ? HotkeyTextCodec.Format(draft.Hotkeys.ToggleEdgeMode) : string.Empty;
        ReconnectBox.Text = draft.Hotkeys.Reconnect.Enabled ? HotkeyTextCodec.Format(draft.Hotkeys.Reconnect) : string.Empty;
        DirectPeerBaseBox.Text = draft.Hotkeys.DirectPeerBase.Enabled ? HotkeyTextCodec.Format(draft.Hotkeys.DirectPeerBase) : string.Empty;
        var dualSwitch = draft.Hotkeys.DualComputerSwitch;
        DualComputerSwitchEnabledCheck.IsChecked = dualSwitch.Enabled;
        Select(DualComputerSwitchTriggerBox, dualSwitch.Trigger.ToString());
        // For a non-keyboard trigger the key box shows a fixed default combination instead of
        // stored values; ReadDualComputerSwitch substitutes the same default, so this text is
        // never parsed for that case.
        DualComputerSwitchKeyBox.Text = HotkeyTextCodec.Format(dualSwitch.Trigger != SwitchShortcutTrigger.Keyboard
            ? new HotkeyBinding { Enabled = true, Modifiers = HotkeyModifiers.Control | HotkeyModifiers.Shift, VirtualKey = 0x20 }
            : new HotkeyBinding { Enabled = true, Modifiers = dualSwitch.Modifiers, VirtualKey = dualSwitch.VirtualKey });
        UpdateDualComputerSwitchEditor();
        EnableSecureInputButton.IsEnabled = enableSecureInput is not null;
        foreach (var shortcutBox in ShortcutBoxes())
        {
            shortcutBox.RecordingRequested += RecordShortcut;
        }
        // Clearing the dual-switch key also unchecks its enable box, so a cleared binding is saved
        // as disabled rather than parsed from empty text.
        DualComputerSwitchKeyBox.BindingCleared += _ => DualComputerSwitchEnabledCheck.IsChecked = false;
        // Closing is cancelled while applying is set; see OnClosing.
        Closing += OnClosing;
    }

    /// <summary>
    /// Setting DialogResult closes the dialog, so the window stays open, showing the error,
    /// whenever the save fails.
    /// </summary>
    private async void Apply_Click(object sender, RoutedEventArgs e)
    {
        if (await ApplySettingsAsync())
        {
            DialogResult = true;
        }
    }

    /// <summary>
    /// Returns false without saving when a save or repair is already running, or when reading,
    /// validation or the callback throws; the exception message goes to StatusText.
    /// </summary>
    internal async Task<bool> ApplySettingsAsync()
    {
        if (applying) { return false; }
        try
        {
            // An indeterminate (null) checkbox counts as unchecked.
            draft.StartWithWindows = StartWithWindowsCheck.IsChecked == true;
            draft.AutoStartSharing = AutoStartSharingCheck.IsChecked == true;
            draft.MinimizeToTray = MinimizeToTrayCheck.IsChecked == true;
            draft.PreventDisplaySleepWhileControlled = PreventDisplaySleepWhileControlledCheck.IsChecked == true;
            draft.BlockScreenCorners = BlockScreenCornersCheck.IsChecked == true;
            draft.ResetPointerOnDualComputerSwitch = ResetPointerOnDualComputerSwitchCheck.IsChecked == true;
            draft.EnableFileClipboard = EnableFileClipboardCheck.IsChecked == true;
            draft.ClipboardFollowsPointer = ClipboardFollowsPointerCheck.IsChecked == true;
            draft.HideLocalCursorWhileControllingRemote = HideLocalCursorWhileControllingRemoteCheck.IsChecked == true;
            draft.EnableContinuousPeerSwitching = EnableContinuousPeerSwitchingCheck.IsChecked == true;
            draft.EnableLocalDiscovery = EnableLocalDiscoveryCheck.IsChecked == true;
            draft.AllowPublicNetworks = AllowPublicNetworksCheck.IsChecked == true;
            draft.EdgeSwitchMode = Read<EdgeSwitchMode>(EdgeSwitchModeBox);
            // The dwell text is parsed only in Dwell mode; in other modes the draft keeps its
            // previous dwell value, even if the box holds invalid text.
            if (draft.EdgeSwitchMode == EdgeSwitchMode.Dwell)
            {
                // NumberStyles.None rejects signs and separators: "250" passes, "-5" and "1,000"
                // fail to parse, and "12000" parses but fails the 0–10000 range check.
                if (!int.TryParse(EdgeDwellMillisecondsBox.Text.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var dwellMilliseconds) ||
                    dwellMilliseconds < 0 || dwellMilliseconds > 10000)
                {
                    throw new InvalidOperationException("边缘停留时间须为 0–10000 毫秒的整数。");
                }
                draft.EdgeDwellMilliseconds = dwellMilliseconds;
            }
            draft.MouseMovementMode = Read<MouseMovementMode>(MouseMovementModeBox);
            draft.LockScope = Read<LockScope>(LockScopeBox);
            draft.Hotkeys = ReadHotkeys();
            // Validation runs before applying is set, so a validation failure never disables the
            // buttons; earlier draft fields may already hold the new values, but the next attempt
            // rereads every control.
            draft.Validate(peerCount);
            applying = true;
            ApplyButton.IsEnabled = CancelButton.IsEnabled = EnableSecureInputButton.IsEnabled = false;
            StatusText.Text = "正在保存并更新共享设置……";
            // The finally block re-enables the buttons after the callback, whether it succeeded or
            // threw.
            await apply(draft);
            return true;
        }
        catch (Exception exception)
        {
            StatusText.Text = exception.Message;
            return false;
        }
        finally
        {
            applying = false;
            ApplyButton.IsEnabled = CancelButton.IsEnabled = true;
            EnableSecureInputButton.IsEnabled = enableSecureInput is not null;
        }
    }

    private void EdgeSwitchModeChanged(object sender, SelectionChangedEventArgs e)
    {
        UpdateEdgeDwellEditor();
    }

    private void UpdateEdgeDwellEditor()
    {
        // The panel is null while InitializeComponent is still wiring up the XAML, which is when
        // an early SelectionChanged can reach this method.
        if (EdgeDwellPanel is null)
        {
            return;
        }
        EdgeDwellPanel.Visibility = (EdgeSwitchModeBox.SelectedItem as ComboBoxItem)?.Tag is string mode and "Dwell"
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    private void DualComputerSwitchChanged(object sender, RoutedEventArgs e)
    {
        UpdateDualComputerSwitchEditor();
    }

    private void UpdateDualComputerSwitchEditor()
    {
        // Same guard as the dwell editor, for change events raised during InitializeComponent.
        if (DualComputerSwitchTriggerBox is null || DualComputerSwitchKeyBox is null) { return; }
        var enabled = DualComputerSwitchEnabledCheck.IsChecked == true;
        DualComputerSwitchTriggerBox.IsEnabled = enabled;
        // The key box is editable only for the Keyboard trigger; the record button below stays
        // enabled for any trigger, since recording can capture mouse triggers.
        DualComputerSwitchKeyBox.IsEnabled = enabled &&
            (DualComputerSwitchTriggerBox.SelectedItem as ComboBoxItem)?.Tag is string trigger &&
            trigger == nameof(SwitchShortcutTrigger.Keyboard);
        if (DualComputerSwitchRecordButton is not null) { DualComputerSwitchRecordButton.IsEnabled = enabled; }
    }

    private SwitchShortcutBinding ReadDualComputerSwitch()
    {
        var trigger = Read<SwitchShortcutTrigger>(DualComputerSwitchTriggerBox);
        var enabled = DualComputerSwitchEnabledCheck.IsChecked == true;
        // When the switch is disabled or its trigger is not Keyboard, the box text is ignored and
        // the fixed default key is used, so invalid leftover text cannot fail the save.
        var key = !enabled || trigger != SwitchShortcutTrigger.Keyboard
            ? new HotkeyBinding { Enabled = true, Modifiers = HotkeyModifiers.Control | HotkeyModifiers.Shift, VirtualKey = 0x20 }
            : HotkeyTextCodec.Parse(DualComputerSwitchKeyBox.Text);
        return new SwitchShortcutBinding
        {
            Enabled = enabled,
            Trigger = trigger,
            Modifiers = trigger == SwitchShortcutTrigger.Keyboard ? key.Modifiers : HotkeyModifiers.None,
            VirtualKey = key.VirtualKey
        };
    }

    internal void ApplyRecordedShortcut(ShortcutCaptureBox box, SwitchShortcutBinding binding)
    {
        // Rejects foreign boxes, disabled bindings, non-keyboard triggers for any box other than
        // the dual-switch box, and non-keyboard bindings that carry modifiers.
        if (!ShortcutBoxes().Contains(box) ||
            !binding.Enabled ||
            (!ReferenceEquals(box, DualComputerSwitchKeyBox) && binding.Trigger != SwitchShortcutTrigger.Keyboard) ||
            (binding.Trigger != SwitchShortcutTrigger.Keyboard && binding.Modifiers != HotkeyModifiers.None))
        {
            throw new InvalidOperationException("请录制有效的快捷键。");
        }
        // Snapshot of the three controls this method may change, restored below if validation
        // fails.
        var previousText = box.Text;
        var previousTrigger = DualComputerSwitchTriggerBox.SelectedItem;
        var previousEnabled = DualComputerSwitchEnabledCheck.IsChecked;
        try
        {
            if (ReferenceEquals(box, DualComputerSwitchKeyBox))
            {
                Select(DualComputerSwitchTriggerBox, binding.Trigger.ToString());
                DualComputerSwitchEnabledCheck.IsChecked = true;
            }
            // A non-keyboard recording leaves the box text unchanged; only the trigger selection
            // and enable box change.
            if (binding.Trigger == SwitchShortcutTrigger.Keyboard)
            {
                box.Text = HotkeyTextCodec.Format(new HotkeyBinding
                {
                    Modifiers = binding.Modifiers,
                    VirtualKey = binding.VirtualKey
                });
            }
            // The whole hotkey set is read back from the controls, so a new key that conflicts
            // with another box is rejected.
            PreferencesSettings.ValidateHotkeys(ReadHotkeys(), peerCount);
        }
        catch
        {
            box.Text = previousText;
            DualComputerSwitchTriggerBox.SelectedItem = previousTrigger;
            DualComputerSwitchEnabledCheck.IsChecked = previousEnabled;
            // Rethrows after rollback so RecordShortcut can show the message.
            throw;
        }
    }

    private HotkeySettings ReadHotkeys() => new()
    {
        ShowWindow = ParseOptional(ShowWindowBox.Text),
        Exit = ParseOptional(ExitBox.Text),
        ToggleBroadcast = ParseOptional(ToggleBroadcastBox.Text),
        LockPeers = ParseOptional(LockPeersBox.Text),
        CaptureScreen = ParseOptional(CaptureScreenBox.Text),
        SwitchNext = ParseOptional(SwitchNextBox.Text),
        ToggleEdgeMode = ParseOptional(ToggleEdgeModeBox.Text),
        Reconnect = ParseOptional(ReconnectBox.Text),
        DirectPeerBase = ParseOptional(DirectPeerBaseBox.Text),
        DualComputerSwitch = ReadDualComputerSwitch()
    };

    /// <summary>
    /// A new array is built on each call; the dual-switch key box is the last element.
    /// </summary>
    private ShortcutCaptureBox[] ShortcutBoxes() =>
    [
        ShowWindowBox, ExitBox, ToggleBroadcastBox, LockPeersBox, CaptureScreenBox,
        SwitchNextBox, ToggleEdgeModeBox, ReconnectBox, DirectPeerBaseBox,
        DualComputerSwitchKeyBox
    ];

    /// <summary>
    /// Event handler for a box's own recording request; it records keys only.
    /// </summary>
    private void RecordShortcut(ShortcutCaptureBox box)
    {
        RecordShortcut(box, allowMouse: false);
    }

    private void RecordDualComputerSwitch_Click(object sender, RoutedEventArgs e)
    {
        RecordShortcut(DualComputerSwitchKeyBox, allowMouse: true);
    }

    private void RecordShortcut(ShortcutCaptureBox box, bool allowMouse)
    {
        // Recording is ignored while a save or repair holds the dialog.
        if (applying) { return; }
        try
        {
            using var recording = new ShortcutRecordingGuard();
            // The suspension handle, when provided, is disposed after the capture dialog closes
            // and the binding is applied, even if an exception is thrown.
            using var resumeRegistration = suspendForShortcutRecording?.Invoke();
            var dialog = new ShortcutCaptureDialog(this, allowMouse);
            dialog.ShowDialog();
            var binding = dialog.RecordedBinding;
            // A null binding means the capture dialog closed without a result; the box is left as
            // it was.
            if (binding is null) { return; }
            ApplyRecordedShortcut(box, binding);
            // The recorded value exists only in the controls until a save succeeds.
            StatusText.Text = "快捷键已识别；点击保存后生效。";
        }
        catch (Exception exception)
        {
            StatusText.Text = exception.Message;
        }
    }

    private async void EnableSecureInput_Click(object sender, RoutedEventArgs e)
    {
        // Uses the same applying lock as a save, so the two cannot overlap and the dialog cannot
        // close mid-repair.
        if (applying || enableSecureInput is null) { return; }
        applying = true;
        ApplyButton.IsEnabled = CancelButton.IsEnabled = EnableSecureInputButton.IsEnabled = false;
        StatusText.Text = "正在检查并修复锁屏支持…";
        try
        {
            await enableSecureInput();
            StatusText.Text = "锁屏支持检查结束，请以检查结果为准。";
        }
        catch (Exception exception)
        {
            StatusText.Text = exception.Message;
        }
        finally
        {
            applying = false;
            ApplyButton.IsEnabled = CancelButton.IsEnabled = true;
            // Re-enabled unconditionally because the null check above guarantees a callback
            // exists.
            EnableSecureInputButton.IsEnabled = true;
        }
    }

    private void OnClosing(object? sender, CancelEventArgs e)
    {
        // Only closes that arrive while applying is set are vetoed, including the title-bar close
        // button.
        if (applying) { e.Cancel = true; }
    }

    /// <summary>
    /// Empty or whitespace text becomes a disabled binding; other text goes to
    /// HotkeyTextCodec.Parse, which may throw for text it cannot parse.
    /// </summary>
    private static HotkeyBinding ParseOptional(string value) =>
        string.IsNullOrWhiteSpace(value) ? new HotkeyBinding { Enabled = false } : HotkeyTextCodec.Parse(value);

    /// <summary>
    /// Throws when nothing is selected, the item has no string Tag, or the Tag does not parse;
    /// Enum.TryParse also accepts numeric text.
    /// </summary>
    private static T Read<T>(ComboBox box) where T : struct, Enum =>
        box.SelectedItem is ComboBoxItem { Tag: string tag } && Enum.TryParse<T>(tag, out var value)
            ? value : throw new InvalidOperationException("请选择有效的设置。");

    /// <summary>
    /// First throws InvalidOperationException when no item's Tag matches, and the cast throws if
    /// the box contains anything other than ComboBoxItem.
    /// </summary>
    private static void Select(ComboBox box, string value) =>
        box.SelectedItem = box.Items.Cast<ComboBoxItem>().First(item => item.Tag?.ToString() == value);
}
