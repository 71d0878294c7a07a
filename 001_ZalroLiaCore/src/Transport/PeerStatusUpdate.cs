/*
 * Reports a status change for one peer, or for none when PeerId is null, with readable text and
 * failure details; FromFailure fills these details from an exception's type and its chain of inner
 * exceptions.
 */
using System.IO;
using System.Net.Sockets;
using System.Security.Authentication;
using ZalroLia.Core.Protocol;

namespace ZalroLia.Core.Transport;

public readonly record struct PeerStatusUpdate(
    Guid? PeerId,
    TransportStatus Status,
    string Description)
{
    public TransportFailureKind FailureKind { get; init; } =
        TransportFailureKind.None;

    public TransportFailureOrigin FailureOrigin { get; init; } =
        TransportFailureOrigin.None;

    public int? SocketErrorCode { get; init; }

    public string? ExceptionCategory { get; init; }

    public static PeerStatusUpdate FromFailure(
        Guid? peerId,
        TransportStatus status,
        Exception exception,
        string prefix = "",
        string suffix = "") =>
        new(peerId, status, $"{prefix}{exception.Message}{suffix}")
        {
            FailureKind = exception is ProtocolVersionMismatchException
                ? TransportFailureKind.IncompatibleProtocol
                : exception is AuthenticationException
                    ? TransportFailureKind.AuthenticationRejected
                    : TransportFailureKind.ConnectionFailed,
            SocketErrorCode = FindSocketError(exception),
            ExceptionCategory = exception switch
            {
                ProtocolVersionMismatchException => "ProtocolMismatch",
                AuthenticationException => "Authentication",
                SocketException => "Socket",
                IOException => "IO",
                OperationCanceledException => "Canceled",
                ObjectDisposedException => "ObjectDisposed",
                _ => "Other"
            }
        };

    private static int? FindSocketError(Exception exception)
    {
        Exception? current = exception;
        // Checks the exception and at most four inner exceptions, returning the code of the first
        // SocketException found; an IOException that wraps one yields the wrapped code.
        for (var depth = 0; depth < 5 && current is not null; depth++, current = current.InnerException)
        {
            if (current is SocketException socket) return (int)socket.SocketErrorCode;
        }
        return null;
    }
}
