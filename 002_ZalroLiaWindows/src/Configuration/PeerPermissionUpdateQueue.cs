/*
 * Tracks pending permission changes per peer so that overlapping requests can only narrow a peer's
 * permissions until the newest one finishes. Record gives each request a rising version number and
 * an effective set equal to its base ANDed with the requested set. Complete and IsLatest compare
 * versions, so finishing an older request never clears a newer pending entry.
 */
using ZalroLia.Core.Configuration;

namespace ZalroLia.Windows.Configuration;

internal sealed class PeerPermissionUpdateQueue
{
    private readonly Dictionary<Guid, Update> pending = [];
    private long version;

    internal readonly record struct Update(Guid PeerId, long Version, PeerPermissions Requested, PeerPermissions Effective);

    internal Update Record(Guid peerId, PeerPermissions persisted, PeerPermissions requested)
    {
        // Requests chain on the pending effective value. With Read|Write persisted, a request for
        // Read gives Read. A later request for Read|Write while the first is pending still gives
        // Read.
        var basePermissions = pending.TryGetValue(peerId, out var earlier) ? earlier.Effective : persisted;
        var update = new Update(peerId, ++version, requested, basePermissions & requested);
        pending[peerId] = update;
        return update;
    }

    internal bool IsLatest(Update update)
        => pending.TryGetValue(update.PeerId, out var latest) && latest.Version == update.Version;

    internal PeerPermissions EffectiveFor(Guid peerId, PeerPermissions persisted)
    {
        // Even with a request pending, the result never exceeds the persisted permissions.
        return pending.TryGetValue(peerId, out var update) ? update.Effective & persisted : persisted;
    }

    internal PeerPermissions Complete(Update update, PeerPermissions persisted, bool succeeded)
    {
        if (!pending.TryGetValue(update.PeerId, out var latest))
            return persisted;
        // An older request finished after a newer one was recorded. The newer entry stays pending
        // and is narrowed by the now-persisted value.
        if (latest.Version != update.Version)
        {
            var reduced = latest with { Effective = latest.Effective & persisted };
            pending[update.PeerId] = reduced;
            return reduced.Effective;
        }

        pending.Remove(update.PeerId);
        // On success the caller gets the full requested set rather than the narrowed effective
        // one.
        return succeeded ? update.Requested : persisted;
    }
}
