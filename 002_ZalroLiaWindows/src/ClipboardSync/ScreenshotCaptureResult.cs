using ZalroLia.Core.Clipboard;
using Rectangle = System.Drawing.Rectangle;

namespace ZalroLia.Windows.ClipboardSync;

/// <summary>A PNG of part of the virtual desktop; Bounds are physical pixels and may be negative.</summary>
internal sealed record ScreenshotCaptureResult(Rectangle Bounds, byte[] PngBytes)
{
    internal ClipboardContent ToClipboardContent() => new() { Image = PngBytes };
}

internal sealed record ScreenshotEditResult(ScreenshotCaptureResult Capture, ScreenshotOutputKind Output);

internal enum ScreenshotOutputKind
{
    /// <summary>Sent as a clipboard image.</summary>
    Image,
    /// <summary>Saved as a PNG file and sent as a file.</summary>
    File
}
