using System.IO;
using System.Security.Cryptography;
using System.Text;
using ZalroLia.Core.Security;

namespace ZalroLia.Windows.SystemIntegration;

/// <summary>
/// Keeps this device's TLS identity (identity.dpapi, a PKCS#12 blob) and its pairing code
/// (pairing-code.dpapi) in the user's data folder, both sealed with DPAPI for the current user.
/// </summary>
internal static class SecureIdentityStore
{
    private const string IdentityFile = "identity.dpapi";
    private const string PairingCodeFile = "pairing-code.dpapi";
    private static readonly byte[] IdentityEntropy = "LanMouse/device-identity/v1"u8.ToArray();
    private static readonly byte[] PairingCodeEntropy = "LanMouse/pairing-code/v1"u8.ToArray();

    /// <summary>
    /// Loads the stored identity, or first creates a self-signed P-256 certificate named after the
    /// device. Once stored it no longer changes with the device name or the pairing code, because
    /// paired peers pin its fingerprint. When two instances create one at once, the first stored wins.
    /// </summary>
    internal static CertificateIdentity LoadOrCreateIdentity(string deviceName, string pairingCode)
    {
        var path = Path.Combine(UserDataStorage.DirectoryPath, IdentityFile);
        if (!File.Exists(path))
        {
            var pfx = CertificateIdentity.CreatePkcs12(deviceName);
            try { Write(path, ProtectedData.Protect(pfx, IdentityEntropy, DataProtectionScope.CurrentUser), overwrite: false); }
            finally { CryptographicOperations.ZeroMemory(pfx); }
        }
        return Load(path);
    }

    /// <summary>
    /// The fingerprint of the stored identity, or null when none is stored yet.
    /// </summary>
    internal static string? ReadPersistentFingerprint(string? directory = null)
    {
        var path = Path.Combine(directory ?? UserDataStorage.DirectoryPath, IdentityFile);
        if (!File.Exists(path)) return null;
        using var identity = Load(path);
        return identity.Fingerprint;
    }

    /// <summary>
    /// Null when no code was saved; a damaged file throws.
    /// </summary>
    internal static string? LoadPairingCode()
    {
        var path = Path.Combine(UserDataStorage.DirectoryPath, PairingCodeFile);
        if (!File.Exists(path)) return null;
        StorageSecurity.RejectReparseAncestors(path);
        var plain = ProtectedData.Unprotect(File.ReadAllBytes(path), PairingCodeEntropy, DataProtectionScope.CurrentUser);
        try { return new UTF8Encoding(false, true).GetString(plain); }
        finally { CryptographicOperations.ZeroMemory(plain); }
    }

    internal static void SavePairingCode(string code)
    {
        var plain = Encoding.UTF8.GetBytes(code);
        try
        {
            Write(Path.Combine(UserDataStorage.DirectoryPath, PairingCodeFile),
                ProtectedData.Protect(plain, PairingCodeEntropy, DataProtectionScope.CurrentUser), overwrite: true);
        }
        finally { CryptographicOperations.ZeroMemory(plain); }
    }

    private static CertificateIdentity Load(string path)
    {
        StorageSecurity.RejectReparseAncestors(path);
        var pfx = ProtectedData.Unprotect(File.ReadAllBytes(path), IdentityEntropy, DataProtectionScope.CurrentUser);
        try { return CertificateIdentity.Load(pfx); }
        finally { CryptographicOperations.ZeroMemory(pfx); }
    }

    /// <summary>
    /// Writes through a temporary file and a rename, so readers see the old or the new file whole.
    /// Without overwrite, a file stored first by another instance is kept.
    /// </summary>
    private static void Write(string path, byte[] bytes, bool overwrite)
    {
        StorageSecurity.RejectReparseAncestors(path);
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllBytes(temp, bytes);
            try { File.Move(temp, path, overwrite); }
            catch (IOException) when (!overwrite && File.Exists(path)) { }
        }
        finally { File.Delete(temp); }
    }
}
