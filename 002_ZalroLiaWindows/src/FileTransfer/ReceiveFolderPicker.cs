/*
 * Shows the Windows folder-selection dialog modally over a WPF window and returns the chosen
 * file-system path. It returns null when the user or the token cancels. Cancellation is posted
 * back to the owner's dispatcher, where Close ends the modal loop that Show is running.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;

namespace ZalroLia.Windows.FileTransfer;

/// <summary>Shows the native Vista-style folder picker, owned by a WPF window on its UI thread.</summary>
internal static class ReceiveFolderPicker
{
    /// <summary>
    /// Members are dispatched by position in native vtable order. Removing or reordering any of
    /// them, even unused ones, would send later calls to the wrong slot.
    /// </summary>
    [Guid("42F85136-DB7E-439C-85F1-E4075D135FC8")]
    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IFileDialog
    {
        /// <summary>
        /// PreserveSig keeps Show's HRESULT as a return value, so a cancel can be detected without
        /// an exception.
        /// </summary>
        [PreserveSig] int Show(IntPtr owner);
        void SetFileTypes(uint count, IntPtr types);
        void SetFileTypeIndex(uint index);
        void GetFileTypeIndex(out uint index);
        void Advise(IntPtr events, out uint cookie);
        void Unadvise(uint cookie);
        void SetOptions(uint options);
        void GetOptions(out uint options);
        void SetDefaultFolder(IShellItem folder);
        void SetFolder(IShellItem folder);
        void GetFolder(out IShellItem folder);
        void GetCurrentSelection(out IShellItem item);
        void SetFileName([MarshalAs(UnmanagedType.LPWStr)] string name);
        void GetFileName([MarshalAs(UnmanagedType.LPWStr)] out string name);
        void SetTitle([MarshalAs(UnmanagedType.LPWStr)] string title);
        void SetOkButtonLabel([MarshalAs(UnmanagedType.LPWStr)] string label);
        void SetFileNameLabel([MarshalAs(UnmanagedType.LPWStr)] string label);
        void GetResult(out IShellItem item);
        void AddPlace(IShellItem item, uint placement);
        void SetDefaultExtension([MarshalAs(UnmanagedType.LPWStr)] string extension);
        [PreserveSig] int Close(int result);
        void SetClientGuid(ref Guid client);
        void ClearClientData();
        void SetFilter(IntPtr filter);
    }

    [Guid("43826D1E-E718-42EE-BC55-A1E261C37BFE")]
    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellItem
    {
        void BindToHandler(IntPtr context, ref Guid handler, ref Guid interfaceId, out IntPtr result);
        void GetParent(out IShellItem parent);
        void GetDisplayName(uint kind, out IntPtr name);
        void GetAttributes(uint mask, out uint attributes);
        void Compare(IShellItem other, uint hints, out int order);
    }

    internal static string? Choose(Window owner, CancellationToken cancellationToken)
    {
        // Must be called on the owner's UI thread, because the dialog is shown modally over that
        // window's handle.
        owner.Dispatcher.VerifyAccess();
        cancellationToken.ThrowIfCancellationRequested();
        const int Cancelled = unchecked((int)0x800704C7);
        var clsid = new Guid("DC1C5A9C-E88A-4DDE-A5A1-60F82A20AEF7");
        // throwOnError makes an unknown class fail here instead of returning null.
        object raw = Activator.CreateInstance(Type.GetTypeFromCLSID(clsid, throwOnError: true))!;
        var dialog = (IFileDialog)raw;
        bool released = false;
        try
        {
            const uint PickFolders = 0x0020;
            const uint FileSystemOnly = 0x0040;
            const uint PathMustExist = 0x0800;   // FOS_PATHMUSTEXIST
            const uint FileMustExist = 0x1000;   // FOS_FILEMUSTEXIST
            const uint DontAddToRecent = 0x02000000;   // FOS_DONTADDTORECENT
            dialog.SetOptions(PickFolders | FileSystemOnly | PathMustExist | FileMustExist | DontAddToRecent);
            dialog.SetTitle("选择本次接收保存目录");
            dialog.SetOkButtonLabel("选择此目录");
            // The callback may fire on any thread, so it posts to the UI thread. Show's modal loop
            // processes that posted work, and Close then makes Show return the Cancelled code.
            using var cancellation = cancellationToken.Register(() =>
            {
                if (owner.Dispatcher.HasShutdownStarted) return;
                owner.Dispatcher.BeginInvoke(DispatcherPriority.Send, () =>
                {
                    // If the posted work runs after the method has finished, released is true and
                    // the released COM object is not touched.
                    if (!released) dialog.Close(Cancelled);
                });
            });
            // Checked again after registering, to catch a cancel that arrived between the first
            // check and the registration.
            cancellationToken.ThrowIfCancellationRequested();
            var hwnd = new WindowInteropHelper(owner).Handle;
            int result = dialog.Show(hwnd);
            // A cancelled token wins even if the user picked a folder. Other failure HRESULTs
            // throw, and success passes through.
            if (result == Cancelled || cancellationToken.IsCancellationRequested) return null;
            Marshal.ThrowExceptionForHR(result);
            dialog.GetResult(out var item);
            try
            {
                const uint SIGDN_FILESYSPATH = 0x80058000;
                // The shell allocates the path string, so it must be freed with FreeCoTaskMem
                // after it is copied.
                item.GetDisplayName(SIGDN_FILESYSPATH, out var pathPtr);
                try { return Marshal.PtrToStringUni(pathPtr); }
                finally { Marshal.FreeCoTaskMem(pathPtr); }
            }
            finally { Marshal.ReleaseComObject(item); }
        }
        finally
        {
            released = true;  // lifetime concluded; Cancellation can no longer race COM.
            Marshal.ReleaseComObject(raw);
        }
    }
}
