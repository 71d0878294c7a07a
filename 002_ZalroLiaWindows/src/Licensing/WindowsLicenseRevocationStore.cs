/*
 * Keeps the latest vendor-signed revocation envelope in two copies: a file held by
 * WindowsLicenseStorage and an anchor. The anchor is the envelope protected with DPAPI at machine
 * scope and stored as a persisted custom property on a CNG key. Load verifies both copies, takes
 * the one with the higher sequence, checks it against the sequence floor in the persistent license
 * state, and rewrites whichever copy differs. Save accepts an envelope only as a valid successor
 * of the current copies and that floor, then writes the anchor before the file. Public calls run
 * under one lock.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ZalroLia.Core.Licensing;

namespace ZalroLia.Windows.Licensing;

/// <summary>
/// A marked revocation envelope has two independent local copies.  File ACLs
/// protect the sidecar, while the machine/user-protected anchor prevents the
/// two copies from being rolled back together.
/// </summary>
internal sealed class WindowsLicenseRevocationStore : ILicenseRevocationStore
{
    private readonly object sync = new();
    private readonly WindowsLicenseStorage storage;
    private readonly LicenseVerifier verifier;
    private readonly string keyName;
    private readonly bool userKey;
    /// <summary>
    /// Extra DPAPI entropy; the same bytes must be given to Protect and Unprotect, or reading the
    /// anchor fails.
    /// </summary>
    private static readonly byte[] Entropy =
        "LanMouse/license-revocations/machine-anchor/v1"u8.ToArray();
    private const string MachineKeyName = "LanMouse.OfflineLicense.Revocations.v1";
    private const string PropertyName =
        "LanMouse.LicenseRevocations.Envelope.v1";
    private const CngPropertyOptions DaclSecurityInformation = (CngPropertyOptions)4;

    /// <summary>
    /// Test instances keep the anchor key in user scope; production uses machine scope.
    /// </summary>
    private CngKeyOpenOptions OpenOptions =>
        userKey ? CngKeyOpenOptions.None : CngKeyOpenOptions.MachineKey;

    /// <summary>
    /// Production constructor: refuses any distribution profile other than production and any
    /// storage directory other than the machine directory, compared case-insensitively.
    /// </summary>
    internal WindowsLicenseRevocationStore(WindowsLicenseStorage storage)
    {
        if (VendorLicenseTrust.DistributionProfile != "production")
            throw new InvalidDataException("撤销校验只接受当前生产发行信任。");
        if (!string.Equals(
            storage.DirectoryPath,
            WindowsLicenseStorage.MachineDirectory,
            StringComparison.OrdinalIgnoreCase)) {
            throw new InvalidOperationException("生产撤销存储必须使用原机器授权目录。");
        }
        this.storage = storage;
        verifier = VendorLicenseTrust.CreateVerifier();
        keyName = MachineKeyName;
    }

    /// <summary>
    /// Test constructor: refused when the entry assembly is the application itself, and the key
    /// name must be the fixed prefix plus a GUID in 32-digit N form, so each run gets its own
    /// user-scope anchor.
    /// </summary>
    internal WindowsLicenseRevocationStore(
        WindowsLicenseStorage storage,
        LicenseVerifier testVerifier,
        string testKeyName)
    {
        if (Assembly.GetEntryAssembly() == typeof(Program).Assembly ||
            !testKeyName.StartsWith("ZalroLia.TestRevocations.", StringComparison.Ordinal) ||
            !Guid.TryParseExact(testKeyName["ZalroLia.TestRevocations.".Length..], "N", out _)) {
            throw new InvalidOperationException("撤销测试须使用隔离宿主及随机用户锚点。");
        }
        // The root is normalized to end in exactly one separator, so a sibling such as Temp2
        // beside Temp does not pass the prefix check.
        string root = Path.GetFullPath(Path.GetTempPath()).TrimEnd(Path.DirectorySeparatorChar) +
            Path.DirectorySeparatorChar;
        if (!storage.DirectoryPath.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("撤销测试存储必须位于临时目录。");
        this.storage = storage;
        verifier = testVerifier;
        keyName = testKeyName;
        userKey = true;
    }

    public string? Load()
    {
        // Enforces the floor and repairs the copies; returns null only when neither copy exists
        // and the state does not require one.
        lock (sync) return ReadLatest(enforceFloor: true, repair: true)?.Envelope;
    }

    public void Save(string envelope)
    {
        lock (sync)
        {
            // The new envelope is verified first, so an unsigned or malformed one fails before any
            // state is read.
            VerifiedLicenseRevocations next = LicenseRevocationProtocol.Verify(
                envelope,
                verifier);
            // Copies are read without floor or repair, so nothing is rewritten before the new
            // envelope passes the successor check.
            VerifiedLicenseRevocations? current = ReadLatest(enforceFloor: false, repair: false);
            LicensePersistentState? state = storage.Load();
            // The stored sequence, or 0 without state, is the floor the new envelope must meet
            // along with the current copy.
            LicenseRevocationProtocol.ValidateSuccessor(
                current,
                next,
                state?.RevocationSequence ?? 0);
            RejectFloorDigestMismatch(next, state);
            // Anchor first, then file; if the file write fails, the anchor holds the newer list
            // and the next Load copies it back to the file.
            WriteAnchor(envelope);
            storage.SaveRevocationEnvelope(envelope);
        }
    }

    private VerifiedLicenseRevocations? ReadLatest(bool enforceFloor, bool repair)
    {
        LicensePersistentState? state = storage.Load();
        // Save calls this with enforceFloor false, so the floor here is 0 and Save checks the
        // floor itself.
        long floor = enforceFloor ? state?.RevocationSequence ?? 0 : 0;
        // ReadCopy turns read or verification failures into null with broken set, so one damaged
        // copy does not stop the other from being used.
        VerifiedLicenseRevocations? file = ReadCopy(storage.ReadRevocationEnvelope, out bool fileBroken);
        VerifiedLicenseRevocations? anchor = ReadCopy(ReadAnchor, out bool anchorBroken);
        // A digest mismatch at the exchange floor is indistinguishable from
        // transplanting another key's same-sequence revocation list.  The
        // current key may use its other copy or fall back to permits, but it
        // must not import/repair this copy.
        if (IsFloorDigestMismatch(file, state)) { file = null; fileBroken = true; }
        if (IsFloorDigestMismatch(anchor, state)) { anchor = null; anchorBroken = true; }
        if (file is null && anchor is null)
        {
            // With no usable copy, failure is fatal only when the state records a sequence above 0
            // or a copy existed but was unreadable; a fresh install with neither returns null.
            if (enforceFloor && (floor > 0 || fileBroken || anchorBroken))
            {
                throw new InvalidDataException(
                    "原授权撤销状态缺失或损坏，不能自动恢复授权。");
            }
            return null;
        }
        // Higher sequence wins, the file on a tie. Example: with file at 5 and anchor at 7, the
        // anchor is selected, and ValidateSuccessor checks the file (5) as its predecessor and 7
        // against the floor.
        VerifiedLicenseRevocations selected = file is null ? anchor!
            : anchor is null ? file
            : file.Payload.Sequence >= anchor.Payload.Sequence ? file : anchor;
        LicenseRevocationProtocol.ValidateSuccessor(
            selected == file ? anchor : file,
            selected,
            floor);
        if (repair)
        {
            // The verified highest copy is the only safe source for repair.
            // Never copy either copy in the opposite direction.
            if (anchor is null || anchor.Envelope != selected.Envelope)
                WriteAnchor(selected.Envelope);
            if (file is null || file.Envelope != selected.Envelope)
                storage.SaveRevocationEnvelope(selected.Envelope);
        }
        return selected;
    }

    /// <summary>
    /// True only when the state has a digest, the record's sequence equals the stored sequence and
    /// its digest differs; other sequences are left to ValidateSuccessor.
    /// </summary>
    private static bool IsFloorDigestMismatch(
        VerifiedLicenseRevocations? record,
        LicensePersistentState? state) =>
        record is not null &&
        state?.RevocationPayloadDigest is { } floor &&
        record.Payload.Sequence == state.RevocationSequence &&
        record.PayloadDigest != floor;

    private static void RejectFloorDigestMismatch(
        VerifiedLicenseRevocations record,
        LicensePersistentState? state)
    {
        if (IsFloorDigestMismatch(record, state))
            throw new InvalidDataException("撤销清单与原同序号摘要不一致。");
    }

    /// <summary>
    /// A null read means the copy is absent, not broken; only the listed exception types mark it
    /// broken, and any other exception propagates.
    /// </summary>
    private VerifiedLicenseRevocations? ReadCopy(
        Func<string?> read,
        out bool broken)
    {
        try
        {
            string? envelope = read();
            broken = false;
            return envelope is null
                ? null
                : LicenseRevocationProtocol.Verify(envelope, verifier);
        }
        catch (Exception ex) when (
            ex is IOException or InvalidDataException or UnauthorizedAccessException
            or CryptographicException or JsonException or ArgumentException or
            InvalidOperationException or FormatException)
        {
            broken = true;
            return null;
        }
    }

    private string? ReadAnchor()
    {
        // A missing key means there is no anchor yet; a key without the property, or with an empty
        // or oversized value, throws, and ReadCopy then reports the anchor broken.
        if (!CngKey.Exists(keyName, CngProvider.MicrosoftSoftwareKeyStorageProvider, OpenOptions))
            return null;
        using CngKey key = CngKey.Open(
            keyName,
            CngProvider.MicrosoftSoftwareKeyStorageProvider,
            OpenOptions);
        if (!key.HasProperty(PropertyName, CngPropertyOptions.CustomProperty))
            throw new CryptographicException("撤销锚点属性缺失。");
        byte[]? encrypted = key.GetProperty(PropertyName, CngPropertyOptions.CustomProperty)
            .GetValue();
        if (encrypted is null)
            throw new CryptographicException("撤销锚点属性为空。");
        if (encrypted.Length is < 1 or > 65536)
            throw new CryptographicException("撤销锚点大小无效。");
        // Uses machine scope and the same entropy as WriteAnchor.
        byte[] bytes = ProtectedData.Unprotect(
            encrypted,
            Entropy,
            DataProtectionScope.LocalMachine);
        try
        {
            if (bytes.Length is < 1 or > 32768)
                throw new InvalidDataException("撤销锚点载荷超限。");
            // This decoder throws on invalid UTF-8 instead of substituting characters; the
            // plaintext buffer is zeroed whichever way this exits.
            return new UTF8Encoding(false, true).GetString(bytes);
        }
        finally { CryptographicOperations.ZeroMemory(bytes); }
    }

    private void WriteAnchor(string envelope)
    {
        using CngKey key = CngKey.Exists(
            keyName,
            CngProvider.MicrosoftSoftwareKeyStorageProvider,
            OpenOptions)
            ? CngKey.Open(
                keyName,
                CngProvider.MicrosoftSoftwareKeyStorageProvider,
                OpenOptions)
            : CreateAnchor();
        byte[] plain = Encoding.UTF8.GetBytes(envelope);
        try
        {
            byte[] encrypted = ProtectedData.Protect(
                plain,
                Entropy,
                DataProtectionScope.LocalMachine);
            key.SetProperty(new CngProperty(
                PropertyName,
                encrypted,
                CngPropertyOptions.Persist | CngPropertyOptions.CustomProperty));
            // Reading back through ReadAnchor confirms that the property persisted and decrypts to
            // the same envelope before Save writes the file.
            if (ReadAnchor() != envelope)
                throw new CryptographicException("撤销锚点写入回读不一致。");
        }
        finally { CryptographicOperations.ZeroMemory(plain); }
    }

    /// <summary>
    /// The anchor key only serves as a container for the custom property: a non-exportable,
    /// signing-only 2048-bit RSA key, in machine scope except for test instances.
    /// </summary>
    private CngKey CreateAnchor()
    {
        var creation = new CngKeyCreationParameters
        {
            Provider = CngProvider.MicrosoftSoftwareKeyStorageProvider,
            KeyCreationOptions = userKey
                ? CngKeyCreationOptions.None
                : CngKeyCreationOptions.MachineKey,
            KeyUsage = CngKeyUsages.Signing,
            ExportPolicy = CngExportPolicies.None,
        };
        creation.Parameters.Add(new CngProperty(
            "Length",
            BitConverter.GetBytes(2048),
            CngPropertyOptions.None));
        // A security descriptor is attached only to machine-scope keys; user-scope test keys keep
        // default access.
        if (!userKey) {
            var security = new RawSecurityDescriptor(
                "O:BAG:BAD:P(A;;GA;;;SY)(A;;GA;;;BA)(A;;GR;;;AU)");
            byte[] descriptor = new byte[security.BinaryLength];
            security.GetBinaryForm(descriptor, 0);
            creation.Parameters.Add(new CngProperty(
                "Security Descr",
                descriptor,
                DaclSecurityInformation));
        }
        return CngKey.Create(CngAlgorithm.Rsa, keyName, creation);
    }
}
