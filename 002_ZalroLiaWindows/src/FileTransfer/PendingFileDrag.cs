namespace ZalroLia.Windows.FileTransfer;

/// <summary>
/// An outgoing drag of files across the screen edge, from the start of the drag until the peer
/// reports its drop ready: the peer, the drag generation and the files read from Explorer.
/// </summary>
internal sealed record PendingFileDrag(Guid PeerId, int Generation, IReadOnlyList<string> Paths);
