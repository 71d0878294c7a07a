/*
 * Read-only text box that shows a shortcut and only raises events: RecordingRequested on a click,
 * Enter or Space, and BindingCleared from Backspace, Delete or its context menu.
 */
using System.Windows.Controls;
using System.Windows.Input;

namespace ZalroLia.Windows.Hotkeys;

/// <summary>只做 WPF 捕获控件；写入与解析由其他部分完成。</summary>
public sealed class ShortcutCaptureBox : TextBox
{
    internal event Action<ShortcutCaptureBox>? RecordingRequested;
    internal event Action<ShortcutCaptureBox>? BindingCleared;

    public ShortcutCaptureBox()
    {
        // Read-only, so typing never edits the text directly.
        IsReadOnly = true;
        Cursor = Cursors.Hand;
        ToolTip = "点击后按下快捷键，松开全部按键后确认；Esc 取消，右键可清除。";
        var clear = new MenuItem { Header = "清除快捷键（禁用）" };
        clear.Click += (_, _) => ClearBinding();
        ContextMenu = new ContextMenu { Items = { clear } };
    }

    protected override void OnPreviewMouseLeftButtonUp(MouseButtonEventArgs e)
    {
        base.OnPreviewMouseLeftButtonUp(e);
        e.Handled = true;
        RecordingRequested?.Invoke(this);
    }

    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        if (e.Key is Key.Enter or Key.Space)
        {
            e.Handled = true;
            // Auto-repeat from a held key is ignored, so holding Enter or Space asks for recording
            // only once.
            if (!e.IsRepeat) RecordingRequested?.Invoke(this);
        }
        else if (e.Key is Key.Back or Key.Delete)
        {
            e.Handled = true;
            ClearBinding();
        }
        // Keys not handled above still reach the base TextBox.
        base.OnPreviewKeyDown(e);
    }

    private void ClearBinding()
    {
        // The text is emptied before subscribers are notified, so they see the box already blank.
        Clear();
        BindingCleared?.Invoke(this);
    }
}
