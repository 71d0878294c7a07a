/*
 * Builds a modal pairing-consent dialog in code and returns whether the user approved it. The
 * dialog shows the remote device name and address, an optional replacement notice, the
 * verification code and a description of the negotiated layout. Confirm returns true only when the
 * accept button closed the dialog and the token was still not cancelled. Cancelling the token
 * while the dialog is open closes it through its dispatcher, which makes the result false.
 */
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using ZalroLia.Core.Configuration;
using ZalroLia.Core.Networking;

namespace ZalroLia.Windows.Configuration;

internal sealed class PairingConfirmationWindow : Window
{
    internal static bool Confirm(
        Window owner,
        PairingConsent consent,
        IPAddress address,
        CancellationToken token,
        string? replacement = null)
    {
        // An already cancelled token returns false before any window is created.
        if (token.IsCancellationRequested)
        {
            return false;
        }

        // The dialog centres on the owner only when the owner is visible and otherwise on the
        // screen. Topmost keeps the prompt above other windows.
        var dialog = new PairingConfirmationWindow
        {
            Owner = owner,
            Title = "授权配对",
            Width = 460,
            SizeToContent = SizeToContent.Height,
            ResizeMode = ResizeMode.NoResize,
            WindowStartupLocation = owner.IsVisible
                ? WindowStartupLocation.CenterOwner
                : WindowStartupLocation.CenterScreen,
            ShowInTaskbar = true,
            Topmost = true
        };
        var stack = new StackPanel { Margin = new Thickness(20) };
        stack.Children.Add(new TextBlock
        {
            Text = $"电脑：{consent.Device.DeviceName}\n地址：{address}",
            TextWrapping = TextWrapping.Wrap
        });
        // A caller-supplied replacement message adds an extra paragraph and also changes the
        // accept button's caption.
        if (replacement is not null)
        {
            stack.Children.Add(new TextBlock
            {
                Text = replacement,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 10, 0, 0)
            });
        }
        // The code is shown in a large font so the user can compare it with the one on the other
        // computer.
        stack.Children.Add(new TextBlock
        {
            Text = consent.VerificationCode,
            FontSize = 32,
            Margin = new Thickness(0, 14, 0, 14)
        });
        stack.Children.Add(new TextBlock
        {
            Text = DescribeLayout(consent.Device.Layout),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 10)
        });
        stack.Children.Add(new TextBlock
        {
            Text = "请核对两台电脑显示的验证码完全一致。确认将允许键鼠、剪贴板和文件共享；远程锁定默认不授权。若未主动发起或验证码不同，请拒绝。",
            TextWrapping = TextWrapping.Wrap
        });
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 16, 0, 0) };
        var accept = new Button
        {
            Content = replacement is null ? "一致，授权配对" : "一致，替换旧身份并配对",
            Padding = new Thickness(12, 6, 12, 6)
        };
        var decline = new Button
        {
            Content = "拒绝",
            IsCancel = true,
            Padding = new Thickness(12, 6, 12, 6),
            Margin = new Thickness(12, 0, 0, 0)
        };
        // Setting DialogResult closes the modal and decides what ShowDialog returns. Because
        // decline has IsCancel set, pressing Esc also ends with false.
        accept.Click += (_, _) => dialog.DialogResult = true;
        decline.Click += (_, _) => dialog.DialogResult = false;
        buttons.Children.Add(accept);
        buttons.Children.Add(decline);
        stack.Children.Add(buttons);
        dialog.Content = stack;
        // The callback can run on another thread, so the close is posted to the dialog's
        // dispatcher at Send priority. A window closed this way has no DialogResult, so ShowDialog
        // returns false. Disposal unregisters the callback once ShowDialog returns.
        using var registration = token.Register(() =>
        {
            if (!dialog.Dispatcher.HasShutdownStarted)
            {
                dialog.Dispatcher.BeginInvoke(() =>
                {
                    if (dialog.IsVisible)
                    {
                        dialog.Close();
                    }
                }, DispatcherPriority.Send);
            }
        });
        // The token is checked again so that a cancellation racing with the accept click still
        // yields false.
        return dialog.ShowDialog() == true && !token.IsCancellationRequested;
    }

    /// <summary>
    /// A null layout keeps the local position settings, and an unrecognised edge falls back to an
    /// unknown-position label. For example, LocalEdge Left puts the left-side label into the
    /// sentence.
    /// </summary>
    internal static string DescribeLayout(PairingLayout? layout)
    {
        if (layout is null)
        {
            return "对端未协商相对布局，保留本机位置设置。";
        }

        var side = layout.LocalEdge switch
        {
            EdgeSide.Left => "左侧",
            EdgeSide.Right => "右侧",
            EdgeSide.Top => "上方",
            EdgeSide.Bottom => "下方",
            _ => "未知位置"
        };
        return $"授权后，对方电脑将位于本机的{side}；双方布局互为镜像。";
    }
}
