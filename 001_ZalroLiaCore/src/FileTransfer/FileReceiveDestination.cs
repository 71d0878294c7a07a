namespace ZalroLia.Core.FileTransfer;

public static class FileReceiveDestination
{
    /// <summary>The full path of an existing folder that is no reparse point; anything else throws.</summary>
    public static string NormalizeExisting(string directory)
    {
        var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(directory.Trim()));
        if (!Directory.Exists(full)) throw new DirectoryNotFoundException("保存位置不存在：" + full);
        if ((File.GetAttributes(full) & FileAttributes.ReparsePoint) != 0)
            throw new IOException("保存位置不能是符号链接或联接点：" + full);
        return full;
    }
}
