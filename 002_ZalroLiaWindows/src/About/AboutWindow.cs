using System.Windows;
using System.Windows.Controls;
using ZalroLia.Core.Licensing;
using ZalroLia.Windows.Distribution;
using ZalroLia.Windows.Licensing;
using ZalroLia.Windows.Updates;

namespace ZalroLia.Windows.About;

/// <summary>
/// Version, update check and installer download, the legal notices and the licence panel.
/// </summary>
internal sealed class AboutWindow : Window
{
    private readonly UpdateCheckController updates;
    private readonly UpdateDownloadController downloads;
    private readonly TextBlock updateStatus = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 0) };
    private readonly TextBlock downloadStatus = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
    private readonly CheckBox automaticCheck = new() { Content = "自动检查更新", Margin = new Thickness(0, 8, 0, 0) };
    private readonly CheckBox automaticDownload = new() { Content = "自动下载更新", Margin = new Thickness(0, 4, 0, 0) };
    private readonly Button checkButton = new() { Content = "检查更新" };
    private readonly Button downloadButton = new() { Content = "下载更新" };
    private readonly Button cancelButton = new() { Content = "取消下载" };
    private readonly Button installButton = new() { Content = "安装更新" };

    /// <summary>
    /// onlineComputers is only handed on to LicensePanel.
    /// </summary>
    internal AboutWindow(Window owner, WindowsLicenseRuntime license, LicenseEngine? engine, Func<int> onlineComputers,
        UpdateCheckController updates, UpdateDownloadController downloads)
    {
        this.updates = updates;
        this.downloads = downloads;
        Owner = owner;
        Title = "关于";
        Width = 560;
        Height = 760;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var identity = CommercialIdentity.Current;
        var header = new StackPanel { Margin = new Thickness(16, 16, 16, 0) };
        header.Children.Add(new TextBlock
        {
            Text = $"{identity.ProductDisplayName}  版本 {typeof(AboutWindow).Assembly.GetName().Version?.ToString(3)}",
            FontSize = 17,
            FontWeight = FontWeights.SemiBold
        });
        if (!string.IsNullOrWhiteSpace(identity.SupportEmail))
            header.Children.Add(new TextBlock { Text = "联系：" + identity.SupportEmail, Margin = new Thickness(0, 4, 0, 0) });
        header.Children.Add(updateStatus);
        var legal = new Button { Content = "许可与第三方声明" };
        var buttons = new WrapPanel { Margin = new Thickness(0, 4, 0, 0) };
        foreach (var button in new[] { checkButton, downloadButton, cancelButton, installButton, legal })
        {
            button.Margin = new Thickness(0, 4, 8, 0);
            button.Padding = new Thickness(8, 4, 8, 4);
            buttons.Children.Add(button);
        }
        header.Children.Add(buttons);
        header.Children.Add(automaticCheck);
        header.Children.Add(automaticDownload);
        header.Children.Add(downloadStatus);

        // RunAsync catches failures of the action, so these async handlers show a warning instead
        // of throwing on the UI thread.
        checkButton.Click += async (_, _) => await RunAsync(() => updates.CheckAsync(true));
        downloadButton.Click += async (_, _) => await RunAsync(() => downloads.DownloadAsync(true));
        cancelButton.Click += (_, _) => downloads.CancelDownload();
        installButton.Click += async (_, _) => await RunAsync(downloads.InstallAsync);
        // IsChecked already holds the new state when Click fires. If saving fails, the Refresh in
        // RunAsync restores the controller's value.
        automaticCheck.Click += async (_, _) => await RunAsync(() => updates.SetAutomaticAsync(automaticCheck.IsChecked == true));
        automaticDownload.Click += async (_, _) => await RunAsync(() => downloads.SetAutomaticAsync(automaticDownload.IsChecked == true));
        legal.Click += (_, _) =>
        {
            // Any nonzero result is reported as unreadable notices.
            if (LegalNotices.Run(false, this) != 0)
                MessageBox.Show(this, "无法读取内嵌的许可与第三方声明。", "许可与第三方声明", MessageBoxButton.OK, MessageBoxImage.Warning);
        };

        var panel = new LicensePanel(license, engine, onlineComputers);
        var content = new DockPanel();
        DockPanel.SetDock(header, Dock.Top);
        content.Children.Add(header);
        content.Children.Add(panel);
        Content = content;

        // The controllers may report from worker threads.
        Action changed = () => Dispatcher.InvokeAsync(Refresh);
        // The same delegate is removed on Closed. Otherwise the controllers would go on calling
        // Refresh for a closed window.
        updates.Changed += changed;
        downloads.Changed += changed;
        Closed += (_, _) =>
        {
            updates.Changed -= changed;
            downloads.Changed -= changed;
            panel.StopRefreshing();
        };
        // Shows the controllers' state as it is when the window opens.
        Refresh();
    }

    private void Refresh()
    {
        var check = updates.State;
        var download = downloads.State;
        updateStatus.Text = check.Message;
        downloadStatus.Text = download.Message;
        checkButton.IsEnabled = !check.Checking;
        // Download stays off without a candidate. It also stays off while a download or install
        // runs, while an installer is ready, or once one has started.
        downloadButton.IsEnabled = downloads.HasCandidate && !download.Downloading && !download.Installing && !download.Ready && !download.Started;
        cancelButton.IsEnabled = download.Downloading;
        installButton.IsEnabled = download.Ready && !download.Installing;
        automaticCheck.IsChecked = updates.Automatic;
        // Disabled when the choice cannot be saved.
        automaticCheck.IsEnabled = updates.CanPersist;
        automaticDownload.IsChecked = downloads.Automatic;
        automaticDownload.IsEnabled = downloads.CanPersist;
    }

    /// <summary>
    /// A failure is shown as a warning; the controls then reflect the controllers' state again.
    /// </summary>
    private async Task RunAsync(Func<Task> action)
    {
        try { await action(); }
        catch (Exception exception)
        {
            MessageBox.Show(this, exception.Message, "更新操作未完成", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        // Runs after success and failure alike.
        Refresh();
    }
}
