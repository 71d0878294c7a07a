namespace ZalroLia.Core.Transport;

/// <summary>
/// Capability flags stay false unless the initializer sets them.
/// </summary>
internal readonly record struct PeerHandshakeResult(Guid RemoteDeviceId, long LastRemoteSequence)
{
    internal bool SupportsHostNameMetadata { get; init; }
    internal bool SupportsExplicitFileDestination { get; init; }
    internal bool SupportsAnchoredPointer { get; init; }

    internal bool SupportsRevocationRelay { get; init; }
}
