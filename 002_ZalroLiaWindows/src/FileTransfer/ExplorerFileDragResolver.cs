/*
 * Finds the files and folders a user has selected in an Explorer window or on the Desktop.
 * GetSelectedPathsAsync hands the work to ShellStaRunner. GetSelectedPaths first uses
 * HasSupportedSourceContext to check that the captured or foreground root window belongs to an
 * explorer process. It then walks Shell.Application's window list through late-bound COM calls,
 * reading each window's selection with ReadSelectedPaths, and finally looks at the Desktop. A
 * match on the captured window wins at once; otherwise the foreground window's selection or a lone
 * selection is used. The COM objects it obtains are released in finally blocks through Release.
 */
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Automation;
using ZalroLia.Windows.Interop;

namespace ZalroLia.Windows.FileTransfer;

/// <summary>
/// Reads the selected paths from Explorer windows or the Desktop through Shell.Application.
/// Runs on the shared STA thread because Shell.Application is a single-threaded COM object
/// that must be created in the apartment that uses it.
/// </summary>
internal static class ExplorerFileDragResolver
{
    /// <summary>
    /// Arguments for FindWindowSW: the class value asks Shell.Application for the Desktop shell
    /// window, and the options value asks it to return a dispatch object rather than only a handle.
    /// </summary>
    private const int ShellWindowClassDesktop = 8;
    private const int FindWindowNeedsDispatch = 1;

    /// <summary>
    /// Asynchronously resolves files selected in Explorer or on the Desktop.
    /// </summary>
    internal static Task<IReadOnlyList<string>> GetSelectedPathsAsync(IntPtr preferredWindow = default, CancellationToken cancellationToken = default) =>
        ShellStaRunner.RunAsync(() => GetSelectedPaths(preferredWindow), cancellationToken);

