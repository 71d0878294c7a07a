namespace ZalroLia.Windows.FileTransfer;

/// <summary>
/// Tracks successful release choices per peer, session and transfer.
/// A bounded FIFO retains duplicate protection without indefinite metadata.
/// </summary>
internal sealed class FileReceiveConsentLedger
{
    /// <summary>
    /// The 257th distinct entry evicts the oldest, after which Contains reports false for it.
    /// </summary>
    private const int Capacity = 256;
    private readonly object sync = new();
    private readonly HashSet<(Guid Peer, Guid Session, Guid Transfer)> entries = [];
    private readonly Queue<(Guid Peer, Guid Session, Guid Transfer)> order = new();

    internal bool Contains(Guid peer, Guid session, Guid transfer)
    {
        lock (sync)
            return entries.Contains((peer, session, transfer));
    }

    internal void Remember(Guid peer, Guid session, Guid transfer)
    {
        lock (sync)
        {
            var entry = (peer, session, transfer);
            // A repeated entry is not re-enqueued, so remembering it again does not delay its
            // eviction.
            if (!entries.Add(entry))
                return;
            order.Enqueue(entry);
            while (order.Count > Capacity)
                entries.Remove(order.Dequeue());
        }
    }
}
