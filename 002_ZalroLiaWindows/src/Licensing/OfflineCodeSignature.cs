/*
 * Decides whether an executable's Authenticode signature satisfies the release policy in a
 * CommercialIdentity, using only cached revocation data. Verify first asks WinVerifyTrust to check
 * revocation on the whole chain. If the result is one of three revocation codes, the policy either
 * refuses the file or repeats the check with no revocation checks. A zero result is then accepted
 * only if the signer certificate's SHA-256 is in the approved set. Check wraps one
 * verify-and-close pair of WinVerifyTrust calls, and SignerHash reads the signer certificate from
 * the provider state before that close.
 */
using System.Buffers;
using System.ComponentModel;
using System.Security.Cryptography;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Win32.SafeHandles;
using ZalroLia.Core.Licensing;
using ZalroLia.Windows.Interop;

namespace ZalroLia.Windows.Licensing;

/// <summary>
/// Accepted is the verdict, and Description is the Chinese text explaining it.
/// </summary>
internal sealed record OfflineCodeSignature(bool Accepted, string Description);

/// <summary>
/// Checks a file's Authenticode signature with WinVerifyTrust, fetching nothing from the network,
/// and requires its signer certificate to be one the commercial identity approves.
/// </summary>
internal static class OfflineAuthenticode
{
    /// <summary>
    /// These three results are the only ones treated as revocation trouble that the manifest policy
    /// may override. Every other nonzero result is a plain rejection.
    /// </summary>
    private const int RevocationFailure = unchecked((int)0x800B010E);
    private const int RevocationOffline = unchecked((int)0x80092013);
    private const int NoRevocationCheck = unchecked((int)0x80092012);

    internal static OfflineCodeSignature Verify(string imagePath, CommercialIdentity identity)
    {
        // The unsigned policy accepts without opening the file at all.
        if (identity.CodeSigningPolicy == "unsigned")
            return new(true, "本发行按策略不要求代码签名。");
        // FileShare.Read lets other processes read but not write while both checks run against
        // this same open handle.
        using var file = new FileStream(imagePath, FileMode.Open, FileAccess.Read, FileShare.Read);
        var (result, signer) = Check(imagePath, file.SafeFileHandle, NativeMethods.WTD_REVOKE_WHOLECHAIN);
        var revocation = "签名证书未被吊销";
        if (result is RevocationFailure or RevocationOffline or NoRevocationCheck)
        {
            // Offline the revocation state may be unknown. "strict" refuses; "signed-manifest"
            // relies on the vendor-signed manifest that was verified before this check.
            if (identity.OfflineUnknownRevocationPolicy != "signed-manifest")
                return new(false, "离线无法确认代码签名证书的吊销状态，发行策略要求拒绝。");
            (result, signer) = Check(imagePath, file.SafeFileHandle, NativeMethods.WTD_REVOKE_NONE);
            // This label is used only when the retry without revocation checks is reached. The
            // retry's result still has to be zero below.
            revocation = "离线吊销状态未知，由厂商签名清单担保";
        }
        // Any nonzero result, from the first call or the retry, rejects the file and shows the raw
        // code in hex.
        if (result != 0)
            return new(false, $"代码签名无效（0x{result:X8}）。");
        // Signer is non-null here because Check returns a hash whenever the result is zero.
        if (!identity.ApprovedPublisherCertificateSha256.Contains(signer!))
            return new(false, "代码签名者不是发行方认可的证书。");
        return new(true, $"代码签名有效（{revocation}）。");
    }

    /// <summary>
    /// Returns WinVerifyTrust's result and, when it is 0, the signer certificate's lowercase SHA-256.
    /// </summary>
    private static (int Result, string? Signer) Check(string path, SafeFileHandle handle, uint revocationChecks)
    {
        // Copied to a local because WinVerifyTrust takes the action identifier by reference.
        var action = NativeMethods.WintrustActionGenericVerifyV2;
        var noWindow = new IntPtr(-1);
        var pathText = Marshal.StringToHGlobalUni(path);
        var fileInfo = Marshal.AllocHGlobal(Marshal.SizeOf<NativeMethods.WINTRUST_FILE_INFO>());
        var data = new NativeMethods.WINTRUST_DATA
        {
            cbStruct = (uint)Marshal.SizeOf<NativeMethods.WINTRUST_DATA>(),
            dwUIChoice = NativeMethods.WTD_UI_NONE,
            fdwRevocationChecks = revocationChecks,
            dwUnionChoice = NativeMethods.WTD_CHOICE_FILE,
            pFile = fileInfo,
            dwStateAction = NativeMethods.WTD_STATEACTION_VERIFY,
            dwProvFlags = NativeMethods.WTD_CACHE_ONLY_URL_RETRIEVAL,
        };
        try
        {
            // The file info passes both the path and the already open handle.
            Marshal.StructureToPtr(new NativeMethods.WINTRUST_FILE_INFO
            {
                cbStruct = (uint)Marshal.SizeOf<NativeMethods.WINTRUST_FILE_INFO>(),
                pcwszFilePath = pathText,
                hFile = handle.DangerousGetHandle(),
            }, fileInfo, false);
            int result = NativeMethods.WinVerifyTrust(noWindow, ref action, ref data);
            // The signer hash must be read here, while the state data from the verify action is
            // still open.
            return (result, result == 0 ? SignerHash(data.hWVTStateData) : null);
        }
        finally
        {
            // The close action runs even when verification fails or SignerHash throws, releasing
            // the state data. The unmanaged buffers are then freed.
            data.dwStateAction = NativeMethods.WTD_STATEACTION_CLOSE;
            NativeMethods.WinVerifyTrust(noWindow, ref action, ref data);
            Marshal.FreeHGlobal(fileInfo);
            Marshal.FreeHGlobal(pathText);
        }
    }

    private static string SignerHash(IntPtr state)
    {
        var provider = NativeMethods.WTHelperProvDataFromStateData(state);
        // Each step runs only if the previous pointer is non-null. A missing link anywhere leaves
        // context as zero, which throws below.
        var signer = provider == IntPtr.Zero ? IntPtr.Zero : NativeMethods.WTHelperGetProvSignerFromChain(provider, 0, false, 0);
        var certificate = signer == IntPtr.Zero ? IntPtr.Zero : NativeMethods.WTHelperGetProvCertFromChain(signer, 0);
        // CRYPT_PROVIDER_CERT starts with a DWORD size; the certificate context follows at pointer alignment.
        var context = certificate == IntPtr.Zero ? IntPtr.Zero : Marshal.ReadIntPtr(certificate, IntPtr.Size);
        if (context == IntPtr.Zero)
            throw new CryptographicException("无法读取代码签名者证书。");
        // The hash covers the certificate's raw encoded bytes and is returned as lowercase hex.
        using var x509 = new X509Certificate2(context);
        return Convert.ToHexStringLower(SHA256.HashData(x509.RawData));
    }
}
