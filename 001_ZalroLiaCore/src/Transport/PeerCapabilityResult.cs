namespace ZalroLia.Core.Transport;

using ZalroLia.Core.Configuration;

/// <summary>
/// RemoteHostName stays null and SupportsAnchoredPointer false unless set.
/// </summary>
internal readonly record struct PeerCapabilityResult(
    PeerPermissions RemotePermissions,
    long LastRemoteSequence,
    string RemoteDeviceName)
{
    internal string? RemoteHostName { get; init; }

    internal bool SupportsAnchoredPointer { get; init; }
}