    /// <summary>
    /// Works on the calling thread, so the caller must already be on the STA that ShellStaRunner
    /// provides. The result is empty when the source is not Explorer, the shell cannot be created,
    /// nothing is selected, or several selections leave no clear choice.
    /// </summary>
    internal static IReadOnlyList<string> GetSelectedPaths(IntPtr preferredWindow = default)
    {
        // Hotkeys can make the ZalroLia window active. Keep the window captured when
        // the drag started; select it directly when Windows still exposes its identity.
        var foregroundWindow = RootWindow(NativeMethods.GetForegroundWindow());
        // Both handles are reduced to root windows so they compare equal to the rooted HWND of
        // each shell window; a zero handle stays zero.
        preferredWindow = RootWindow(preferredWindow);
        // A non-zero captured window is the only one checked, even when the foreground window is
        // Explorer.
        if (!HasSupportedSourceContext(
                preferredWindow,
                foregroundWindow,
                IsSupportedSourceWindow))
            return [];

        // foregroundPaths holds the selection of the window matching the foreground.
        // soleSelectionPaths keeps the last non-empty selection seen, and distinctSelectionCount
        // counts non-empty selections so the lone one is used only when the count is exactly 1.
        IReadOnlyList<string>? foregroundPaths = null;
        IReadOnlyList<string>? soleSelectionPaths = null;
        var distinctSelectionCount = 0;

        object? shell = null;
        object? windows = null;
        try
        {
            // The Shell.Application ProgID is looked up at run time; if it is not registered or
            // creation yields null, nothing can be read.
            var shellType = Type.GetTypeFromProgID("Shell.Application");
            if (shellType is null || Activator.CreateInstance(shellType) is not { } shellInstance)
            {
                return [];
            }

            shell = shellInstance;
            windows = shellType.InvokeMember(
                "Windows",
                BindingFlags.InvokeMethod,
                null,
                shell,
                null);
            if (windows is null)
                return [];

            // Late binding returns Count as an object, so it is converted before driving the loop.
            var count = Convert.ToInt32(windows.GetType().InvokeMember(
                "Count",
                BindingFlags.GetProperty,
                null,
                windows,
                null));
            for (var index = 0; index < count; index++)
            {
                object? window = null;
                object? document = null;
                try
                {
                    window = windows.GetType().InvokeMember(
                        "Item",
                        BindingFlags.InvokeMethod,
                        null,
                        windows,
                        [index]);
                    if (window is null)
                        continue;

                    // Convert.ToInt64 accepts whatever integer type the late-bound HWND property
                    // yields before it becomes an IntPtr, and the handle is rooted to match the
                    // values compared below.
                    var windowHandle = RootWindow(new IntPtr(Convert.ToInt64(
                        window.GetType().InvokeMember(
                            "HWND",
                            BindingFlags.GetProperty,
                            null,
                            window,
                            null))));
                    document = window.GetType().InvokeMember(
                        "Document",
                        BindingFlags.GetProperty,
                        null,
                        window,
                        null);
                    // A window without a Document is treated as having an empty selection and is
                    // skipped.
                    IReadOnlyList<string> selectedPaths = document is null
                        ? Array.Empty<string>()
                        : ReadSelectedPaths(document);
                    if (selectedPaths.Count == 0)
                        continue;

                    // The zero guard stops a shell window whose handle roots to zero from matching
                    // an absent capture. A match returns at once, skipping later windows and the
                    // Desktop.
                    if (windowHandle == preferredWindow && preferredWindow != 0)
                        return selectedPaths;
                    // The loop keeps going after a foreground match, so if two shell windows share
                    // that root, the later one's selection is kept.
                    if (windowHandle == foregroundWindow)
                        foregroundPaths = selectedPaths;
                    soleSelectionPaths = selectedPaths;
                    distinctSelectionCount++;
                }
                catch (Exception exception) when (exception is COMException or TargetInvocationException { InnerException: COMException })
                {
                    // Explorer windows can disappear while Shell.Application walks its list. Late
                    // binding hands that failure on wrapped in a TargetInvocationException.
                }
                finally
                {
                    // Runs on every path out of the iteration, including continue and the early
                    // return.
                    Release(document);
                    Release(window);
                }
            }

            // The Desktop is consulted only when the captured or foreground window belongs to
            // explorer. A COM failure inside this block falls to the outer catch, and the final
            // return still uses the selections gathered so far.
            if (IsExplorerProcess(preferredWindow) || IsExplorerProcess(foregroundWindow))
            {
                object? desktop = null;
                object? desktopDocument = null;
                try
                {
                    var desktopHandle = 0;
                    // FindWindowSW is called through dynamic so desktopHandle can be passed by ref
                    // and receive the Desktop's handle.
                    desktop = ((dynamic)windows).FindWindowSW(
                        0,
                        0,
                        ShellWindowClassDesktop,
                        ref desktopHandle,
                        FindWindowNeedsDispatch);
                    if (desktop is not null)
                    {
                        desktopDocument = desktop.GetType().InvokeMember(
                            "Document",
                            BindingFlags.GetProperty,
                            null,
                            desktop,
                            null);
                        if (desktopDocument is not null)
                        {
                            var selectedPaths = ReadSelectedPaths(desktopDocument);
                            var desktopWindow = RootWindow(desktopHandle);
                            // The Desktop's selection is returned at once when either window is a
                            // Desktop host class or equals the Desktop's root handle.
                            if (selectedPaths.Count > 0 &&
                                (IsDesktopWindow(preferredWindow) ||
                                 desktopWindow == preferredWindow ||
                                 IsDesktopWindow(foregroundWindow) ||
                                 desktopWindow == foregroundWindow))
                            {
                                return selectedPaths;
                            }

                            // Otherwise it counts as one more selection, so a Desktop selection
                            // plus one Explorer selection gives a count of 2 and an empty result.
                            if (selectedPaths.Count > 0)
                            {
                                soleSelectionPaths = selectedPaths;
                                distinctSelectionCount++;
                            }
                        }
                    }
                }
                finally
                {
                    Release(desktopDocument);
                    Release(desktop);
                }
            }
        }
        catch (Exception exception) when (exception is COMException or TargetInvocationException { InnerException: COMException })
        {
            // Another shell implementation may be active.
        }
        finally
        {
            // Released even when a COM exception was swallowed above.
            Release(windows);
            Release(shell);
        }

        // The foreground window's selection wins; otherwise only a single selection is
        // used. Ambiguity aborts.
        return foregroundPaths ?? (distinctSelectionCount == 1 ? soleSelectionPaths! : []);
    }

