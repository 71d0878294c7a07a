/*
 * Tracks the local pointer against display edges and converts pointer positions between pixel
 * coordinates and a 0–65535 normalized range. A cached display snapshot supplies per-display
 * bounds, the primary display and the virtual-screen rectangle that every query reads. The
 * snapshot is captured at construction and replaced by RefreshDisplays. Edge detection and dwell
 * timing share the dwellingEdge and enteredAt state, which Reset clears whenever the pointer is
 * off the expected edge or is moved back from a remote session. Cursor reads, cursor moves and the
 * dwell clock each go through a replaceable delegate, falling back to Win32 calls or
 * Environment.TickCount64 when unset.
 */
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using ZalroLia.Core.Configuration;
using ZalroLia.Core.Protocol;
using ZalroLia.Windows.Interop;
using WinPoint = ZalroLia.Windows.Interop.NativeMethods.POINT;

namespace ZalroLia.Windows.Input;

internal sealed class EdgeDetector
{
    /// <summary>
    /// Edge the dwell timer is currently running for; null when no dwell is in progress.
    /// </summary>
    private EdgeSide? dwellingEdge;
    /// <summary>
    /// Value of ReadDwellTimestamp when the pointer first reached dwellingEdge; 0 after Reset.
    /// </summary>
    private long enteredAt;

    internal Action<int, int>? MoveLocalPointerOverride { get; set; }

    /// <summary>
    /// A null result from the override counts as a failed read, the same as the native call
    /// returning false.
    /// </summary>
    internal Func<(int X, int Y)?>? ReadCursorPositionOverride { get; set; }

    private bool TryReadCursorPosition(out WinPoint point)
    {
        if (ReadCursorPositionOverride is not null)
        {
            var cursor = ReadCursorPositionOverride();
            if (cursor is null)
            {
                point = default;
                return false;
            }

            point = new WinPoint(cursor.Value.X, cursor.Value.Y);
            return true;
        }

        // Returns the native success flag unchanged.
        return NativeMethods.GetCursorPos(out point);
    }

    internal void MoveLocalPointer(int x, int y)
    {
        if (MoveLocalPointerOverride is not null)
        {
            MoveLocalPointerOverride(x, y);
            return;
        }

        NativeMethods.SetCursorPos(x, y);
    }

    /// <summary>
    /// Volatile.Write publishes the new snapshot, so readers going through CurrentDisplays get
    /// either the old snapshot or the new one as a whole.
    /// </summary>
    internal void RefreshDisplays() => Volatile.Write(ref displays, CaptureDisplays());

    internal void CenterLocalPointer()
    {
        // The success flag is ignored, so a failed read centers on whichever display contains the
        // point as left, which is the origin when the override returns null.
        TryReadCursorPosition(out var point);
        var bounds = CurrentDisplays.Find(point.X, point.Y).Bounds;
        // Example: bounds Left 1920, Top 0, Width 2560, Height 1440 give a target of (3200, 720).
        MoveLocalPointer(bounds.Left + bounds.Width / 2, bounds.Top + bounds.Height / 2);
    }

    internal bool TryGetEdgePosition(int thickness, out string displayId, out bool isPrimaryDisplay, out EdgeSide edge, out int normalizedPosition)
    {
        if (!TryReadCursorPosition(out var point))
        {
            // An unreadable cursor also clears dwell, so HasDwelled restarts its timer afterwards.
            Reset();
            displayId = "primary";
            isPrimaryDisplay = true;
            edge = default;
            normalizedPosition = 0;
            return false;
        }

        return TryGetEdgePosition(point.X, point.Y, thickness, out displayId, out isPrimaryDisplay, out edge, out normalizedPosition);
    }

