using System;
using System.Net.Security;
using System.Security.Authentication;
using System.Text.Json;
using ZalroLia.Core.Configuration;

namespace ZalroLia.Core.Networking;

public sealed record PairingDevice(
    Guid DeviceId,
    string DeviceName,
    int InputPort,
    int DataPort,
    string CertificateFingerprint)
{
    public PairingLayout Layout { get; init; }
    public long LayoutRevisionFloor { get; init; }
    public string HostName { get; init; }
}

public sealed record PairingLayout(
    EdgeSide LocalEdge,
    long Revision);

/// <summary>
/// Holds the peer's details together with the verification code the user confirms during pairing.
/// </summary>
public sealed record PairingConsent(
    PairingDevice Device,
    string VerificationCode);
