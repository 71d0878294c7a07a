namespace ZalroLia.Core.Transport;

public enum TransportStatus
{
    Stopped,
    Listening,
    Connecting,
    Connected,
    Reconnecting,
    Disconnected,
    Failed
}

/// <summary>How a transport failure is classified for the user (see PeerStatusUpdate.FromFailure).</summary>
public enum TransportFailureKind
{
    None,
    ConnectionFailed,
    IncompatibleProtocol,
    AuthenticationRejected
}

/// <summary>Whether a failure came from the listener or from one peer connection.</summary>
public enum TransportFailureOrigin
{
    None,
    Listener,
    Connection
}
