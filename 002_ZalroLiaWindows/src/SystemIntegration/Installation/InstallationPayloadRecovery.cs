using System.IO;
using System.Security.Cryptography;

namespace ZalroLia.Windows.SystemIntegration.Installation;

internal static class InstallationPayloadRecovery
{
    /// <summary>
    /// Each present file must open for exclusive writing, so nothing still runs or holds it and
    /// the installer can overwrite it.
    /// </summary>
    internal static void RequireReplaceable(string directory, string[] names)
    {
        foreach (var name in names)
        {
            var path = Path.Combine(directory, name);
            if (!File.Exists(path)) continue;
            if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) is not 0) throw new IOException("旧载荷存在链接：" + path);
            try { using var _ = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None); }
            catch (IOException exception) { throw new IOException($"程序文件仍被占用：{name}（{exception.Message}）", exception); }
        }
    }

    internal static string Hash(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        return Convert.ToHexString(SHA256.HashData(stream));
    }

    /// <summary>
    /// Every backup is checked against its recorded hash before and after it is copied back.
    /// </summary>
    internal static void Restore(string directory, List<InstallationBackup> backups)
    {
        foreach (var backup in backups)
        {
            if (Hash(backup.BackupFile) != backup.Hash) throw new InvalidDataException("旧载荷备份已被修改：" + backup.Name);
            var target = Path.Combine(directory, backup.Name);
            File.Copy(backup.BackupFile, target, overwrite: true);
            if (Hash(target) != backup.Hash) throw new InvalidDataException("旧载荷恢复校验失败：" + backup.Name);
        }
    }
}
