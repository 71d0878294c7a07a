namespace ZalroLia.Windows.SystemIntegration;

internal readonly record struct DesktopValidationResult(
    int SessionId,
    int BeforeX,
    int BeforeY,
    int AfterX,
    int AfterY,
    string DesktopName,
    int Error)
{
    /// <summary>
    /// Stores -sessionId - 1, so session 0 becomes -1 and 5 becomes -6; coordinates are zeroed.
    /// </summary>
    internal static DesktopValidationResult Failed(int sessionId, string desktopName, int error)
        => new(
            -sessionId - 1,
            BeforeX: 0,
            BeforeY: 0,
            AfterX: 0,
            AfterY: 0,
            desktopName,
            error);
}
