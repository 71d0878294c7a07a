/*
 * Keeps the self-trial state as a DPAPI-sealed custom property on a named, persisted RSA key in
 * the software key storage provider. The key is machine-level unless a test asks for a user key.
 * Load opens the key if it exists and decodes the property. Save opens or creates the key, checks
 * the new state against the stored one with SelfTrialProof.ValidateTransition, writes the sealed
 * JSON and reads it back to compare. Both run under one lock per instance. A key that exists
 * without the property makes Read throw instead of starting a fresh trial.
 */
using System.IO;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ZalroLia.Core.Licensing;

namespace ZalroLia.Windows.Licensing;

internal sealed class WindowsSelfTrialStore : ISelfTrialStore
{
    private const string MachineKeyName = "LanMouse.OfflineLicense.SelfTrial.v1";
    private const string PropertyName = "LanMouse.SelfTrial.State.v1";
    /// <summary>
    /// Passed as the property options when Create attaches the security descriptor.
    /// </summary>
    private const CngPropertyOptions DaclSecurityInformation = (CngPropertyOptions)4;

    /// <summary>
    /// Either the fixed machine name or a test name that passed the constructor checks.
    /// </summary>
    private readonly string keyName;
    private readonly bool userKeyForTest;

    /// <summary>
    /// Open options must match creation options; a key created with MachineKey is found only when
    /// it is opened with MachineKey.
    /// </summary>
    private CngKeyOpenOptions OpenOptions => userKeyForTest
        ? CngKeyOpenOptions.None
        : CngKeyOpenOptions.MachineKey;
    /// <summary>
    /// Serializes Load and Save on this instance only; other instances and processes are not
    /// covered.
    /// </summary>
    private readonly object sync = new();

    internal WindowsSelfTrialStore(string? testKeyName = null, bool userKeyForTest = false)
    {
        // Test settings are refused when the entry assembly is the one that contains Program.
        if ((testKeyName != null || userKeyForTest) &&
            Assembly.GetEntryAssembly() == typeof(Program).Assembly)
        {
            throw new InvalidOperationException("产品进程不得使用试用测试锚点。");
        }

        // The required prefix keeps test names apart from MachineKeyName.
        if (testKeyName != null && !testKeyName.StartsWith("ZalroLia.TestSelfTrial.", StringComparison.Ordinal))
        {
            throw new ArgumentException("试用测试锚点必须使用隔离名称。", nameof(testKeyName));
        }

        // A user-level key needs a test name, so the machine anchor name is never opened as a user
        // key.
        if (userKeyForTest && testKeyName == null)
        {
            throw new ArgumentException("用户级测试必须指定隔离锚点。");
        }

        keyName = testKeyName ?? MachineKeyName;
        this.userKeyForTest = userKeyForTest;
    }

    public SelfTrialState? Load()
    {
        lock (sync)
        {
            // A missing key yields null; an existing key goes to Read, which throws if the
            // property is absent.
            using var key = CngKey.Exists(keyName, CngProvider.MicrosoftSoftwareKeyStorageProvider, OpenOptions)
                ? CngKey.Open(keyName, CngProvider.MicrosoftSoftwareKeyStorageProvider, OpenOptions)
                : null;
            return key is null ? null : Read(key);
        }
    }

    public void Save(SelfTrialState state)
    {
        lock (sync)
        {
            // Decides both whether to open or create the key and whether a previous state is read
            // for the transition check.
            var existed = CngKey.Exists(keyName, CngProvider.MicrosoftSoftwareKeyStorageProvider, OpenOptions);
            using var key = existed
                ? CngKey.Open(keyName, CngProvider.MicrosoftSoftwareKeyStorageProvider, OpenOptions)
                : Create();
            // A new key has no previous state, so null is passed as the prior state.
            SelfTrialProof.ValidateTransition(existed ? Read(key) : null, state);
            var plain = JsonSerializer.SerializeToUtf8Bytes(state, LicenseJson.Options);
            try
            {
                var sealedValue = ProtectedData.Protect(plain, Entropy, DataProtectionScope.LocalMachine);
                // Persist stores the value with the key; CustomProperty marks it as an
                // application-defined property name.
                key.SetProperty(new CngProperty(
                    PropertyName,
                    sealedValue,
                    CngPropertyOptions.Persist | CngPropertyOptions.CustomProperty));
                // Reading back runs the full decode and validation again, and the result is
                // compared with the type's != operator; a mismatch throws.
                var readBack = Read(key);
                if (readBack != state)
                {
                    throw new CryptographicException("试用锚点写入回读不一致。");
                }
            }
            finally
            {
                CryptographicOperations.ZeroMemory(plain);
            }
        }
    }

