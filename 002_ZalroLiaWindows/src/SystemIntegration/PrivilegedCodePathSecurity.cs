using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;

namespace ZalroLia.Windows.SystemIntegration;

/// <summary>
/// Code that runs elevated (the startup task, the service, an installer) must sit where only
/// SYSTEM, Administrators or TrustedInstaller can change or replace it.
/// </summary>
internal static class PrivilegedCodePathSecurity
{
    private const string TrustedInstallerSid = "S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464";
    private const string OwnerRightsSid = "S-1-3-4";
    /// <summary>GENERIC_ALL and GENERIC_WRITE, which FileSystemRights does not name.</summary>
    private const FileSystemRights GenericWrite = (FileSystemRights)0x50000000;
    /// <summary>Rights that alter, replace or re-permission a file.</summary>
    private const FileSystemRights FileWrite = FileSystemRights.WriteData | FileSystemRights.AppendData
        | FileSystemRights.WriteExtendedAttributes | FileSystemRights.WriteAttributes | FileSystemRights.Delete
        | FileSystemRights.ChangePermissions | FileSystemRights.TakeOwnership | GenericWrite;
    /// <summary>Rights that remove, rename or re-permission what a folder holds; adding new entries is not among them.</summary>
    private const FileSystemRights DirectoryWrite = FileSystemRights.DeleteSubdirectoriesAndFiles | FileSystemRights.Delete
        | FileSystemRights.ChangePermissions | FileSystemRights.TakeOwnership | GenericWrite;

    internal static void RequireImage(string image)
    {
        image = Path.GetFullPath(image);
        StorageSecurity.RejectReparseAncestors(image);
        RequireTrustedWrite(new FileInfo(image).GetAccessControl(), FileWrite, image);
        ValidateInstallationDirectory(Path.GetDirectoryName(image)!, false);
    }

    /// <summary>
    /// With create, a missing directory is made with a protected DACL in which the creating user
    /// may only add files, so it can place a copy that it then cannot change.
    /// </summary>
    internal static void ValidateInstallationDirectory(string directory, bool create)
    {
        directory = Path.GetFullPath(directory);
        StorageSecurity.RejectReparseAncestors(directory);
        if (create && !Directory.Exists(directory))
        {
            var security = new DirectorySecurity();
            security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
            security.AddAccessRule(StorageSecurity.Rule(StorageSecurity.SystemSid, FileSystemRights.FullControl, true));
            security.AddAccessRule(StorageSecurity.Rule(StorageSecurity.AdministratorsSid, FileSystemRights.FullControl, true));
            security.AddAccessRule(StorageSecurity.Rule("S-1-5-11", FileSystemRights.ReadAndExecute, true));
            // OWNER RIGHTS replaces the creator's implicit right to rewrite these ACLs.
            security.AddAccessRule(StorageSecurity.Rule(OwnerRightsSid, FileSystemRights.ReadAndExecute, true));
            security.AddAccessRule(StorageSecurity.Rule(ApplicationDataPaths.CurrentSid, FileSystemRights.CreateFiles, false));
            security.CreateDirectory(directory);
        }
        RequireTrustedWrite(new DirectoryInfo(directory).GetAccessControl(), DirectoryWrite, directory);
    }

    private static void RequireTrustedWrite(FileSystemSecurity security, FileSystemRights rights, string path)
    {
        var rules = security.GetAccessRules(true, true, typeof(SecurityIdentifier)).Cast<FileSystemAccessRule>()
            .Where(rule => rule.AccessControlType == AccessControlType.Allow && !rule.PropagationFlags.HasFlag(PropagationFlags.InheritOnly))
            .ToList();
        // An untrusted owner could rewrite the DACL unless an OWNER RIGHTS entry limits it.
        var owner = security.GetOwner(typeof(SecurityIdentifier))?.Value;
        if (!Trusted(owner) && !rules.Any(rule => rule.IdentityReference.Value == OwnerRightsSid)
            || rules.Any(rule => (rule.FileSystemRights & rights) != 0 && !Trusted(rule.IdentityReference.Value)))
            throw new UnauthorizedAccessException("程序路径可被非管理员修改或替换，拒绝以高权限使用：" + path);
    }

    private static bool Trusted(string? sid) =>
        sid is StorageSecurity.SystemSid or StorageSecurity.AdministratorsSid or TrustedInstallerSid;
}

/// <summary>
/// Where a service or elevated task may run an image from.
/// </summary>
internal static class ProtectedServiceLocation
{
    /// <summary>
    /// True when only SYSTEM, Administrators or TrustedInstaller can change the image and its folder.
    /// </summary>
    internal static bool IsProtectedImage(string image)
    {
        try
        {
            PrivilegedCodePathSecurity.RequireImage(image);
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }
}