    internal bool TryGetEdgePosition(
        int x,
        int y,
        int thickness,
        out string displayId,
        out bool isPrimaryDisplay,
        out EdgeSide edge,
        out int normalizedPosition)
    {
        var point = new WinPoint(x, y);
        var display = CurrentDisplays.Find(point.X, point.Y);
        var screen = display.Bounds;
        displayId = display.DeviceName;
        isPrimaryDisplay = display.Primary;

        EdgeSide? side = null;
        // Left and Right are tested before Top and Bottom, so corner pixels count as Left or
        // Right. Example: thickness 3 on bounds 0..1920 hits Left for X 0–2 and Right for X
        // 1917–1919.
        if (point.X <= screen.Left + thickness - 1) side = EdgeSide.Left;
        else if (point.X >= screen.Right - thickness) side = EdgeSide.Right;
        else if (point.Y <= screen.Top + thickness - 1) side = EdgeSide.Top;
        else if (point.Y >= screen.Bottom - thickness) side = EdgeSide.Bottom;

        if (!side.HasValue)
        {
            // Leaving the band clears dwell state, so coming back restarts the timer from zero.
            Reset();
            displayId = display.DeviceName;
            isPrimaryDisplay = display.Primary;
            edge = default;
            normalizedPosition = 0;
            return false;
        }

        edge = side.Value;
        // The position is measured across the bounds of the containing display, not the whole
        // virtual screen.
        normalizedPosition = NormalizeAlongEdge(point, screen, edge);
        return true;
    }

    /// <summary>
    /// Meant to be polled. Each call either starts the timer for a newly reached edge or compares
    /// elapsed time. Example: first call at 1000 ms on Left with a 250 ms dwell returns false, and
    /// a call at 1260 ms returns true.
    /// </summary>
    internal bool HasDwelled(EdgeSide edge, int thickness, int dwellMilliseconds)
    {
        if (!TryGetEdgePosition(thickness, out _, out _, out var current, out _) || current != edge)
        {
            Reset();
            return false;
        }

        var now = ReadDwellTimestamp();
        // Switching directly from one edge to another restarts the timer for the new edge.
        if (dwellingEdge != edge)
        {
            dwellingEdge = edge;
            enteredAt = now;
        }

        return now - enteredAt >= dwellMilliseconds;
    }

    internal int GetNormalizedPointerPosition(EdgeSide edge)
    {
        if (!TryReadCursorPosition(out var point))
            return 32768;

        // Measured across the whole virtual screen, unlike TryGetEdgePosition, which uses the
        // containing display.
        return NormalizeAlongEdge(point, CurrentDisplays.VirtualScreen, edge);
    }

    internal (int X, int Y) GetNormalizedPointer()
    {
        if (!TryReadCursorPosition(out var point))
            return (32768, 32768);

        var screen = CurrentDisplays.VirtualScreen;
        return (
            Normalize(point.X - screen.Left, screen.Width),
            Normalize(point.Y - screen.Top, screen.Height));
    }

    internal (int X, int Y) GetNormalizedEntry(EdgeSide edge, int alongEdge)
    {
        var screen = CurrentDisplays.VirtualScreen;
        // Two pixels expressed in normalized units. Example: a width of 1920 gives round(2 × 65535
        // / 1919) = 68.
        var inset = Normalize(2, screen.Width);
        var insetY = Normalize(2, screen.Height);
        // Left and Right place X at the inset from that side and clamp alongEdge into Y, while Top
        // and Bottom do the reverse.
        return edge switch
        {
            EdgeSide.Left => (inset, Math.Clamp(alongEdge, 0, 65535)),
            EdgeSide.Right => (65535 - inset, Math.Clamp(alongEdge, 0, 65535)),
            EdgeSide.Top => (Math.Clamp(alongEdge, 0, 65535), insetY),
            EdgeSide.Bottom => (Math.Clamp(alongEdge, 0, 65535), 65535 - insetY),
            _ => (32768, 32768)
        };
    }

    internal static int NormalizedThickness(int thickness)
    {
        // Static, so it reads system metrics directly instead of the cached snapshot.
        return NormalizedEdgeHitTest.ThicknessFromPixels(thickness, ReadVirtualScreen().Width);
    }

