using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using ZalroLia.Core.Configuration;
using ZalroLia.Core.Security;

namespace ZalroLia.Core.Transport;

/// <summary>
/// Mutual TLS with the device certificate and the pin check, shared by the input and data hubs.
/// TLS itself accepts any presented certificate (they are self-signed); the caller must check the
/// fingerprint with RequirePinned before trusting the stream.
/// </summary>
internal static class PeerTls
{
    internal static async Task<SslStream> AuthenticateAsync(
        Stream inner,
        CertificateIdentity identity,
        bool asClient,
        CancellationToken token)
    {
        var stream = new SslStream(inner, leaveInnerStreamOpen: false,
            userCertificateValidationCallback: (_, certificate, _, _) => certificate != null);
        try
        {
            if (asClient)
                await stream.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
                {
                    TargetHost = "lanmouse.local",
                    ClientCertificates = [identity.Certificate],
                    LocalCertificateSelectionCallback = (_, _, _, _, _) => identity.Certificate,
                    AllowTlsResume = false,
                    EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13,
                    CertificateRevocationCheckMode = X509RevocationMode.NoCheck
                }, token).ConfigureAwait(false);
            else
                await stream.AuthenticateAsServerAsync(new SslServerAuthenticationOptions
                {
                    ServerCertificate = identity.Certificate,
                    ClientCertificateRequired = true,
                    AllowTlsResume = false,
                    EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13,
                    CertificateRevocationCheckMode = X509RevocationMode.NoCheck
                }, token).ConfigureAwait(false);
            return stream;
        }
        catch
        {
            await stream.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    internal static string GetRemoteFingerprint(SslStream stream) =>
        stream.RemoteCertificate is { } certificate
            ? CertificateIdentity.ComputeFingerprint(certificate)
            : throw new AuthenticationException("对端未提供设备证书。");

    /// <summary>
    /// Passes only the certificate fingerprint (compared case-insensitively) and, once known, the
    /// device id that the peer's settings pin.
    /// </summary>
    internal static void RequirePinned(PeerSettings peer, string fingerprint, Guid? deviceId)
    {
        if (!string.Equals(peer.RemoteCertificateFingerprint, fingerprint, StringComparison.OrdinalIgnoreCase) ||
            deviceId is { } id && peer.RemoteDeviceId != id)
        {
            throw new IdentityMismatchException();
        }
    }
}