    /// <summary>
    /// Calls SelectedItems() on a shell view document and reads each item's Path. Only existing
    /// files and directories are kept, as full paths, and case-insensitive duplicates are removed.
    /// COM exceptions are not caught here; they reach the caller's handler.
    /// </summary>
    private static IReadOnlyList<string> ReadSelectedPaths(object document)
    {
        object? selectedItems = null;
        try
        {
            selectedItems = document.GetType().InvokeMember(
                "SelectedItems",
                BindingFlags.InvokeMethod,
                null,
                document,
                null);
            if (selectedItems is null)
                return Array.Empty<string>();

            var count = Convert.ToInt32(selectedItems.GetType().InvokeMember(
                "Count",
                BindingFlags.GetProperty,
                null,
                selectedItems,
                null));
            var paths = new List<string>(count);
            for (var index = 0; index < count; index++)
            {
                object? item = null;
                try
                {
                    item = selectedItems.GetType().InvokeMember(
                        "Item",
                        BindingFlags.InvokeMethod,
                        null,
                        selectedItems,
                        [index]);
                    // Null items and items whose Path is not a non-blank string are skipped.
                    if (item?.GetType().InvokeMember(
                            "Path",
                            BindingFlags.GetProperty,
                            null,
                            item,
                            null) is not string path ||
                        string.IsNullOrWhiteSpace(path))
                    {
                        continue;
                    }

                    // Files and directories are explicit selections. Desktop icons also
                    // surface virtual entries, which cannot be opened for reading.
                    if (File.Exists(path) || Directory.Exists(path))
                        paths.Add(Path.GetFullPath(path));
                }
                finally
                {
                    Release(item);
                }
            }

            // Distinct keeps the first spelling, so "C:\A\x.txt" and "c:\a\X.TXT" yield one entry.
            return paths.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        }
        finally
        {
            Release(selectedItems);
        }
    }

    /// <summary>
    /// GetWindowThreadProcessId returns 0 for a handle it cannot resolve, which covers a zero
    /// handle. A process that has exited, or a process id beyond int range (the checked cast
    /// throws), falls into the catch and gives false.
    /// </summary>
    private static bool IsExplorerProcess(IntPtr window)
    {
        if (NativeMethods.GetWindowThreadProcessId(window, out var processId) == 0)
            return false;

        try
        {
            using var process = Process.GetProcessById(checked((int)processId));
            return string.Equals(process.ProcessName, "explorer", StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Roots the handle first, so a child window of Explorer also qualifies.
    /// </summary>
    internal static bool IsSupportedSourceWindow(IntPtr window) =>
        IsExplorerProcess(RootWindow(window));

    /// <summary>
    /// With preferred 0 and foreground 0 the result is false; with preferred 0 and foreground F it
    /// is isSupportedSource(F); with preferred P it is isSupportedSource(P) whatever the foreground
    /// is.
    /// </summary>
    internal static bool HasSupportedSourceContext(
        IntPtr preferredWindow,
        IntPtr foreground,
        Func<IntPtr, bool> isSupportedSource)
    {
        // Zero means no retained drag context, so the current foreground is used
        // instead. A valid capture remains exclusive.
        return preferredWindow == 0
            ? foreground != 0 && isSupportedSource(foreground)
            : isSupportedSource(preferredWindow);
    }

    /// <summary>
    /// GetAncestor with GA_ROOT gives the top-level window; when it returns zero, the handle itself
    /// is used.
    /// </summary>
    private static IntPtr RootWindow(IntPtr window)
    {
        if (window == IntPtr.Zero)
            return IntPtr.Zero;
        var root = NativeMethods.GetAncestor(window, NativeMethods.GA_ROOT);
        return root == IntPtr.Zero ? window : root;
    }

    private static bool IsDesktopWindow(IntPtr window)
    {
        if (window == IntPtr.Zero)
            return false;
        // Class names longer than the 64-character buffer are truncated. The comparison with the
        // Desktop host classes is exact and case-sensitive.
        var className = new char[64];
        var length = NativeMethods.GetClassName(window, className, className.Length);
        return length > 0 && new string(className, 0, length) is "WorkerW" or "Progman";
    }

    /// <summary>
    /// FinalReleaseComObject drops every reference held by the runtime wrapper, so the object must
    /// not be used afterwards; values that are not COM objects are ignored.
    /// </summary>
    private static void Release(object? value)
    {
        if (value is not null && Marshal.IsComObject(value))
            Marshal.FinalReleaseComObject(value);
    }
}
