using System.IO;
using System.Security.Cryptography;
using ZalroLia.Core.FileTransfer;

namespace ZalroLia.Windows.ClipboardSync;

/// <summary>
/// The downloaded copy of a pasted manifest, held still while the shell copies it: every file is
/// opened for reading with others allowed only to read, then checked against the manifest's length
/// and SHA-256. The locks last until Dispose.
/// </summary>
internal sealed class FileClipboardSnapshotLease : IDisposable
{
    private readonly List<FileStream> locks;

    private FileClipboardSnapshotLease(List<FileStream> locks, IReadOnlyList<string> topPaths)
    {
        this.locks = locks;
        TopPaths = topPaths;
    }

    /// <summary>The full paths of the manifest's top-level entries, as CF_HDROP lists them.</summary>
    internal IReadOnlyList<string> TopPaths { get; }

    /// <summary>Throws IOException when an entry is missing or differs, or when canRead turns false during the check.</summary>
    internal static FileClipboardSnapshotLease Create(string root, FileTransferManifest manifest, Func<bool> canRead, Action pumpProgress)
    {
        List<FileStream> locks = [];
        try
        {
            var buffer = new byte[1 << 20];
            foreach (var entry in manifest.Entries)
            {
                var path = SafeRelativePath.CombineUnderRoot(root, entry.RelativePath);
                SafeRelativePath.EnsureNoReparsePoints(root, path);
                if (entry.Kind == FileEntryKind.Directory)
                {
                    if (!Directory.Exists(path)) throw new IOException("粘贴的文件夹缺失：" + entry.RelativePath);
                    continue;
                }
                var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1, FileOptions.SequentialScan);
                locks.Add(stream);
                using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                int read;
                while ((read = stream.Read(buffer)) > 0)
                {
                    hash.AppendData(buffer, 0, read);
                    // Keeps the window responsive while a large file is hashed.
                    pumpProgress();
                    if (!canRead()) throw new IOException("文件粘贴快照已失效。");
                }
                if (stream.Length != entry.Length || Convert.ToHexString(hash.GetHashAndReset()) != entry.Sha256)
                    throw new IOException("粘贴的文件与清单不一致：" + entry.RelativePath);
            }
            return new FileClipboardSnapshotLease(locks, [.. manifest.Entries
                .Where(entry => !entry.RelativePath.Contains('/'))
                .Select(entry => SafeRelativePath.CombineUnderRoot(root, entry.RelativePath))]);
        }
        catch
        {
            foreach (var stream in locks) stream.Dispose();
            throw;
        }
    }

    public void Dispose()
    {
        foreach (var stream in locks) stream.Dispose();
        locks.Clear();
    }
}