    internal string PrimaryDisplayId() => CurrentDisplays.Primary.DeviceName;

    /// <summary>
    /// Yields the trailing number of a device name. Example: a name ending in "DISPLAY2" gives 2,
    /// while blank ids, "primary", names without trailing digits, 0 and suffixes too large for int
    /// all give 0.
    /// </summary>
    internal static int DisplayIndex(string displayId)
    {
        if (string.IsNullOrWhiteSpace(displayId) ||
            string.Equals(displayId, "primary", StringComparison.OrdinalIgnoreCase))
            return 0;

        // Reversing, taking digits and reversing again keeps only the final run of digits.
        var suffix = new string(displayId.Reverse().TakeWhile(char.IsDigit).Reverse().ToArray());
        return int.TryParse(suffix, out var index) && index > 0 ? index : 0;
    }

    /// <summary>
    /// Turns a display-relative normalized point into one relative to the virtual screen. Example:
    /// display Left 1920 and Width 1920 inside a virtual screen of width 3840 maps x = 0 to virtual
    /// pixel 1920, which normalizes to 32776.
    /// </summary>
    internal (int X, int Y) MapDisplayNormalizedToVirtual(int displayIndex, int x, int y)
    {
        // An index that matches no display falls back to the primary display's bounds.
        var display = GetDisplayScreen(displayIndex);
        var virtualScreen = CurrentDisplays.VirtualScreen;
        var virtualX = display.Left + Denormalize(x, display.Width);
        var virtualY = display.Top + Denormalize(y, display.Height);
        return (Normalize(virtualX - virtualScreen.Left, virtualScreen.Width), Normalize(virtualY - virtualScreen.Top, virtualScreen.Height));
    }

    internal (int X, int Y) AdvanceNormalizedPointer(int x, int y, int deltaX, int deltaY)
    {
        // The sums are computed in long, so large deltas cannot wrap before clamping to 0–65535.
        var (scaledDeltaX, scaledDeltaY) = NormalizePointerDelta(deltaX, deltaY);
        return (
            (int)Math.Clamp((long)x + scaledDeltaX, 0, 65535),
            (int)Math.Clamp((long)y + scaledDeltaY, 0, 65535));
    }

    /// <summary>
    /// Scales pixel deltas by 65535 / (span − 1). Example: width 1921 turns a delta of 10 into
    /// round(10 × 65535 / 1920) = 341.
    /// </summary>
    internal (int X, int Y) NormalizePointerDelta(int deltaX, int deltaY)
    {
        var screen = CurrentDisplays.VirtualScreen;
        return (
            ScaleDelta(deltaX, 65535, Math.Max(1, screen.Width - 1)),
            ScaleDelta(deltaY, 65535, Math.Max(1, screen.Height - 1)));
    }

    /// <summary>
    /// Scales by the ratio of the display span to the virtual span. Example: a 1920-wide display
    /// inside a 3840-wide virtual screen turns 1000 into round(1000 × 1919 / 3839) = 500.
    /// </summary>
    internal (int X, int Y) MapDisplayNormalizedDeltaToVirtual(int displayIndex, int x, int y)
    {
        var display = GetDisplayScreen(displayIndex);
        var virtualScreen = CurrentDisplays.VirtualScreen;
        return (
            ScaleDelta(x, Math.Max(0, display.Width - 1), Math.Max(1, virtualScreen.Width - 1)),
            ScaleDelta(y, Math.Max(0, display.Height - 1), Math.Max(1, virtualScreen.Height - 1)));
    }

    private static int ScaleDelta(int value, int numerator, int denominator)
    {
        // Computed in double, and clamped so the cast back to int cannot overflow.
        return (int)Math.Clamp(Math.Round(value * (double)numerator / denominator), int.MinValue, int.MaxValue);
    }

