using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace ZalroLia.Windows.FileTransfer;

/// <summary>
/// The progress of one transfer. Each status replaces the last; an ended transfer shows its outcome
/// for two seconds and the window then closes itself.
/// </summary>
internal sealed class FileTransferProgressWindow : Window
{
    private readonly TextBlock description = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) };
    private readonly ProgressBar progress = new() { Height = 14, Maximum = 1 };
    private readonly TextBlock amount = new() { Margin = new Thickness(0, 6, 0, 0) };
    private readonly DispatcherTimer closeTimer = new() { Interval = TimeSpan.FromSeconds(2) };

    internal FileTransferProgressWindow(Window owner, FileTransferStatus status)
    {
        if (owner.IsVisible) Owner = owner;
        Width = 380;
        SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        WindowStartupLocation = owner.IsVisible ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen;
        var panel = new StackPanel { Margin = new Thickness(16) };
        panel.Children.Add(description);
        panel.Children.Add(progress);
        panel.Children.Add(amount);
        Content = panel;
        closeTimer.Tick += (_, _) =>
        {
            closeTimer.Stop();
            Close();
        };
        Closed += (_, _) => closeTimer.Stop();
        Update(status);
    }

    internal void Update(FileTransferStatus status)
    {
        var ended = status.Phase is FileTransferPhase.Completed or FileTransferPhase.Cancelled or FileTransferPhase.Rejected
            or FileTransferPhase.Failed or FileTransferPhase.Discarded;
        Title = status.Purpose == FileTransferPurpose.ClipboardPull ? "文件粘贴" : "文件传输";
        description.Text = status.Description;
        progress.IsIndeterminate = !ended && status.TotalBytes <= 0;
        progress.Value = status.TotalBytes > 0 ? Math.Clamp((double)status.TransferredBytes / status.TotalBytes, 0, 1)
            : status.Phase == FileTransferPhase.Completed ? 1 : 0;
        amount.Text = status.TotalBytes > 0
            ? $"{PhaseText(status.Phase)}：{Size(status.TransferredBytes)} / {Size(status.TotalBytes)}"
            : PhaseText(status.Phase);
        if (ended) closeTimer.Start();
        else closeTimer.Stop();
    }

    private static string PhaseText(FileTransferPhase phase) => phase switch
    {
        FileTransferPhase.WaitingForReceiver => "等待接收端确认",
        FileTransferPhase.Sending => "正在发送",
        FileTransferPhase.Verifying => "正在校验",
        FileTransferPhase.Receiving => "正在接收",
        FileTransferPhase.Completed => "已完成",
        FileTransferPhase.Cancelled => "已取消",
        FileTransferPhase.Rejected => "已拒绝",
        FileTransferPhase.Failed => "失败",
        _ => "已丢弃"
    };

    private static string Size(long bytes) => bytes switch
    {
        >= 1L << 30 => $"{bytes / (double)(1L << 30):0.##} GB",
        >= 1L << 20 => $"{bytes / (double)(1L << 20):0.#} MB",
        >= 1L << 10 => $"{bytes / 1024.0:0.#} KB",
        _ => $"{bytes} B"
    };
}
