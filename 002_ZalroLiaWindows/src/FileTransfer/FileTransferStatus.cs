namespace ZalroLia.Windows.FileTransfer;

/// <summary>One progress or outcome report of a transfer, in either direction.</summary>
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
    Failed,
    Discarded
}

internal enum FileTransferPurpose
{
    /// <summary>Files sent on purpose: a button, a drop or a drag across the screen edge.</summary>
    Direct,
    /// <summary>Files pulled by a paste on the peer.</summary>
    ClipboardPull
}
