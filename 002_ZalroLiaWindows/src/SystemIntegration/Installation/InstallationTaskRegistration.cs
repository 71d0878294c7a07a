using System.IO;
using System.Runtime.InteropServices;

namespace ZalroLia.Windows.SystemIntegration.Installation;

internal static class InstallationTaskRegistration
{
    private const int AccessDenied = unchecked((int)0x80070005);

    /// <summary>
    /// Runs a Task Scheduler registration and turns its COM errors into the exception kinds the
    /// installation steps handle.
    /// </summary>
    internal static object Execute(Func<object> register)
    {
        try { return register(); }
        catch (COMException exception) when (exception.HResult == AccessDenied)
        { throw new UnauthorizedAccessException("无权登记开机任务：" + exception.Message, exception); }
        catch (COMException exception)
        { throw new IOException($"开机任务登记失败（0x{exception.HResult:X8}）：{exception.Message}", exception); }
    }
}