    internal void RestorePointerFromRemote(EdgeSide localEdge, int normalizedPosition)
    {
        var virtualScreen = CurrentDisplays.VirtualScreen;
        // Lands two pixels inside the edge. Reset then clears dwell, so the restored position does
        // not resume an earlier dwell.
        var target = PointAtEdge(virtualScreen, localEdge, normalizedPosition, inside: true);
        MoveLocalPointer(target.X, target.Y);
        Reset();
    }

    internal void RestorePointerFromRemote(string displayId, EdgeSide localEdge, int normalizedPosition)
    {
        // An unknown displayId falls back to the primary display.
        var screen = CurrentDisplays.Find(displayId).Bounds;
        var target = PointAtEdge(screen, localEdge, normalizedPosition, inside: true);
        MoveLocalPointer(target.X, target.Y);
        Reset();
    }

    internal (bool Exited, EdgeSide TargetEntryEdge, int NormalizedPosition) DetectRemoteExit(EdgeSide targetEntryEdge)
    {
        // −1 selects the whole virtual screen rather than a single display.
        return DetectRemoteExit(targetEntryEdge, -1);
    }

    internal (bool Exited, EdgeSide TargetEntryEdge, int NormalizedPosition) DetectRemoteExit(EdgeSide targetEntryEdge, int displayIndex)
    {
        if (!TryReadCursorPosition(out var point))
            return default;

        return DetectRemoteExit(targetEntryEdge, displayIndex, point.X, point.Y);
    }

    internal (bool Exited, EdgeSide TargetEntryEdge, int NormalizedPosition) DetectRemoteExit(EdgeSide targetEntryEdge, int displayIndex, int x, int y)
    {
        var point = new WinPoint(x, y);
        var screen = displayIndex < 0
            ? CurrentDisplays.VirtualScreen
            : GetDisplayScreen(displayIndex);

        // An exit needs the outermost pixel row or column, which is stricter than the thickness
        // band used by TryGetEdgePosition.
        var exitedRemote = targetEntryEdge switch
        {
            EdgeSide.Left => point.X <= screen.Left,
            EdgeSide.Right => point.X >= screen.Right - 1,
            EdgeSide.Top => point.Y <= screen.Top,
            EdgeSide.Bottom => point.Y >= screen.Bottom - 1,
            _ => false
        };
        if (!exitedRemote)
            return default;

        return (
            true,
            targetEntryEdge,
            NormalizeAlongEdge(point, screen, targetEntryEdge));
    }

    internal bool HasEnteredRemoteInterior(EdgeSide entryEdge, int marginPixels = 8)
    {
        if (!TryReadCursorPosition(out var point))
            return false;

        var screen = CurrentDisplays.VirtualScreen;
        // Example with margin 8 on bounds 0..1920: Left needs X ≥ 8, and Right needs X < 1912,
        // that is, at least 8 pixels before the last column 1919.
        return entryEdge switch
        {
            EdgeSide.Left => point.X >= screen.Left + marginPixels,
            EdgeSide.Right => point.X < screen.Right - marginPixels,
            EdgeSide.Top => point.Y >= screen.Top + marginPixels,
            EdgeSide.Bottom => point.Y < screen.Bottom - marginPixels,
            _ => false
        };
    }

    internal bool HasEnteredRemoteDisplayInterior(EdgeSide entryEdge, int displayIndex, int marginPixels = 8)
    {
        if (!TryReadCursorPosition(out var point))
            return false;

        var screen = displayIndex < 0
            ? CurrentDisplays.VirtualScreen
            : GetDisplayScreen(displayIndex);
        // The margin is raised to at least one pixel, and Right and Bottom measure from the last
        // pixel (Right − 1).
        var requiredMargin = Math.Max(1, marginPixels);
        return entryEdge switch
        {
            EdgeSide.Left => point.X >= screen.Left + requiredMargin,
            EdgeSide.Right => point.X <= screen.Right - 1 - requiredMargin,
            EdgeSide.Top => point.Y >= screen.Top + requiredMargin,
            EdgeSide.Bottom => point.Y <= screen.Bottom - 1 - requiredMargin,
            _ => false
        };
    }

