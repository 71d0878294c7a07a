using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace ZalroLia.Core.Security;

/// <summary>
/// The device's self-signed TLS certificate with its private key, used as both client and server
/// certificate. Peers pin Fingerprint: the SHA-256 of the certificate as 64 upper-case hex digits.
/// </summary>
public sealed class CertificateIdentity : IDisposable
{
    private CertificateIdentity(X509Certificate2 certificate)
    {
        Certificate = certificate;
        Fingerprint = ComputeFingerprint(certificate);
    }

    public X509Certificate2 Certificate { get; }

    public string Fingerprint { get; }

    /// <summary>A new P-256 certificate named after the device, as PKCS#12 bytes for the caller to protect and store.</summary>
    public static byte[] CreatePkcs12(string deviceName)
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var subject = new X500DistinguishedNameBuilder();
        subject.AddCommonName(deviceName);
        var request = new CertificateRequest(subject.Build(), key, HashAlgorithmName.SHA256);
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature, critical: true));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
            [new Oid("1.3.6.1.5.5.7.3.1"), new Oid("1.3.6.1.5.5.7.3.2")], critical: false));
        var now = DateTimeOffset.UtcNow;
        using var certificate = request.CreateSelfSigned(now.AddDays(-1), now.AddYears(20));
        return certificate.Export(X509ContentType.Pkcs12);
    }

    /// <summary>
    /// Loads stored PKCS#12 bytes. Loading (rather than using a freshly created certificate) also
    /// gives the key the form the Windows TLS stack accepts for a server certificate.
    /// </summary>
    public static CertificateIdentity Load(byte[] pkcs12)
    {
        var certificate = X509CertificateLoader.LoadPkcs12(pkcs12, null);
        if (!certificate.HasPrivateKey)
        {
            certificate.Dispose();
            throw new CryptographicException("设备证书缺少私钥。");
        }
        return new CertificateIdentity(certificate);
    }

    internal static string ComputeFingerprint(X509Certificate certificate) =>
        certificate.GetCertHashString(HashAlgorithmName.SHA256);

    public void Dispose() => Certificate.Dispose();
}
