using System.Reflection;

namespace ZalroLia.Windows.SystemIntegration;

internal static class ComError
{
    /// <summary>
    /// True when a COM call failed because the object is not there: HRESULT_FROM_WIN32 of
    /// ERROR_FILE_NOT_FOUND or ERROR_PATH_NOT_FOUND, as Task Scheduler reports a missing task.
    /// </summary>
    internal static bool IsMissing(Exception exception) =>
        exception is TargetInvocationException { InnerException: { } inner }
            ? IsMissing(inner)
            : exception.HResult is unchecked((int)0x80070002) or unchecked((int)0x80070003);
}
