namespace ZalroLia.Core.Configuration;

/// <summary>One paired device as stored in the settings file.</summary>
public sealed class PeerSettings
{
    public Guid Id { get; set; } = Guid.NewGuid();

    public string DisplayName { get; set; } = string.Empty;

    /// <summary>The host name or literal address the user entered or pairing reported.</summary>
    public string Host { get; set; } = string.Empty;

    /// <summary>The last authenticated address, as text.</summary>
    public string? LastKnownAddress { get; set; }

    public int Port { get; set; }

    public int DataPort { get; set; }

    public bool Enabled { get; set; } = true;

    /// <summary>The pinned device id of the peer; null until paired.</summary>
    public Guid? RemoteDeviceId { get; set; }

    /// <summary>The pinned SHA-256 fingerprint (64 hex digits) of the peer's TLS certificate.</summary>
    public string? RemoteCertificateFingerprint { get; set; }

    public bool CertificatePairingApproved { get; set; }

    public bool RestrictToLocalSubnet { get; set; } = true;

    /// <summary>Pairing grants input, clipboard and files; remote locking is not granted by default.</summary>
    public PeerPermissions Permissions { get; set; } = PeerPermissions.All & ~PeerPermissions.LockRemote;
}
