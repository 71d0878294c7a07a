using System.Runtime.InteropServices;
using ZalroLia.Windows.Interop;

namespace ZalroLia.Windows.Input;

/// <summary>
/// Tells whether input currently goes to the secure desktop (Winlogon: lock screen, UAC prompt,
/// Ctrl+Alt+Del), where this process cannot inject and the lock-screen agent must.
/// </summary>
internal static class DesktopContext
{
    private const int ErrorAccessDenied = 5;
    private static volatile bool sessionLocked;

    /// <summary>Reads the state once at start-up; session switch events keep it current afterwards.</summary>
    internal static void InitializeSessionState() => sessionLocked = IsSecureInputDesktop();

    internal static void SetSessionLocked(bool locked) => sessionLocked = locked;

    /// <summary>
    /// A readable desktop name decides. A user process is refused the Winlogon desktop, so access
    /// denied also means secure; any other failure falls back to the session lock state.
    /// </summary>
    internal static bool IsSecureInputDesktop()
    {
        nint desktop = NativeMethods.OpenInputDesktop(0, false, NativeMethods.DesktopReadObjects);
        if (desktop == 0)
            return Marshal.GetLastWin32Error() == ErrorAccessDenied || sessionLocked;
        try
        {
            var name = new char[64];
            if (!NativeMethods.GetUserObjectInformation(desktop, NativeMethods.UoiName, name, name.Length * 2, out _))
                return sessionLocked;
            return string.Equals(new string(name).TrimEnd('\0'), "Winlogon", StringComparison.OrdinalIgnoreCase);
        }
        finally
        {
            NativeMethods.CloseDesktop(desktop);
        }
    }
}
