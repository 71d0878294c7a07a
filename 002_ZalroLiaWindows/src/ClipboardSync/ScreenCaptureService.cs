using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using ZalroLia.Windows.Interop;

namespace ZalroLia.Windows.ClipboardSync;

/// <summary>GDI capture of the whole virtual desktop, and crops of it, as PNG.</summary>
internal static class ScreenCaptureService
{
    /// <summary>
    /// Task.Run keeps the GDI copy and the PNG encoding off the calling thread.
    /// </summary>
    internal static Task<ScreenshotCaptureResult> CaptureVirtualDesktopImageAsync() => Task.Run(() =>
    {
        // The virtual screen's origin is negative when a monitor sits left of or above the primary
        // one. Width and height span all monitors.
        var bounds = new Rectangle(
            NativeMethods.GetSystemMetrics(NativeMethods.SM_XVIRTUALSCREEN),
            NativeMethods.GetSystemMetrics(NativeMethods.SM_YVIRTUALSCREEN),
            NativeMethods.GetSystemMetrics(NativeMethods.SM_CXVIRTUALSCREEN),
            NativeMethods.GetSystemMetrics(NativeMethods.SM_CYVIRTUALSCREEN));
        if (bounds.Width <= 0 || bounds.Height <= 0) throw new InvalidOperationException("无法读取屏幕范围。");
        using var bitmap = new Bitmap(bounds.Width, bounds.Height, PixelFormat.Format32bppArgb);
        using (var graphics = Graphics.FromImage(bitmap))
        {
            // CaptureBlt includes layered windows such as menus and tooltips.
            graphics.CopyFromScreen(bounds.Location, Point.Empty, bounds.Size,
                CopyPixelOperation.SourceCopy | CopyPixelOperation.CaptureBlt);
        }
        return new ScreenshotCaptureResult(bounds, Png(bitmap));
    });

    /// <summary>The part of the capture inside physical, clipped to the capture's bounds.</summary>
    internal static ScreenshotCaptureResult Crop(ScreenshotCaptureResult source, Rectangle physical, CancellationToken cancellationToken)
    {
        // Keeps only the part of physical that lies inside the capture. A region wholly outside
        // gives zero size and is rejected.
        var bounds = Rectangle.Intersect(source.Bounds, physical);
        if (bounds.Width <= 0 || bounds.Height <= 0) throw new InvalidOperationException("截图区域为空。");
        cancellationToken.ThrowIfCancellationRequested();
        // The capture keeps only PNG bytes, so they are decoded again for every crop.
        using var stream = new MemoryStream(source.PngBytes, writable: false);
        using var image = new Bitmap(stream);
        // Converts desktop coordinates to bitmap coordinates. With source at (-1920, 0) and bounds
        // at (-1800, 100), local is (120, 100).
        var local = bounds with { X = bounds.X - source.Bounds.X, Y = bounds.Y - source.Bounds.Y };
        using var cropped = image.Clone(local, PixelFormat.Format32bppArgb);
        cancellationToken.ThrowIfCancellationRequested();
        return new ScreenshotCaptureResult(bounds, Png(cropped));
    }

    private static byte[] Png(Image image)
    {
        using var stream = new MemoryStream();
        image.Save(stream, ImageFormat.Png);
        return stream.ToArray();
    }
}
