/*
 * Persists machine-wide licensing data as DPAPI LocalMachine-sealed files in one directory: the
 * license state, a device binding and a revocation envelope. The constructor normalizes and
 * creates the directory, refuses a test owner inside the product process, and rewrites the
 * directory ACL. It then holds state.lock open exclusively until Dispose, so a second instance on
 * the same directory fails at construction. Each read passes its path to
 * StorageSecurity.RejectReparseAncestors, bounds the sealed size, unseals with the shared Entropy
 * and maps a missing file to null. Each write seals the data and hands it to WriteAtomic.
 */
using System.IO;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using ZalroLia.Core.Licensing;
using ZalroLia.Windows.SystemIntegration;

namespace ZalroLia.Windows.Licensing;

internal sealed class WindowsLicenseStorage : ILicenseStateStore, IDisposable
{
    /// <summary>
    /// Absolute, normalized path; every file name used by this class is combined onto it.
    /// </summary>
    private readonly string directory;
    /// <summary>
    /// Opened with FileShare.None for the object's lifetime, so another handle on the same
    /// state.lock fails with an IOException until Dispose runs.
    /// </summary>
    private readonly FileStream gate;

    internal string DirectoryPath => directory;
    /// <summary>
    /// Default location: the common application data folder, then the product id from
    /// LicensePolicy.Default, then Licensing\v1.
    /// </summary>
    internal static string MachineDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        LicensePolicy.Default.ProductId, "Licensing", "v1");

    internal WindowsLicenseStorage(string directory, SecurityIdentifier? testOwner = null)
    {
        // Normalizing first means the reparse check, directory creation, ACL and lock file all act
        // on the same absolute path.
        this.directory = Path.GetFullPath(directory);
        StorageSecurity.RejectReparseAncestors(this.directory);
        // Creates any missing ancestors and does nothing if the directory already exists.
        Directory.CreateDirectory(this.directory);
        // The test-only ACL path is refused when the entry assembly is the one that contains
        // Program.
        if (testOwner != null && Assembly.GetEntryAssembly() == typeof(Program).Assembly)
        {
            throw new InvalidOperationException("产品进程不得使用测试存储 ACL。");
        }

        // The ACL is replaced on every construction, before state.lock is created, so a newly
        // created lock file inherits these rules.
        Protect(this.directory, testOwner);
        gate = new FileStream(
            Path.Combine(this.directory, "state.lock"),
            FileMode.OpenOrCreate,
            FileAccess.ReadWrite,
            FileShare.None);
    }

    /// <summary>
    /// Returns null only when state.dpapi is missing; a bad size, a failed unseal or whatever
    /// LicenseJson.Read throws propagates to the caller.
    /// </summary>
    public LicensePersistentState? Load()
    {
        var path = Path.Combine(directory, "state.dpapi");
        StorageSecurity.RejectReparseAncestors(path);
        try
        {
            using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            // Allowed size is 1 byte to 256 KiB (262144 bytes); an empty file is treated as
            // invalid rather than absent.
            if (file.Length is < 1 or > 256 * 1024L)
            {
                throw new InvalidDataException("机器授权状态大小无效。");
            }

            // The size bound above keeps the checked cast within int range.
            var cipher = new byte[checked((int)file.Length)];
            file.ReadExactly(cipher);
            // LocalMachine scope lets any account on this machine unseal the file, provided the
            // entropy matches the value used in Save.
            var plain = ProtectedData.Unprotect(cipher, Entropy, DataProtectionScope.LocalMachine);
            try
            {
                return LicenseJson.Read<LicensePersistentState>(plain, 256 * 1024);
            }
            finally
            {
                // Wipes the plaintext whether deserialization succeeds or throws.
                CryptographicOperations.ZeroMemory(plain);
            }
        }
        catch (FileNotFoundException)
        {
            return null;
        }
    }

    public void Save(LicensePersistentState state)
    {
        var plain = JsonSerializer.SerializeToUtf8Bytes(state, LicenseJson.Options);
        try
        {
            // Plaintext is capped at 240 KiB (245760 bytes). This leaves 16 KiB for the growth
            // DPAPI adds, so the sealed file stays within Load's 256 KiB bound.
            if (plain.Length > 240 * 1024)
            {
                throw new InvalidDataException("机器授权状态超限。");
            }

            var cipher = ProtectedData.Protect(plain, Entropy, DataProtectionScope.LocalMachine);
            WriteAtomic("state.dpapi", cipher);
        }
        finally
        {
            // Wipes the plaintext even when the size check or sealing throws.
            CryptographicOperations.ZeroMemory(plain);
        }
    }

    /// <summary>
    /// Returns the raw unsealed bytes without parsing them and without wiping them, so the caller
    /// owns the buffer; returns null when the file is missing.
    /// </summary>
    internal byte[]? ReadBinding()
    {
        var path = Path.Combine(directory, "device-binding.dpapi");
        StorageSecurity.RejectReparseAncestors(path);
        try
        {
            using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            // The sealed binding must be between 1 and 8192 bytes.
            if (file.Length is < 1 or > 8192)
            {
                throw new InvalidDataException("设备绑定状态大小无效。");
            }

            var cipher = new byte[checked((int)file.Length)];
            file.ReadExactly(cipher);
            return ProtectedData.Unprotect(cipher, Entropy, DataProtectionScope.LocalMachine);
        }
        catch (FileNotFoundException)
        {
            return null;
        }
    }

    /// <summary>
    /// Serializes any binding type with the shared JSON options, seals it and replaces
    /// device-binding.dpapi through WriteAtomic.
    /// </summary>
    internal void SaveBinding<T>(T binding)
    {
        var plain = JsonSerializer.SerializeToUtf8Bytes(binding, LicenseJson.Options);
        try
        {
            WriteAtomic("device-binding.dpapi",
                ProtectedData.Protect(plain, Entropy, DataProtectionScope.LocalMachine));
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plain);
        }
    }

    /// <summary>
    /// Reads and unseals revocations.dpapi as strict UTF-8 text; returns null when the file is
    /// missing.
    /// </summary>
    internal string? ReadRevocationEnvelope()
    {
        var path = Path.Combine(directory, "revocations.dpapi");
        StorageSecurity.RejectReparseAncestors(path);
        try
        {
            using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            // The sealed file is limited to 64 KiB; the unsealed payload is then held to the
            // tighter 32 KiB checked below.
            if (file.Length is < 1 or > 64 * 1024L)
            {
                throw new InvalidDataException("撤销缓存大小无效。");
            }

            var cipher = new byte[checked((int)file.Length)];
            file.ReadExactly(cipher);
            var plain = ProtectedData.Unprotect(cipher, Entropy, DataProtectionScope.LocalMachine);
            try
            {
                if (plain.Length is < 1 or > 32 * 1024)
                {
                    throw new InvalidDataException("撤销缓存载荷超限。");
                }

                // With throwOnInvalidBytes set, malformed UTF-8 throws instead of being replaced
                // with U+FFFD.
                return new UTF8Encoding(false, true).GetString(plain);
            }
            finally
            {
                CryptographicOperations.ZeroMemory(plain);
            }
        }
        catch (FileNotFoundException)
        {
            return null;
        }
    }

    /// <summary>
    /// Enforces the same 1 byte to 32 KiB payload range as the reader, so a saved envelope passes
    /// the read check; an empty string is rejected, and the strict encoder throws on unpaired
    /// surrogates.
    /// </summary>
    internal void SaveRevocationEnvelope(string envelope)
    {
        var plain = new UTF8Encoding(false, true).GetBytes(envelope);
        try
        {
            if (plain.Length is < 1 or > 32 * 1024)
            {
                throw new InvalidDataException("撤销缓存载荷超限。");
            }

            var cipher = ProtectedData.Protect(plain, Entropy, DataProtectionScope.LocalMachine);
            WriteAtomic("revocations.dpapi", cipher);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plain);
        }
    }

    /// <summary>
    /// Writes a temp file with a random name in the same directory, then renames it over the
    /// target, so readers see either the old complete file or the new one.
    /// </summary>
    private void WriteAtomic(string filename, byte[] bytes)
    {
        var target = Path.Combine(directory, filename);
        var temp = Path.Combine(directory, Guid.NewGuid().ToString("N") + ".tmp");
        StorageSecurity.RejectReparseAncestors(target);
        try
        {
            // CreateNew fails on a name collision instead of reusing a file; WriteThrough plus
            // Flush(true) push the bytes to disk before the rename.
            using (var file = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None,
                4096, FileOptions.WriteThrough))
            {
                file.Write(bytes);
                file.Flush(flushToDisk: true);
            }

            // Overwrite replaces an existing target in one move.
            File.Move(temp, target, overwrite: true);
        }
        finally
        {
            // After a successful move the temp file is gone, so this only removes leftovers when
            // the write or the move threw.
            if (File.Exists(temp))
            {
                File.Delete(temp);
            }
        }
    }

    /// <summary>
    /// Builds a new DACL from scratch instead of editing the existing one.
    /// </summary>
    private static void Protect(string path, SecurityIdentifier? testOwner)
    {
        var security = new DirectorySecurity();
        // Marks the DACL protected and drops inherited rules, so the parent folder's permissions
        // do not apply.
        security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        var admins = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
        var system = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
        var authenticated = new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null);
        // Builtin Administrators own the directory unless a test owner is supplied.
        security.SetOwner(testOwner ?? admins);
        foreach (var sid in new[] { admins, system })
        {
            security.AddAccessRule(new FileSystemAccessRule(
                sid,
                FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None,
                AccessControlType.Allow));
        }

        // Authenticated users may read and list, but they have no write rights.
        security.AddAccessRule(new FileSystemAccessRule(
            authenticated,
            FileSystemRights.ReadAndExecute,
            InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
            PropagationFlags.None,
            AccessControlType.Allow));
        // Gives the test owner full control as well, so a test process without admin rights can
        // write its files.
        if (testOwner != null)
        {
            security.AddAccessRule(new FileSystemAccessRule(
                testOwner,
                FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None,
                AccessControlType.Allow));
        }

        // Applies the owner and DACL to the directory; child objects inherit through the
        // ContainerInherit and ObjectInherit flags.
        new DirectoryInfo(path).SetAccessControl(security);
    }

    /// <summary>
    /// Releases state.lock so another instance can open the directory.
    /// </summary>
    public void Dispose() => gate.Dispose();

    /// <summary>
    /// Shared by all three files; a different value would make existing files fail to unseal.
    /// </summary>
    private static readonly byte[] Entropy = "LanMouse/license-machine-state/v1"u8.ToArray();
}
