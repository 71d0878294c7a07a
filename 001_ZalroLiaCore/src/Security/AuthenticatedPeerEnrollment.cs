using System.Net;

namespace ZalroLia.Core.Security;

/// <summary>
/// A device that proved the shared pairing code over TLS: the identity to pin for it. PeerId is the
/// existing peer with that device id, or a new id.
/// </summary>
public sealed record AuthenticatedPeerEnrollment(
    Guid PeerId,
    Guid DeviceId,
    IPAddress Address,
    string CertificateFingerprint);
