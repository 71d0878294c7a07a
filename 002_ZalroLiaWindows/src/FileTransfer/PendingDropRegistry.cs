namespace ZalroLia.Windows.FileTransfer;

/// <summary>
/// The reviewed drop folder of each drag-derived transfer id, kept until the offer takes it, it is
/// removed, or the time to live passes.
/// </summary>
internal sealed class PendingDropRegistry(TimeSpan timeToLive)
{
    private readonly object sync = new();
    private readonly Dictionary<(Guid PeerId, Guid TransferId), (string Directory, long ExpiresAt)> entries = [];

    /// <summary>False while a live entry already holds the key.</summary>
    internal bool TryRegister(Guid peerId, Guid transferId, string directory)
    {
        lock (sync)
        {
            RemoveExpired();
            return entries.TryAdd((peerId, transferId), (directory, Environment.TickCount64 + (long)timeToLive.TotalMilliseconds));
        }
    }

    /// <summary>Consumes the entry.</summary>
    internal bool TryTake(Guid peerId, Guid transferId, out string directory)
    {
        lock (sync)
        {
            RemoveExpired();
            var taken = entries.Remove((peerId, transferId), out var entry);
            directory = entry.Directory;
            return taken;
        }
    }

    internal void Remove(Guid peerId, Guid transferId)
    {
        lock (sync) entries.Remove((peerId, transferId));
    }

    private void RemoveExpired()
    {
        var now = Environment.TickCount64;
        foreach (var key in entries.Where(pair => pair.Value.ExpiresAt <= now).Select(pair => pair.Key).ToArray()) entries.Remove(key);
    }
}
