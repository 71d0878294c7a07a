using ZalroLia.Windows.Interop;
using Point = System.Drawing.Point;
using Rectangle = System.Drawing.Rectangle;

namespace ZalroLia.Windows.ClipboardSync;

/// <summary>Rectangles of the visible top-level windows, for click-to-select in the screenshot editor.</summary>
internal static class WindowRegionDetector
{
    /// <summary>
    /// Visible, not minimized and not cloaked top-level windows that overlap bounds, topmost first,
    /// as their DWM frame bounds in physical pixels.
    /// </summary>
    internal static IReadOnlyList<Rectangle> Enumerate(Rectangle bounds)
    {
        List<Rectangle> windows = [];
        NativeMethods.EnumWindows((window, _) =>
        {
            if (!NativeMethods.IsWindowVisible(window) || NativeMethods.IsIconic(window) ||
                NativeMethods.DwmGetWindowAttribute(window, NativeMethods.DwmwaCloaked, out int cloaked, sizeof(int)) == 0 && cloaked != 0)
                return true;
            if (NativeMethods.DwmGetWindowAttribute(window, NativeMethods.DwmwaExtendedFrameBounds, out NativeMethods.RECT rect,
                    System.Runtime.InteropServices.Marshal.SizeOf<NativeMethods.RECT>()) != 0 &&
                !NativeMethods.GetWindowRect(window, out rect))
                return true;
            var area = Rectangle.FromLTRB(rect.Left, rect.Top, rect.Right, rect.Bottom);
            if (area.Width > 0 && area.Height > 0 && area.IntersectsWith(bounds)) windows.Add(area);
            return true;
        }, 0);
        return windows;
    }

    /// <summary>The topmost window containing point, else the screen bounds.</summary>
    internal static Rectangle FindAt(Point point, IReadOnlyList<Rectangle> windows, Rectangle screenBounds)
    {
        foreach (var window in windows)
        {
            if (window.Contains(point)) return window;
        }
        return screenBounds;
    }
}
