namespace ZalroLia.Windows.FileTransfer;

/// <summary>
/// A file offer waiting for the user's consent. Files holds at most the first 8 relative paths;
/// FileCount and DirectoryCount count the whole offer.
/// </summary>
internal sealed record IncomingFileOffer(
    Guid TransferId,
    Guid PeerId,
    string PeerDisplayName,
    string DisplayName,
    long TotalBytes,
    int FileCount,
    int DirectoryCount,
    IReadOnlyList<string> Files,
    string? DropTarget,
    Guid LicenseSession,
    Guid RemoteDeviceId,
    string CertificateFingerprint);
