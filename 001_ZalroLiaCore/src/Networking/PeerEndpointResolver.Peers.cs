using ZalroLia.Core.Configuration;

namespace ZalroLia.Core.Networking;

/// <summary>Look-ups and changes by peer id, for a peer that has an authenticated endpoint.</summary>
public sealed partial class PeerEndpointResolver
{
    public AuthenticatedPeerEndpoint? Find(Guid peerId)
    {
        lock (sync)
        {
            foreach (var (key, state) in states)
            {
                if (state.PeerId == peerId && state.Address is { } address)
                    return new(peerId, key.DeviceId, key.Fingerprint, state.HostName, address, state.Port);
            }
            return null;
        }
    }

    /// <summary>Records the port the peer's authenticated endpoint is now reached on.</summary>
    public void SetPort(Guid peerId, int port)
    {
        lock (sync)
        {
            if (FindState(peerId) is { } state) state.Port = port;
        }
    }

    /// <summary>
    /// Moves the authenticated endpoint to a new port. False when the peer has none or it already
    /// stands on that port; after an address change the authenticated address is then stale, and
    /// the caller marks it failed (see MarkFailed).
    /// </summary>
    public bool TrySetPortAndAuthenticate(Guid peerId, int port)
    {
        lock (sync)
        {
            if (FindState(peerId) is not { } state || state.Port == port) return false;
            state.Port = port;
            return true;
        }
    }

    /// <summary>
    /// Drops the peer's authenticated address, so it is no longer offered first, and wakes the
    /// connect loop to try the candidates again.
    /// </summary>
    public void MarkFailed(Guid peerId)
    {
        lock (sync)
        {
            if (FindState(peerId) is not { } state) return;
            state.Address = null;
            SignalChanged(state);
        }
    }

    EndpointState? FindState(Guid peerId) =>
        states.Values.FirstOrDefault(state => state.PeerId == peerId && state.Address is not null);
}
