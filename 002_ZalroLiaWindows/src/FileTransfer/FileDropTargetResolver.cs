/*
 * Turns a normalized drop point into a target directory. Resolve maps 0–65535 on each axis to a
 * virtual-screen pixel and finds the root window under it. If that window is an Explorer window
 * listed by Shell.Application, it takes the window's folder and, through UI Automation, any
 * subfolder under the point; otherwise it tries the Desktop. The result is null when nothing
 * matches or one of the listed exceptions occurs. ResolveAsync runs the work on ShellStaRunner.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using ZalroLia.Windows.Interop;

namespace ZalroLia.Windows.FileTransfer;

/// <summary>Resolves the normalized drop point to Explorer's hovered directory.</summary>
internal static class FileDropTargetResolver
{
    private const int ShellWindowClassDesktop = 8;
    private const int FindWindowNeedsDispatch = 1;

    internal static Task<string?> ResolveAsync(
        int normalizedX,
        int normalizedY,
        CancellationToken cancellationToken = default) =>
        ShellStaRunner.RunAsync(() => Resolve(normalizedX, normalizedY), cancellationToken);

    internal static string? Resolve(int normalizedX, int normalizedY)
    {
        // MOUSEEVENTF_VIRTUALDESK addresses virtual-screen metrics, including monitors
        // left of or above the primary screen whose coordinates are negative.
        var virtualLeft = NativeMethods.GetSystemMetrics(NativeMethods.SM_XVIRTUALSCREEN);
        var virtualTop = NativeMethods.GetSystemMetrics(NativeMethods.SM_YVIRTUALSCREEN);
        // Max(1, …) keeps width - 1 and height - 1 from going negative if a metric comes back as
        // 0.
        var virtualWidth = Math.Max(1, NativeMethods.GetSystemMetrics(NativeMethods.SM_CXVIRTUALSCREEN));
        var virtualHeight = Math.Max(1, NativeMethods.GetSystemMetrics(NativeMethods.SM_CYVIRTUALSCREEN));

        // Inputs are clamped first. Example: left -1920 and width 3840 map 0 to -1920 and 65535 to
        // -1920 + 3839 = 1919.
        var x = virtualLeft + (int)Math.Round(
            Math.Clamp(normalizedX, 0, 65_535) / 65_535d * (virtualWidth - 1));
        var y = virtualTop + (int)Math.Round(
            Math.Clamp(normalizedY, 0, 65_535) / 65_535d * (virtualHeight - 1));
        // WindowFromPoint can return a child control, so the root window is taken for the
        // comparison with shell windows.
        var window = NativeMethods.GetAncestor(
            NativeMethods.WindowFromPoint(new NativeMethods.POINT(x, y)),
            NativeMethods.GA_ROOT);
        if (window == IntPtr.Zero)
            return null;

        // Shell.Application must be created in the consuming STA.
        object? shell = null;
        object? windows = null;
        try
        {
            var shellType = Type.GetTypeFromProgID("Shell.Application");
            if (shellType is null || Activator.CreateInstance(shellType) is not { } shellInstance)
            {
                return null;
            }

            shell = shellInstance;
            windows = shellType.InvokeMember(
                "Windows",
                System.Reflection.BindingFlags.InvokeMethod,
                null,
                shell,
                null);
            if (windows is null)
                return null;

            var count = Convert.ToInt32(windows.GetType().InvokeMember(
                "Count",
                System.Reflection.BindingFlags.GetProperty,
                null,
                windows,
                null));
            for (var index = 0; index < count; index++)
            {
                object? item = null;
                object? document = null;
                try
                {
                    item = windows.GetType().InvokeMember(
                        "Item",
                        System.Reflection.BindingFlags.InvokeMethod,
                        null,
                        windows,
                        [index]);
                    if (item is null)
                        continue;
                    var itemWindow = new IntPtr(Convert.ToInt64(item.GetType().InvokeMember(
                        "HWND",
                        System.Reflection.BindingFlags.GetProperty,
                        null,
                        item,
                        null)));
                    // The shell window's HWND is compared as is with the root window under the
                    // point.
                    if (itemWindow != window)
                        continue;

                    document = item.GetType().InvokeMember(
                        "Document",
                        System.Reflection.BindingFlags.GetProperty,
                        null,
                        item,
                        null);
                    // When the folder cannot be read, parent is null, ResolveHoveredFolder also
                    // returns null, and the method returns null without trying the Desktop.
                    var parent = GetFolderPath(document);
                    // Returning from inside the try still runs the finally that releases this
                    // window and document.
                    return ResolveHoveredFolder(parent, x, y) ?? parent;
                }
                finally
                {
                    Release(document);
                    Release(item);
                }
            }

            // Reached only when no listed shell window is the window under the point.
            return ResolveDesktopFolder(windows, window, x, y);
        }
        catch (Exception exception) when (
            exception is COMException or
            System.Windows.Automation.ElementNotAvailableException or
            InvalidOperationException or
            IOException or
            UnauthorizedAccessException or
            System.Reflection.TargetInvocationException)
        {
            // Any of these failures, including a TargetInvocationException with any inner
            // exception, yields no target.
            return null;
        }
        finally
        {
            Release(windows);
            Release(shell);
        }
    }

    /// <summary>
    /// Used only when the Desktop shell window's root equals the root under the point. It first
    /// tries a folder icon in the user's Desktop directory, then one in the common Desktop
    /// directory, and falls back to the user's Desktop directory. Exceptions pass up to Resolve's
    /// handler.
    /// </summary>
    private static string? ResolveDesktopFolder(
        object windows,
        IntPtr root,
        int x,
        int y)
    {
        object? item = null;
        object? document = null;
        try
        {
            var desktopHandle = 0;
            item = ((dynamic)windows).FindWindowSW(
                0,
                0,
                ShellWindowClassDesktop,
                ref desktopHandle,
                FindWindowNeedsDispatch);
            // desktopHandle was filled by FindWindowSW; a Desktop living under a different root
            // means the point is elsewhere.
            if (item is null ||
                NativeMethods.GetAncestor(new IntPtr(desktopHandle), NativeMethods.GA_ROOT) != root)
            {
                return null;
            }

            document = item.GetType().InvokeMember(
                "Document",
                System.Reflection.BindingFlags.GetProperty,
                null,
                item,
                null);
            var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            var hovered = ResolveHoveredFolder(desktop, x, y);
            // Example: hovering a folder named Reports that exists only on the common Desktop
            // fails the first lookup, succeeds in the second and returns that path.
            return hovered ??
                   ResolveHoveredFolder(
                       Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory),
                       x,
                       y) ?? desktop;
        }
        finally
        {
            Release(document);
            Release(item);
        }
    }

    /// <summary>
    /// Follows Document.Folder.Self.Path. A path is returned, in full form, only when it names an
    /// existing directory, so folders whose Path is not a directory give null.
    /// </summary>
    private static string? GetFolderPath(object? document)
    {
        if (document is null)
            return null;

        object? folder = null;
        object? folderItem = null;
        try
        {
            folder = document.GetType().InvokeMember(
                "Folder",
                System.Reflection.BindingFlags.GetProperty,
                null,
                document,
                null);
            if (folder is null)
                return null;

            folderItem = folder.GetType().InvokeMember(
                "Self",
                System.Reflection.BindingFlags.GetProperty,
                null,
                folder,
                null);
            return folderItem?.GetType().InvokeMember(
                "Path",
                System.Reflection.BindingFlags.GetProperty,
                null,
                folderItem,
                null) is string path && !string.IsNullOrWhiteSpace(path) && Directory.Exists(path)
                    ? Path.GetFullPath(path)
                    : null;
        }
        finally
        {
            Release(folderItem);
            Release(folder);
        }
    }

    /// <summary>
    /// Starting from the element under the point, up to eight elements are tried, moving to each
    /// one's parent in the control view. Example: over the text of an item named Photos,
    /// parent\Photos is returned if that directory exists; otherwise its parent element's name is
    /// tried next. A missing parent directory returns null before any automation call.
    /// </summary>
    private static string? ResolveHoveredFolder(string? parent, int x, int y)
    {
        // Accessibility exposes the visible item under the cursor; walk up from it until
        // a name matches a folder inside the parent.
        if (string.IsNullOrWhiteSpace(parent) || !Directory.Exists(parent))
            return null;
        var element = AutomationElement.FromPoint(new Point(x, y));
        for (var depth = 0; element is not null && depth < 8; depth++)
        {
            var name = element.Current.Name;
            if (!string.IsNullOrWhiteSpace(name))
            {
                var path = Path.Combine(parent, name);
                if (Directory.Exists(path))
                    return Path.GetFullPath(path);
            }
            element = TreeWalker.ControlViewWalker.GetParent(element);
        }

        return null;
    }

    /// <summary>
    /// Drops every wrapper reference to a COM object; non-COM values are ignored.
    /// </summary>
    private static void Release(object? value)
    {
        if (value is not null && Marshal.IsComObject(value))
            Marshal.FinalReleaseComObject(value);
    }
}
