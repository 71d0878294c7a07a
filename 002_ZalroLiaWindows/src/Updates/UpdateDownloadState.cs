namespace ZalroLia.Windows.Updates;

/// <summary>
/// Immutable update-download progress state consumed by the front form.
/// </summary>
internal sealed record UpdateDownloadState(
    string Message = "",
    bool Downloading = false,
    bool Installing = false,
    long ReceivedBytes = 0,
    long TotalBytes = 0,
    bool Ready = false,
    bool Started = false);
