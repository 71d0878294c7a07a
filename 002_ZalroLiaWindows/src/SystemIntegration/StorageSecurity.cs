using System.ComponentModel;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using ZalroLia.Windows.Interop;

namespace ZalroLia.Windows.SystemIntegration;

/// <summary>
/// Path and ACL rules for the program's data folders. Every check throws on a violation.
/// </summary>
internal static class StorageSecurity
{
    internal const string SystemSid = "S-1-5-18";
    internal const string AdministratorsSid = "S-1-5-32-544";

    /// <summary>
    /// Rejects a path when it or any existing ancestor is a reparse point (symbolic link, junction
    /// or mount point). Missing parts are skipped.
    /// </summary>
    internal static void RejectReparseAncestors(string path)
    {
        for (var current = Path.GetFullPath(path); current is not null; current = Path.GetDirectoryName(current))
        {
            try
            {
                if (File.GetAttributes(current).HasFlag(FileAttributes.ReparsePoint))
                    throw new IOException("路径经过符号链接或挂载点，已拒绝：" + current);
            }
            catch (Exception exception) when (exception is FileNotFoundException or DirectoryNotFoundException)
            {
            }
        }
    }

    /// <summary>
    /// Also rejects any reparse point inside the directory. A missing directory passes.
    /// </summary>
    internal static void RejectReparseTree(string directory)
    {
        RejectReparseAncestors(directory);
        if (!Directory.Exists(directory)) return;
        foreach (var entry in Entries(directory))
            if (entry.Attributes.HasFlag(FileAttributes.ReparsePoint))
                throw new IOException("目录中含有符号链接或挂载点，已拒绝：" + entry.FullName);
    }

    /// <summary>
    /// Requires the volume that holds the directory to keep and enforce ACLs (NTFS or ReFS, not
    /// FAT or exFAT); otherwise the per-user folders under Data could not be kept apart.
    /// </summary>
    internal static void RequirePersistentAcl(string directory)
    {
        directory = Path.GetFullPath(directory);
        RejectReparseAncestors(directory);
        var volume = new char[1024];
        if (!NativeMethods.GetVolumePathNameW(directory, volume, (uint)volume.Length)
            || !NativeMethods.GetVolumeInformationW(new string(volume, 0, Array.IndexOf(volume, '\0')),
                IntPtr.Zero, 0, IntPtr.Zero, IntPtr.Zero, out var flags, IntPtr.Zero, 0))
            throw new Win32Exception();
        if ((flags & NativeMethods.FILE_PERSISTENT_ACLS) == 0)
            throw new UnauthorizedAccessException("程序目录所在磁盘不支持访问权限（如 FAT/exFAT），无法隔离各用户数据，请换到 NTFS 磁盘。");
    }

    /// <summary>
    /// Requires that only SYSTEM, Administrators and the given user hold any access to the
    /// directory and everything in it, and that each entry is owned by one of them.
    /// </summary>
    internal static void ValidateTreeAccess(string path, string sid)
    {
        RejectReparseTree(path);
        string[] allowed = [SystemSid, AdministratorsSid, ApplicationDataPaths.ValidateSid(sid)];
        foreach (var entry in Entries(path).Prepend(new DirectoryInfo(path)))
        {
            FileSystemSecurity security = entry is DirectoryInfo directory
                ? directory.GetAccessControl()
                : ((FileInfo)entry).GetAccessControl();
            // Inherit-only entries grant nothing on the entry itself.
            if (!allowed.Contains(security.GetOwner(typeof(SecurityIdentifier))?.Value)
                || security.GetAccessRules(true, true, typeof(SecurityIdentifier)).Cast<FileSystemAccessRule>().Any(rule =>
                    rule.AccessControlType == AccessControlType.Allow
                    && !rule.PropagationFlags.HasFlag(PropagationFlags.InheritOnly)
                    && !allowed.Contains(rule.IdentityReference.Value)))
                throw new UnauthorizedAccessException("用户数据的访问权限或所有者不符：" + entry.FullName);
        }
    }

    /// <summary>
    /// Creates Data and Data\Users when missing. SYSTEM and Administrators control them; signed-in
    /// users may only list them and add their own folder under Users.
    /// </summary>
    internal static void EnsureUserContainers(string programDirectory)
    {
        CreateShared(ApplicationDataPaths.Data(programDirectory), FileSystemRights.ReadAndExecute);
        CreateShared(ApplicationDataPaths.Users(programDirectory), FileSystemRights.ReadAndExecute | FileSystemRights.CreateDirectories);
    }

    /// <summary>
    /// Creates a directory that only SYSTEM, Administrators and the given user can reach; files and
    /// folders created inside inherit that.
    /// </summary>
    internal static void CreatePrivateDirectory(string path, string sid)
    {
        RejectReparseAncestors(path);
        var security = Protected();
        security.AddAccessRule(Rule(ApplicationDataPaths.ValidateSid(sid), FileSystemRights.FullControl, true));
        security.CreateDirectory(path);
    }

    /// <summary>
    /// Deletes the Data folder, with every user's data, of a program directory.
    /// </summary>
    internal static void DeleteData(string programDirectory)
    {
        var data = ApplicationDataPaths.Data(programDirectory);
        RejectReparseTree(data);
        if (Directory.Exists(data)) Directory.Delete(data, true);
    }

    /// <summary>
    /// The LocalSystem log folder beside the image, reachable only by SYSTEM and Administrators.
    /// </summary>
    internal static string EnsureServiceDirectory(string imageDirectory)
    {
        var directory = Path.Combine(Path.GetFullPath(imageDirectory), "logs");
        CreatePrivateDirectory(directory, SystemSid);
        ValidateTreeAccess(directory, SystemSid);
        return directory;
    }

    private static void CreateShared(string directory, FileSystemRights users)
    {
        RejectReparseAncestors(directory);
        if (Directory.Exists(directory)) return;
        var security = Protected();
        security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null),
            users, InheritanceFlags.None, PropagationFlags.None, AccessControlType.Allow));
        security.CreateDirectory(directory);
    }

    /// <summary>
    /// A DACL that inherits nothing and gives SYSTEM and Administrators full control.
    /// </summary>
    private static DirectorySecurity Protected()
    {
        var security = new DirectorySecurity();
        security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        security.AddAccessRule(Rule(SystemSid, FileSystemRights.FullControl, true));
        security.AddAccessRule(Rule(AdministratorsSid, FileSystemRights.FullControl, true));
        return security;
    }

    internal static FileSystemAccessRule Rule(string sid, FileSystemRights rights, bool inherit) => new(
        new SecurityIdentifier(sid), rights,
        inherit ? InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit : InheritanceFlags.None,
        PropagationFlags.None, AccessControlType.Allow);

    private static IEnumerable<FileSystemInfo> Entries(string directory) => new DirectoryInfo(directory)
        .EnumerateFileSystemInfos("*", new EnumerationOptions { RecurseSubdirectories = true, AttributesToSkip = 0 });
}
