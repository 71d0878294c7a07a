using ZalroLia.Core.Configuration;
using ZalroLia.Core.Protocol;

namespace ZalroLia.Core.Transport;

/// <summary>
/// The input channel as the input coordinator sees it. Events are raised on transport threads.
/// </summary>
public interface IMultiPeerInputTransport
{
    event Action<Guid, InputMessage>? MessageReceived;

    event Action<Guid>? PeerDisconnected;

    bool IsConnected(Guid peerId);

    long NextSequence();

    /// <summary>False when the peer has no session, the message is not allowed, or the queue is full.</summary>
    bool TrySendReliable(Guid peerId, InputMessage message);

    /// <summary>Replaces any pointer move still waiting to be sent to the peer.</summary>
    void SendMouseMoveLatest(Guid peerId, InputMessage message);

    /// <summary>The token of the peer's current paid session; Guid.Empty when there is none.</summary>
    Guid GetPaidSessionToken(Guid peerId);

    /// <summary>
    /// True when the message may be taken from the peer's current session: management frames always,
    /// others only while the session is paid. A non-empty licenseSession must also be that
    /// session's token.
    /// </summary>
    bool CanReceiveLicensedMessage(Guid peerId, InputMessage message, Guid licenseSession);

    /// <summary>Connected, paid, and the peer lets this device control it.</summary>
    bool CanSendInputToPeer(Guid peerId);

    /// <summary>Whether the peer's last capability frame granted the permission.</summary>
    bool HasRemotePermission(Guid peerId, PeerPermissions permission);

    bool SupportsAnchoredPointer(Guid peerId);

    /// <summary>Ends the peer's session if it is still the one with this token; it then reconnects.</summary>
    void AbortInputSession(Guid peerId, Guid session);
}
