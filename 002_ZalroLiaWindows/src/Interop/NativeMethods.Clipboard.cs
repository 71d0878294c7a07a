using System.Runtime.InteropServices;
using System.Text;
using ComDataObject = System.Runtime.InteropServices.ComTypes.IDataObject;
using ComMedium = System.Runtime.InteropServices.ComTypes.STGMEDIUM;

namespace ZalroLia.Windows.Interop;

/// <summary>Win32 and OLE calls of the clipboard, file drop, shell and screenshot code.</summary>
internal static partial class NativeMethods
{
    internal const int WmClipboardUpdate = 0x031D;
    internal const int WmDropFiles = 0x0233;
    internal const int WmCopyData = 0x004A;
    internal const int WmCopyGlobalData = 0x0049;
    internal const uint MsgfltAllow = 1;
    internal const uint GmemMoveable = 0x0002, GmemZeroInit = 0x0040;
    internal const int ClipbrdECantOpen = unchecked((int)0x800401D0);
    internal const int DwmwaExtendedFrameBounds = 9, DwmwaCloaked = 14;

    internal delegate bool EnumWindowsProc(nint window, nint parameter);

    [DllImport("user32.dll")]
    internal static extern uint GetClipboardSequenceNumber();

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool AddClipboardFormatListener(nint window);

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool RemoveClipboardFormatListener(nint window);

    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    internal static extern uint RegisterClipboardFormat(string format);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    internal static extern int GetClassName(nint window, char[] className, int maxCount);

    [DllImport("ole32.dll")]
    internal static extern int OleSetClipboard(ComDataObject? dataObject);

    [DllImport("ole32.dll")]
    internal static extern int OleIsCurrentClipboard(ComDataObject dataObject);

    [DllImport("ole32.dll")]
    internal static extern void ReleaseStgMedium(ref ComMedium medium);

    [DllImport("ole32.dll")]
    internal static extern int RevokeDragDrop(nint window);

    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern nint GlobalAlloc(uint flags, nuint bytes);

    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern nint GlobalLock(nint memory);

    [DllImport("kernel32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool GlobalUnlock(nint memory);

    [DllImport("kernel32.dll")]
    internal static extern nint GlobalFree(nint memory);

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool ChangeWindowMessageFilterEx(nint window, uint message, uint action, nint changeFilter);

    [DllImport("shell32.dll")]
    internal static extern void DragAcceptFiles(nint window, [MarshalAs(UnmanagedType.Bool)] bool accept);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    internal static extern uint DragQueryFile(nint drop, uint index, StringBuilder? file, uint length);

    [DllImport("shell32.dll")]
    internal static extern void DragFinish(nint drop);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool EnumWindows(EnumWindowsProc callback, nint parameter);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool IsWindowVisible(nint window);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool IsIconic(nint window);

    [DllImport("dwmapi.dll")]
    internal static extern int DwmGetWindowAttribute(nint window, int attribute, out RECT value, int size);

    [DllImport("dwmapi.dll")]
    internal static extern int DwmGetWindowAttribute(nint window, int attribute, out int value, int size);
}