    /// <summary>
    /// Throws a CryptographicException when the property is missing, null or outside 1 to 8192
    /// bytes, and an InvalidDataException when the certificate member is absent. Otherwise it
    /// returns the state after SelfTrialProof.ValidateState accepts it.
    /// </summary>
    private static SelfTrialState? Read(CngKey key)
    {
        if (!key.HasProperty(PropertyName, CngPropertyOptions.CustomProperty))
        {
            throw new CryptographicException("原试用锚点缺损，不能重新开启。");
        }

        var property = key.GetProperty(PropertyName, CngPropertyOptions.CustomProperty);
        var sealedValue = property.GetValue();
        if (sealedValue is null)
        {
            throw new CryptographicException("试用锚点属性为空。");
        }

        if (sealedValue.Length is < 1 or > 8192)
        {
            throw new CryptographicException("试用锚点大小无效。");
        }

        var plain = ProtectedData.Unprotect(sealedValue, Entropy, DataProtectionScope.LocalMachine);
        try
        {
            var decoded = LicenseJson.Read<SelfTrialState>(plain, 8192);
            // A null Certificate or a null Member gives null here, and either case throws below.
            var member = decoded.Certificate?.Member;
            if (member is null)
            {
                throw new InvalidDataException("试用锚点缺少设备凭据。");
            }

            SelfTrialProof.ValidateState(decoded, member);
            return decoded;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plain);
        }
    }

    /// <summary>
    /// Creates a 2048-bit, non-exportable RSA signing key; the key only serves as a persistent
    /// holder for the property.
    /// </summary>
    private CngKey Create()
    {
        var parameters = new CngKeyCreationParameters
        {
            Provider = CngProvider.MicrosoftSoftwareKeyStorageProvider,
            KeyCreationOptions = userKeyForTest
                ? CngKeyCreationOptions.None
                : CngKeyCreationOptions.MachineKey,
            KeyUsage = CngKeyUsages.Signing,
            ExportPolicy = CngExportPolicies.None
        };
        // The key size is supplied as the bytes of the int 2048.
        parameters.Parameters.Add(new CngProperty("Length", BitConverter.GetBytes(2048), CngPropertyOptions.None));
        if (!userKeyForTest)
        {
            // Standard SDDL: owner and group are Builtin Administrators, and the DACL is
            // protected. LocalSystem and Administrators get generic all and Authenticated Users
            // get generic read, mirroring the license directory ACL.
            var descriptor = new RawSecurityDescriptor("O:BAG:BAD:P(A;;GA;;;SY)(A;;GA;;;BA)(A;;GR;;;AU)");
            var bytes = new byte[descriptor.BinaryLength];
            descriptor.GetBinaryForm(bytes, 0);
            parameters.Parameters.Add(new CngProperty("Security Descr", bytes, DaclSecurityInformation));
        }

        // CngKey.Create fails if the name already exists; Save calls this only after Exists
        // returned false.
        return CngKey.Create(CngAlgorithm.Rsa, keyName, parameters);
    }

    /// <summary>
    /// Differs from the license storage entropy, so a blob sealed by one store does not unseal with
    /// the other's entropy.
    /// </summary>
    private static readonly byte[] Entropy = "LanMouse/self-trial/machine-anchor/v1"u8.ToArray();
}
