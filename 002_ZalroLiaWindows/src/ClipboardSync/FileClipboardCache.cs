/*
 * Creates and removes per-batch staging directories for file clipboard pastes under the user data
 * root. Create checks the size, sweeps old batches, checks free space, makes a random
 * ".clipboard-" directory and writes a sibling ".owner" marker holding a fixed ownership string. A
 * process-wide set of active directories stops one directory from being claimed twice and keeps
 * the sweep away from live batches. Dispose deletes the tree and the marker, checking for reparse
 * points at each step.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Text;
using ZalroLia.Core.FileTransfer;
using ZalroLia.Windows.SystemIntegration;

namespace ZalroLia.Windows.ClipboardSync;

/// <summary>一次已登记文件粘贴批次的暂存目录。</summary>
internal sealed class FileClipboardCache : IDisposable
{
    private const string Ownership = "ZalroLia.FileClipboard.Cache/v1";
    /// <summary>
    /// Keys compare case-insensitively, matching Windows path rules.
    /// </summary>
    private static readonly ConcurrentDictionary<string, byte> Active = new(StringComparer.OrdinalIgnoreCase);
    private readonly string root;
    private readonly string marker;
    private bool disposed;

    /// <summary>获取已确认的批次目录。</summary>
    internal string Directory { get; }

    private FileClipboardCache(string root, string directory)
    {
        this.root = root;
        Directory = directory;
        // The marker sits beside the directory rather than inside it, so it outlives a partial
        // tree delete and CleanupStale can still find it.
        marker = directory + ".owner";
        if (!Active.TryAdd(directory, 0))
            throw new IOException("文件粘贴缓存仍在使用中。");
    }

    /// <summary>在程序用户数据目录中创建私有暂存目录。</summary>
    internal static FileClipboardCache Create(long requiredBytes) =>
        Create(UserDataStorage.DirectoryPath, requiredBytes);

    internal static FileClipboardCache Create(string dataRoot, long requiredBytes)
    {
        // The upper bound is 200 × 1024³ bytes, that is 200 GiB.
        if (requiredBytes is < 0 or > 214_748_364_800)
            throw new InvalidDataException("文件粘贴大小无效。");
        var root = FileReceiveDestination.NormalizeExisting(dataRoot);
        CleanupStale(root);
        if (!System.IO.Directory.Exists(root))
            throw new DirectoryNotFoundException("程序用户数据目录不存在。");
        // Requires 16 MiB of headroom beyond the request: a 100 MiB batch needs 116 MiB free.
        if (new DriveInfo(Path.GetPathRoot(root)!).AvailableFreeSpace <
            requiredBytes + 16 * 1024 * 1024)
            throw new IOException("文件粘贴暂存空间不足，请释放磁盘空间后重试。");
        var path = Path.Combine(root, ".clipboard-" + Guid.NewGuid().ToString("N"));
        if (System.IO.Directory.Exists(path) || File.Exists(path))
            throw new IOException("文件粘贴临时目录已被占用。");
        System.IO.Directory.CreateDirectory(path);
        SafeRelativePath.EnsureNoReparsePoints(root, path);
        try
        {
            var owner = path + ".owner";
            // CreateNew fails if a marker already exists, so an existing one is never overwritten.
            using var stream = new FileStream(owner, FileMode.CreateNew,
                FileAccess.Write, FileShare.None);
            using var writer = new StreamWriter(stream, new UTF8Encoding(false));
            writer.Write(Ownership);
        }
        catch
        {
            // Removes the new directory only while it is still empty, then rethrows the original
            // error.
            if (!System.IO.Directory.EnumerateFileSystemEntries(path).Any())
                System.IO.Directory.Delete(path);
            throw;
        }
        return new(root, path);
    }

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        try
        {
            if (System.IO.Directory.Exists(Directory))
            {
                SafeRelativePath.EnsureNoReparsePoints(root, Directory);
                DeletePlainTree(Directory);
            }
            // This check runs even when the directory is gone, so a leftover marker is still
            // removed.
            SafeRelativePath.EnsureNoReparsePoints(root, marker);
            if (IsOwnedMarker(marker)) File.Delete(marker);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            System.Diagnostics.Trace.WriteLine(
                "文件剪贴板缓存暂未清理：" + ex.GetType().Name);
        }
        finally
        {
            // Release happens even if deletion failed; the kept marker lets a later sweep retry.
            Active.TryRemove(Directory, out _);
        }
    }

    private static void CleanupStale(string root)
    {
        // Handles at most 16 markers per call, which bounds the work done in Create.
        foreach (var marker in System.IO.Directory.EnumerateFiles(root, ".clipboard-*.owner").Take(16))
        {
            var name = Path.GetFileName(marker);
            // 49 characters is ".clipboard-" (11) plus 32 hex digits plus ".owner" (6).
            if (name.Length != 49 ||
                !Guid.TryParseExact(name.AsSpan(11, 32), "N", out _)) continue;
            var path = marker[..^6];
            if (Active.ContainsKey(path)) continue;
            try
            {
                SafeRelativePath.EnsureNoReparsePoints(root, marker);
                // Markers written within the last day are left alone, as are markers with foreign
                // content.
                if (File.GetLastWriteTimeUtc(marker) > DateTime.UtcNow.AddDays(-1) ||
                    !IsOwnedMarker(marker)) continue;
                // If the path is active, the constructor's IOException is caught below and the
                // entry is skipped.
                new FileClipboardCache(root, path).Dispose();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // 另一实例可能占用陈旧缓存；下次启动或批次释放时再清理。
            }
        }
    }

    /// <summary>
    /// The length check comes before reading, so files of the wrong size are never read.
    /// </summary>
    private static bool IsOwnedMarker(string path) =>
        File.Exists(path) && new FileInfo(path).Length == Ownership.Length &&
        File.ReadAllText(path) == Ownership;

    /// <summary>
    /// Every entry is checked for reparse points before it is descended into or deleted.
    /// </summary>
    private void DeletePlainTree(string directory)
    {
        SafeRelativePath.EnsureNoReparsePoints(root, directory);
        foreach (var entry in System.IO.Directory.EnumerateFileSystemEntries(directory))
        {
            SafeRelativePath.EnsureNoReparsePoints(root, entry);
            if ((File.GetAttributes(entry) & FileAttributes.Directory) != 0)
                DeletePlainTree(entry);
            else File.Delete(entry);
        }
        System.IO.Directory.Delete(directory);
    }
}
