namespace ZalroLia.Windows.FileTransfer;

// Temporary stand-ins for issue 12's types, shaped as FileTransferController uses them.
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

internal sealed record FileTransferStatus(
    Guid TransferId,
    Guid PeerId,
    FileTransferPhase Phase,
    long TransferredBytes,
    long TotalBytes,
    string Description,
    FileTransferPurpose Purpose);

internal enum FileTransferPhase
{
    WaitingForReceiver,
    Sending,
    Verifying,
    Receiving,
    Completed,
    Cancelled,
    Rejected,
    Failed
}

internal enum FileTransferPurpose
{
    Direct,
    ClipboardPull
}
