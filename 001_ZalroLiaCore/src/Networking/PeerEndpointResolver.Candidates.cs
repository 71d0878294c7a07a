using System.Net;
using System.Net.Sockets;
using ZalroLia.Core.Configuration;

namespace ZalroLia.Core.Networking;

public sealed partial class PeerEndpointResolver
{
    /// <summary>
    /// Addresses to try for a peer, best first and without repeats: the last authenticated
    /// address, unexpired discovery hints (newest first), the host and last known address when
    /// they are literal addresses, then DNS answers for the configured and the authenticated host
    /// names. With <paramref name="preferKnown"/> DNS is asked only when no address is known yet;
    /// the connect loop passes false on every fourth attempt to refresh stale names.
    /// </summary>
    internal async Task<IReadOnlyList<IPAddress>> GetCandidatesAsync(PeerSettings peer, bool preferKnown, CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(peer);
        var candidates = new List<IPAddress>();
        var names = new List<string>();
        void Add(IPAddress? address)
        {
            if (address is not null && !candidates.Contains(address)) candidates.Add(address);
        }
        lock (sync)
        {
            var state = GetState(peer);
            RemoveExpired(state);
            Add(state.Address);
            for (var i = state.Hints.Count - 1; i >= 0; i--) Add(state.Hints[i].Address);
            if (state.HostName is not null) names.Add(state.HostName);
        }
        if (!string.IsNullOrWhiteSpace(peer.Host))
        {
            var host = peer.Host.Trim();
            if (Parse(host) is { } literal) Add(literal);
            else names.Insert(0, host);
        }
        if (!string.IsNullOrWhiteSpace(peer.LastKnownAddress)) Add(Parse(peer.LastKnownAddress.Trim()));
        if (preferKnown && candidates.Count > 0) return candidates;
        foreach (var name in names.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            try
            {
                foreach (var address in await resolve(name, token).ConfigureAwait(false)) Add(Normalize(address));
            }
            catch (Exception exception) when (exception is SocketException or ArgumentException)
            {
                // An unresolvable name leaves the other candidates usable.
            }
        }
        return candidates;
    }
}