    internal bool HasEnteredRemoteInterior(EdgeSide entryEdge, int normalizedX, int normalizedY, int marginPixels = 8)
    {
        var screen = CurrentDisplays.VirtualScreen;
        // The pixel margin is converted separately for each axis, using width for X and height for
        // Y.
        var margin = Normalize(marginPixels, screen.Width);
        var verticalMargin = Normalize(marginPixels, screen.Height);
        return entryEdge switch
        {
            EdgeSide.Left => normalizedX >= margin,
            EdgeSide.Right => normalizedX <= 65535 - margin,
            EdgeSide.Top => normalizedY >= verticalMargin,
            EdgeSide.Bottom => normalizedY <= 65535 - verticalMargin,
            _ => false
        };
    }

    internal bool TryResolveIncomingEdge(
        InputMessage message,
        bool secureDesktop,
        int normalizedThickness,
        int pixelThickness,
        out string displayId,
        out bool isPrimaryDisplay,
        out EdgeSide edge,
        out int normalizedPosition)
    {
        // On the secure desktop, the edge is resolved from the message's Data1 and Data2 against
        // normalizedThickness rather than from the cursor, and the primary display is always
        // reported. Messages that are not Pointer never resolve there.
        if (secureDesktop)
        {
            if (message.Kind != MessageKind.Pointer)
            {
                displayId = PrimaryDisplayId();
                isPrimaryDisplay = true;
                edge = default;
                normalizedPosition = 0;
                return false;
            }

            displayId = PrimaryDisplayId();
            isPrimaryDisplay = true;
            if (!NormalizedEdgeHitTest.TryResolve(message.Data1, message.Data2, normalizedThickness, out var normalizedHit))
            {
                edge = default;
                normalizedPosition = 0;
                return false;
            }

            edge = normalizedHit.Edge;
            normalizedPosition = normalizedHit.AlongPosition;
            return true;
        }

        return TryGetEdgePosition(pixelThickness, out displayId, out isPrimaryDisplay, out edge, out normalizedPosition);
    }

    internal void Reset()
    {
        dwellingEdge = null;
        enteredAt = 0;
    }

    /// <summary>
    /// Left and Right measure along Y, and Top and Bottom along X. Any other value throws.
    /// </summary>
    private static int NormalizeAlongEdge(WinPoint point, VirtualScreen screen, EdgeSide edge) => edge switch
    {
        EdgeSide.Left or EdgeSide.Right => Normalize(point.Y - screen.Top, screen.Height),
        EdgeSide.Top or EdgeSide.Bottom => Normalize(point.X - screen.Left, screen.Width),
        _ => throw new ArgumentOutOfRangeException(nameof(edge))
    };

    private static int Normalize(int value, int length)
    {
        // Clamps to the pixel range so the first pixel maps to 0 and the last to 65535. Max(1, …)
        // avoids dividing by zero when the length is 1. Example: length 1920 maps 960 to 32785.
        return (int)Math.Round(Math.Clamp(value, 0, length - 1) * 65535d / Math.Max(1, length - 1));
    }

    private static WinPoint PointAtEdge(VirtualScreen screen, EdgeSide edge, int normalizedPosition, bool inside)
    {
        // Both axes are computed, but each edge uses only one of them.
        var inset = inside ? 2 : 0;
        var corrected = screen.Left + Denormalize(normalizedPosition, screen.Width);
        var correctedY = screen.Top + Denormalize(normalizedPosition, screen.Height);
        return edge switch
        {
            EdgeSide.Left => new WinPoint(screen.Left + inset, correctedY),
            EdgeSide.Right => new WinPoint(screen.Right - 1 - inset, correctedY),
            EdgeSide.Top => new WinPoint(corrected, screen.Top + inset),
            EdgeSide.Bottom => new WinPoint(corrected, screen.Bottom - 1 - inset),
            _ => throw new ArgumentOutOfRangeException(nameof(edge))
        };
    }

