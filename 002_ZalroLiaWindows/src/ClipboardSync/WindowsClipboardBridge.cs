using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using ZalroLia.Core.Clipboard;
using ZalroLia.Windows.Interop;
using WinFormsClipboard = System.Windows.Forms.Clipboard;
using WinFormsDataObject = System.Windows.Forms.DataObject;

namespace ZalroLia.Windows.ClipboardSync;

/// <summary>
/// Watches the system clipboard from a message-only window of the window's UI thread, so each
/// watcher has its own listener registration, and reads and writes text and images there.
/// </summary>
internal sealed class WindowsClipboardBridge : IDisposable
{
    private readonly Window window;
    private HwndSource? listener;

    internal WindowsClipboardBridge(Window window) => this.window = window;

    /// <summary>Raised on the UI thread with the clipboard sequence number after each change.</summary>
    internal event Action<uint>? ClipboardChanged;

    internal void Start()
    {
        window.Dispatcher.VerifyAccess();
        if (listener is not null) return;
        // HWND_MESSAGE (-3) as the parent makes a message-only window.
        listener = new HwndSource(new HwndSourceParameters("ZalroLia.Clipboard") { ParentWindow = -3, WindowStyle = 0 });
        listener.AddHook(WndProc);
        if (!NativeMethods.AddClipboardFormatListener(listener.Handle))
        {
            listener.Dispose();
            listener = null;
            throw new InvalidOperationException($"无法监视系统剪贴板（错误 {Marshal.GetLastWin32Error()}）。");
        }
    }

    public void Dispose()
    {
        if (listener is null) return;
        NativeMethods.RemoveClipboardFormatListener(listener.Handle);
        listener.RemoveHook(WndProc);
        listener.Dispose();
        listener = null;
    }

    private nint WndProc(nint hwnd, int message, nint wParam, nint lParam, ref bool handled)
    {
        if (message == NativeMethods.WmClipboardUpdate) ClipboardChanged?.Invoke(NativeMethods.GetClipboardSequenceNumber());
        return 0;
    }

    /// <summary>The clipboard's Unicode text and image (as PNG); null when it holds neither.</summary>
    internal static ClipboardContent? Read()
    {
        var data = WinFormsClipboard.GetDataObject();
        if (data is null) return null;
        var text = data.GetDataPresent(System.Windows.Forms.DataFormats.UnicodeText, false)
            ? data.GetData(System.Windows.Forms.DataFormats.UnicodeText, false) as string
            : null;
        byte[]? image = null;
        // Browsers and editors often offer a "PNG" stream, which keeps transparency.
        if (data.GetDataPresent("PNG", false) && data.GetData("PNG", false) is MemoryStream png) image = png.ToArray();
        else if (data.GetDataPresent(System.Windows.Forms.DataFormats.Bitmap, true) &&
                 data.GetData(System.Windows.Forms.DataFormats.Bitmap, true) is System.Drawing.Image bitmap)
        {
            using (bitmap)
            using (var stream = new MemoryStream())
            {
                bitmap.Save(stream, ImageFormat.Png);
                image = stream.ToArray();
            }
        }
        return string.IsNullOrEmpty(text) && image is null ? null : new ClipboardContent { Text = text, Image = image };
    }

    /// <summary>Puts the content on the clipboard and returns the clipboard sequence number after the write.</summary>
    internal static uint Write(ClipboardContent content)
    {
        var data = new WinFormsDataObject();
        if (!string.IsNullOrEmpty(content.Text)) data.SetText(content.Text, System.Windows.Forms.TextDataFormat.UnicodeText);
        System.Drawing.Bitmap? bitmap = null;
        try
        {
            if (!content.Image.IsEmpty)
            {
                bitmap = new System.Drawing.Bitmap(new MemoryStream(content.Image.ToArray()));
                data.SetImage(bitmap);
                data.SetData("PNG", false, new MemoryStream(content.Image.ToArray()));
            }
            // Copy renders every format into the clipboard now, so the bitmap may be released after.
            WinFormsClipboard.SetDataObject(data, copy: true, retryTimes: 10, retryDelay: 100);
            return NativeMethods.GetClipboardSequenceNumber();
        }
        finally
        {
            bitmap?.Dispose();
        }
    }
}
