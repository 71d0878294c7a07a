using System.Windows;
using System.Windows.Controls;
using ZalroLia.Core.Networking;

namespace ZalroLia.Windows.Configuration;

/// <summary>First-run picker, shown when the LAN scan finds more than one computer.</summary>
internal sealed class FirstRunPeerSelectionWindow : Window
{
    /// <summary>Returns the chosen device, or null when the user cancels.</summary>
    internal static DiscoveredZalroLiaDevice? Select(Window owner, DiscoveredZalroLiaDevice[] devices)
    {
        var dialog = new FirstRunPeerSelectionWindow
        {
            Owner = owner,
            Title = "选择要配对的电脑",
            Width = 420,
            SizeToContent = SizeToContent.Height,
            ResizeMode = ResizeMode.NoResize,
            WindowStartupLocation = owner.IsVisible
                ? WindowStartupLocation.CenterOwner
                : WindowStartupLocation.CenterScreen
        };
        var stack = new StackPanel { Margin = new Thickness(20) };
        stack.Children.Add(new TextBlock
        {
            Text = "局域网中发现多台电脑，请选择要请求配对的一台。配对仍需双方核对验证码。",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 10)
        });
        var list = new ListBox { MinHeight = 120, MaxHeight = 320 };
        foreach (var device in devices)
        {
            list.Items.Add(new ListBoxItem { Content = $"{device.DeviceName} · {device.Address}", Tag = device });
        }
        // The first device is preselected, so Enter accepts it at once.
        list.SelectedIndex = 0;
        stack.Children.Add(list);
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 16, 0, 0) };
        var accept = new Button { Content = "请求配对", IsDefault = true, Padding = new Thickness(12, 6, 12, 6) };
        var cancel = new Button { Content = "取消", IsCancel = true, Padding = new Thickness(12, 6, 12, 6), Margin = new Thickness(12, 0, 0, 0) };
        // Setting DialogResult closes the dialog. With nothing selected the result is false, which
        // reads as a cancel.
        accept.Click += (_, _) => dialog.DialogResult = list.SelectedItem is not null;
        // A double-click anywhere in the list accepts whichever item is selected.
        list.MouseDoubleClick += (_, _) => dialog.DialogResult = list.SelectedItem is not null;
        buttons.Children.Add(accept);
        buttons.Children.Add(cancel);
        stack.Children.Add(buttons);
        dialog.Content = stack;
        // Tag carries the device. Any result other than true returns null.
        return dialog.ShowDialog() == true ? (list.SelectedItem as ListBoxItem)?.Tag as DiscoveredZalroLiaDevice : null;
    }
}
