/*
 * Shows a small window beside the pointer while a local file drag is active, and a second
 * constructor builds a fixed badge for a drop arriving from a peer. ShowForDrag sets the item
 * count, starts a 16 ms timer that moves the window after the cursor, and restarts a 35 second
 * lease whose tick hides the window. HideForDrag and OnClosed stop both timers.
 */
using System.Windows;
using System.Windows.Interop;
using ZalroLia.Windows.Interop;

namespace ZalroLia.Windows.FileTransfer;

/// <summary>
/// Pointer-following indicator for active file drags; its lifetime is capped by a lease timer.
/// </summary>
public partial class FileDragIndicatorWindow
{
    private readonly System.Windows.Threading.DispatcherTimer positionTimer;
    private readonly System.Windows.Threading.DispatcherTimer leaseTimer;

    internal FileDragIndicatorWindow()
    {
        InitializeComponent();
        // Runs about sixty times a second at Input priority so the window keeps pace with the
        // pointer.
        positionTimer = new System.Windows.Threading.DispatcherTimer(
            System.Windows.Threading.DispatcherPriority.Input)
        {
            Interval = TimeSpan.FromMilliseconds(16)
        };
        positionTimer.Tick += (_, _) => FollowPointer();
        // Hides the window if HideForDrag is not called within 35 seconds of the last ShowForDrag.
        leaseTimer = new System.Windows.Threading.DispatcherTimer(
            System.Windows.Threading.DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromSeconds(35)
        };
        leaseTimer.Tick += (_, _) => HideForDrag();
    }

    /// <summary>
    /// A badge for a drop being received from a peer, at a point of the virtual screen given in 0
    /// to 65535 on each axis. The caller shows and closes it.
    /// </summary>
    internal FileDragIndicatorWindow(Window owner, int normalizedX, int normalizedY, string deviceName) : this()
    {
        if (owner.IsVisible) Owner = owner;
        CountText.Text = $"正在接收 {deviceName} 的文件";
        // Example: normalizedX 32767 on a 1920-wide virtual screen starting at 0 gives about 960 +
        // 18 = 978.
        Left = SystemParameters.VirtualScreenLeft + normalizedX / 65535.0 * SystemParameters.VirtualScreenWidth + 18;
        Top = SystemParameters.VirtualScreenTop + normalizedY / 65535.0 * SystemParameters.VirtualScreenHeight + 16;
    }

    internal void ShowForDrag(int itemCount)
    {
        // A count of zero or less is shown as 1.
        CountText.Text = $"{Math.Max(1, itemCount)} 项";
        if (!IsVisible)
            Show();
        FollowPointer();
        positionTimer.Start();
        // Stopping before starting restarts the countdown, so each call grants a full 35 seconds
        // again.
        leaseTimer.Stop();
        leaseTimer.Start();
    }

    internal void HideForDrag()
    {
        positionTimer.Stop();
        leaseTimer.Stop();
        Hide();
    }

    protected override void OnClosed(EventArgs e)
    {
        positionTimer.Stop();
        leaseTimer.Stop();
        base.OnClosed(e);
    }

    private void FollowPointer()
    {
        if (!NativeMethods.GetCursorPos(out var cursor))
            return;
        var dpi = System.Windows.Media.VisualTreeHelper.GetDpi(this);
        // GetCursorPos reports device pixels; dividing by this window's DPI scale converts them to
        // WPF units before the 18/16 offset is added.
        var left = cursor.X / dpi.DpiScaleX + 18;
        var top = cursor.Y / dpi.DpiScaleY + 16;
        // Only the right and bottom edges are clamped, keeping the window inside the virtual
        // screen near those edges.
        Left = Math.Min(left, SystemParameters.VirtualScreenLeft + SystemParameters.VirtualScreenWidth - ActualWidth);
        Top = Math.Min(top, SystemParameters.VirtualScreenTop + SystemParameters.VirtualScreenHeight - ActualHeight);
    }
}
