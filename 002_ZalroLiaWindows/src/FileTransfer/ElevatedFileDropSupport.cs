using System.Text;
using System.Windows;
using System.Windows.Interop;
using ZalroLia.Windows.Interop;

namespace ZalroLia.Windows.FileTransfer;

/// <summary>
/// Lets files dropped from Explorer reach the window while this program runs elevated. Windows
/// blocks OLE drag and drop from the lower integrity level, so the window takes the older
/// WM_DROPFILES drop instead, with the three messages it needs let through the UIPI filter.
/// Without elevation nothing changes and the window's own WPF drop handles files.
/// </summary>
internal sealed class ElevatedFileDropSupport
{
    private readonly Window owner;
    private readonly Func<IReadOnlyList<string>, Task> onDrop;

    internal ElevatedFileDropSupport(Window owner, Func<IReadOnlyList<string>, Task> onDrop)
    {
        this.owner = owner;
        this.onDrop = onDrop;
        if (!Environment.IsPrivilegedProcess) return;
        if (owner.IsLoaded) Attach();
        else owner.Loaded += (_, _) => Attach();
    }

    private void Attach()
    {
        var window = new WindowInteropHelper(owner).Handle;
        if (window == 0 || HwndSource.FromHwnd(window) is not { } source) return;
        foreach (var message in new[] { NativeMethods.WmDropFiles, NativeMethods.WmCopyData, NativeMethods.WmCopyGlobalData })
            NativeMethods.ChangeWindowMessageFilterEx(window, (uint)message, NativeMethods.MsgfltAllow, 0);
        // A registered OLE drop target takes precedence over WM_DROPFILES, and it cannot receive
        // from a non-elevated source anyway.
        NativeMethods.RevokeDragDrop(window);
        NativeMethods.DragAcceptFiles(window, true);
        source.AddHook(WndProc);
    }

    private nint WndProc(nint window, int message, nint wParam, nint lParam, ref bool handled)
    {
        if (message != NativeMethods.WmDropFiles) return 0;
        handled = true;
        List<string> paths = [];
        try
        {
            var count = NativeMethods.DragQueryFile(wParam, uint.MaxValue, null, 0);
            for (uint index = 0; index < count; index++)
            {
                var length = NativeMethods.DragQueryFile(wParam, index, null, 0);
                var path = new StringBuilder((int)length + 1);
                if (NativeMethods.DragQueryFile(wParam, index, path, length + 1) > 0) paths.Add(path.ToString());
            }
        }
        finally
        {
            NativeMethods.DragFinish(wParam);
        }
        // MainWindow's handler reports its own failures.
        if (paths.Count > 0) _ = onDrop(paths);
        return 0;
    }
}
