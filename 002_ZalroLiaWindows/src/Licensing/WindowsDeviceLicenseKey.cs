/*
 * Gives the device its signing identity for offline licensing, using an RSA 2048 key kept in
 * Windows CNG machine key storage. The key's public part becomes a LicenseMember made of a hash,
 * the Base64 SubjectPublicKeyInfo, an algorithm label and an assurance level. Open reuses a
 * binding recorded in WindowsLicenseStorage when one exists and checks that the reopened key still
 * yields the same member. Otherwise it opens or creates a software-provider key and records a new
 * binding. Sign then signs with that key.
 */
using System;
using System.Security.AccessControl;
using System.Security.Cryptography;
using ZalroLia.Core.Licensing;

namespace ZalroLia.Windows.Licensing;

/// <summary>
/// Metadata saved by Open so a later run reopens the same key from the same provider and can
/// compare the derived member; only SchemaVersion 1 is accepted.
/// </summary>
internal sealed record WindowsDeviceBinding(
    int SchemaVersion,
    string KeyName,
    string Provider,
    LicenseMember Member);

internal sealed class WindowsDeviceLicenseKey : IDeviceLicenseKey, IDisposable
{
    private const CngPropertyOptions DaclSecurityInformation = (CngPropertyOptions)4;
    /// <summary>
    /// Serializes Sign calls on the one RSACng instance.
    /// </summary>
    private readonly object sync = new();
    private readonly RSACng key;
    public LicenseMember Member { get; }

    /// <summary>
    /// Member is derived from the exported public key and passed to LicensePolicy.ValidateMember
    /// before the instance is returned to a caller.
    /// </summary>
    private WindowsDeviceLicenseKey(CngKey cngKey, BindingAssurance assurance)
    {
        key = new RSACng(cngKey);
        byte[] publicKey = key.ExportSubjectPublicKeyInfo();
        Member = new LicenseMember(
            LicensePolicy.Hash(publicKey),
            Convert.ToBase64String(publicKey),
            "RSA2048-SHA256",
            assurance);
        LicensePolicy.ValidateMember(Member);
    }

    internal static WindowsDeviceLicenseKey Open(
        WindowsLicenseStorage storage,
        string keyName = "LanMouse.OfflineLicense.Device.v1")
    {
        // A stored binding takes priority: while it exists no new key is created, and any mismatch
        // throws instead of falling back.
        byte[]? metadata = storage.ReadBinding();
        if (metadata is not null)
        {
            WindowsDeviceBinding binding = LicenseJson.Read<WindowsDeviceBinding>(
                metadata,
                8192);
            // Rejects another schema, another key name, or any provider other than the platform or
            // software key storage provider.
            if (binding.SchemaVersion != 1 ||
                binding.KeyName != keyName ||
                binding.Provider is not (
                    "Microsoft Platform Crypto Provider" or
                    "Microsoft Software Key Storage Provider"))
                throw new CryptographicException("原设备绑定元数据无效。");
            using CngKey persisted = CngKey.Open(
                binding.KeyName,
                new CngProvider(binding.Provider),
                CngKeyOpenOptions.MachineKey);
            // Assurance follows the provider: the platform provider gives Hardware, the software
            // provider gives Software.
            var openedPersisted = new WindowsDeviceLicenseKey(
                persisted,
                binding.Provider == "Microsoft Platform Crypto Provider"
                    ? BindingAssurance.Hardware
                    : BindingAssurance.Software);
            // The reopened key must reproduce the recorded member, so a different key now under
            // the same name is refused; the instance is disposed before throwing.
            if (openedPersisted.Member != binding.Member)
            {
                openedPersisted.Dispose();
                throw new CryptographicException("原设备密钥或保证等级不匹配。");
            }
            return openedPersisted;
        }

        // Without a binding only the software provider is used, so new bindings record Software
        // assurance; an existing key of that name is reused, not replaced.
        CngProvider provider = CngProvider.MicrosoftSoftwareKeyStorageProvider;
        using CngKey cngKey = CngKey.Exists(
            keyName,
            provider,
            CngKeyOpenOptions.MachineKey)
            ? CngKey.Open(keyName, provider, CngKeyOpenOptions.MachineKey)
            : Create(keyName, provider);
        var opened = new WindowsDeviceLicenseKey(cngKey, BindingAssurance.Software);
        try
        {
            // If saving the binding fails, the wrapper is disposed and the error rethrown.
            storage.SaveBinding(new WindowsDeviceBinding(
                1,
                keyName,
                provider.Provider,
                opened.Member));
            return opened;
        }
        catch
        {
            opened.Dispose();
            throw;
        }
    }

    private static CngKey Create(string name, CngProvider provider)
    {
        // Machine-scope, signing-only, non-exportable key; its length is set to 2048 bits below.
        var creation = new CngKeyCreationParameters
        {
            Provider = provider,
            KeyCreationOptions = CngKeyCreationOptions.MachineKey,
            KeyUsage = CngKeyUsages.Signing,
            ExportPolicy = CngExportPolicies.None,
        };
        creation.Parameters.Add(new CngProperty(
            "Length",
            BitConverter.GetBytes(2048),
            CngPropertyOptions.None));
        // The SDDL descriptor is converted to binary form and attached at creation, so the key's
        // access rules apply from the start.
        var security = new RawSecurityDescriptor(
            "O:BAG:BAD:P(A;;GA;;;SY)(A;;GA;;;BA)(A;;GR;;;AU)");
        byte[] descriptor = new byte[security.BinaryLength];
        security.GetBinaryForm(descriptor, 0);
        creation.Parameters.Add(new CngProperty(
            "Security Descr",
            descriptor,
            DaclSecurityInformation));
        return CngKey.Create(CngAlgorithm.Rsa, name, creation);
    }

    public byte[] Sign(ReadOnlySpan<byte> data)
    {
        // SHA-256 with PKCS#1 v1.5 padding, matching the RSA2048-SHA256 label placed in Member.
        lock (sync)
            return key.SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    }

    public void Dispose() => key.Dispose();
}