    private static int Denormalize(int normalizedPosition, int length)
    {
        // Inverse of Normalize. Example: 32768 on length 1080 gives round(32768 × 1079 / 65535) =
        // 540.
        var max = Math.Max(0, length - 1);
        return (int)Math.Round(Math.Clamp(normalizedPosition, 0, 65535) * max / 65535d);
    }

    private sealed record DisplaySnapshot(VirtualScreen VirtualScreen, IReadOnlyList<DisplayInfo> Screens, DisplayInfo Primary)
    {
        internal DisplayInfo Find(int x, int y)
        {
            // Bounds are half-open, and points outside every display map to the primary display.
            return Screens.FirstOrDefault(screen =>
                x >= screen.Bounds.Left && x < screen.Bounds.Right && y >= screen.Bounds.Top && y < screen.Bounds.Bottom)
                ?? Primary;
        }

        internal DisplayInfo Find(string displayId)
        {
            // The comparison ignores case, and an unmatched id returns Primary.
            return Screens.FirstOrDefault(screen => string.Equals(screen.DeviceName, displayId, StringComparison.OrdinalIgnoreCase))
                ?? Primary;
        }
    }

    /// <summary>
    /// Stays as captured until RefreshDisplays replaces it.
    /// </summary>
    private DisplaySnapshot displays = CaptureDisplays();
    internal Func<long> ReadDwellTimestamp { get; set; } = () => Environment.TickCount64;

    private DisplaySnapshot CurrentDisplays => Volatile.Read(ref displays);

    private static VirtualScreen ReadVirtualScreen()
    {
        var left = NativeMethods.GetSystemMetrics(NativeMethods.SM_XVIRTUALSCREEN);
        var top = NativeMethods.GetSystemMetrics(NativeMethods.SM_YVIRTUALSCREEN);
        var width = NativeMethods.GetSystemMetrics(NativeMethods.SM_CXVIRTUALSCREEN);
        var height = NativeMethods.GetSystemMetrics(NativeMethods.SM_CYVIRTUALSCREEN);
        // Width and height are kept at least 1, so later divisions and midpoint math stay defined.
        return new VirtualScreen(left, top, Math.Max(1, width), Math.Max(1, height));
    }

    private VirtualScreen GetDisplayScreen(int displayIndex)
    {
        var displays = CurrentDisplays;
        // Returns the first display whose derived Index matches. Names without trailing digits all
        // derive index 0.
        return displays.Screens.FirstOrDefault(candidate => candidate.Index == displayIndex)?.Bounds ?? displays.Primary.Bounds;
    }

    private static DisplaySnapshot CaptureDisplays()
    {
        var screens = Screen.AllScreens.Select(screen => new DisplayInfo(
            DisplayIndex(screen.DeviceName),
            screen.DeviceName,
            screen.Primary,
            new VirtualScreen(screen.Bounds.Left, screen.Bounds.Top, Math.Max(1, screen.Bounds.Width), Math.Max(1, screen.Bounds.Height)))).ToArray();
        // Falls back to the first screen, then to a synthetic "primary" display spanning the
        // virtual screen when no screens are reported.
        var primary = screens.FirstOrDefault(screen => screen.Primary) ?? screens.FirstOrDefault() ?? new DisplayInfo(0, "primary", true, ReadVirtualScreen());
        // The virtual rectangle comes from system metrics rather than from the union of the listed
        // screens.
        return new DisplaySnapshot(ReadVirtualScreen(), screens, primary);
    }

    private readonly record struct VirtualScreen(int Left, int Top, int Width, int Height)
    {
        /// <summary>
        /// Right and Bottom are exclusive: the last pixel column is Right − 1.
        /// </summary>
        internal int Right => Left + Width;

        internal int Bottom => Top + Height;
    }

    private sealed record DisplayInfo(int Index, string DeviceName, bool Primary, VirtualScreen Bounds);
}
