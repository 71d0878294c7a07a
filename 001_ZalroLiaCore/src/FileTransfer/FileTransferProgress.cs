namespace ZalroLia.Core.FileTransfer;

/// <summary>How far one transfer has come, counting the chunks the receiver already holds.</summary>
public readonly record struct FileTransferProgress(
    Guid TransferId,
    long TransferredBytes,
    long TotalBytes,
    int TransferredChunks,
    int TotalChunks);
