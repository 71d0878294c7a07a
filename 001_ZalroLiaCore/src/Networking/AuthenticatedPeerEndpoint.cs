using System.Net;

namespace ZalroLia.Core.Networking;

/// <summary>The address a pinned peer was last authenticated at, with its reported host name.</summary>
public sealed record AuthenticatedPeerEndpoint(
    Guid PeerId,
    Guid DeviceId,
    string CertificateFingerprint,
    string? HostName,
    IPAddress Address);
