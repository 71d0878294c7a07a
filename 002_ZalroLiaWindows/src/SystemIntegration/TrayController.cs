using System.Drawing;
using ZalroLia.Windows.Configuration;
using WinForms = System.Windows.Forms;

namespace ZalroLia.Windows.SystemIntegration;

/// <summary>
/// The notification-area icon. Double-click or “显示主窗口” asks for the window, “退出” asks for a real
/// exit, the tooltip follows the connection, and balloon hints explain background running. The
/// events come on the UI thread that created the icon.
/// </summary>
internal sealed class TrayController : IDisposable
{
    private const string ProductName = "桌跃 · ZalroLia";
    private readonly WinForms.NotifyIcon icon;

    internal TrayController(bool visible)
    {
        var menu = new WinForms.ContextMenuStrip();
        menu.Items.Add("显示主窗口", null, (_, _) => ShowRequested?.Invoke());
        menu.Items.Add("退出", null, (_, _) => ExitRequested?.Invoke());
        icon = new WinForms.NotifyIcon
        {
            // The program ships no icon of its own; the plain application icon stands in.
            Icon = SystemIcons.Application,
            Text = ProductName,
            ContextMenuStrip = menu,
            Visible = visible
        };
        icon.DoubleClick += (_, _) => ShowRequested?.Invoke();
        // Clicking a hint opens the window, which then shows any kept settings alert.
        icon.BalloonTipClicked += (_, _) => ShowRequested?.Invoke();
    }

    internal event Action? ShowRequested;

    internal event Action? ExitRequested;

    /// <summary>A settings alert from a background start is announced once in the tray.</summary>
    internal static bool ShouldShowSettingsAlertHint(bool background, SettingsLoadResult result) =>
        background && result.RequiresUserAlert;

    internal void UpdateConnection(bool anyConnected) =>
        icon.Text = anyConnected ? ProductName + "：已连接" : ProductName + "：未连接";

    internal void ShowBackgroundHint() =>
        icon.ShowBalloonTip(5000, ProductName, "程序仍在后台运行；双击托盘图标可打开主窗口，右键可退出。", WinForms.ToolTipIcon.Info);

    internal void ShowSettingsAlertHint() =>
        icon.ShowBalloonTip(10000, ProductName, "配置加载时发现问题，本次未自动开始共享；点击查看详情。", WinForms.ToolTipIcon.Warning);

    public void Dispose()
    {
        // Hidden first so the icon does not linger in the notification area until the mouse passes.
        icon.Visible = false;
        icon.ContextMenuStrip?.Dispose();
        icon.Dispose();
    }
}
