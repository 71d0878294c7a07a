using System.Net;

namespace ZalroLia.Core.Networking;

/// <summary>
/// The address a pinned peer was last authenticated at, with its reported host name and the input
/// port it is reached on.
/// </summary>
public sealed record AuthenticatedPeerEndpoint(
    Guid PeerId,
    Guid DeviceId,
    string CertificateFingerprint,
    string? HostName,
    IPAddress Address,
    int Port);
