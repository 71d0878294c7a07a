/*
 * Builds a validated snapshot of the selected files and folders, then serves their contents back
 * as fixed 524288-byte chunks. CreateAsync walks each root, rejects reparse points and colliding
 * relative paths, hashes every file with SHA-256 and numbers the chunks contiguously in sorted
 * path order. The resulting manifest is encoded once. ReadChunkAsync maps a global chunk index
 * back to a file through that manifest and the private relative-to-source path map. WithTransferId
 * reuses the same manifest, payload and map under a different identifier.
 */
using System.Security.Cryptography;

namespace ZalroLia.Core.FileTransfer;

/// <summary>呈现阶段已验证、可安全读取的传输计划。</summary>
public sealed class FileTransferPlan
{
    /// <summary>
    /// Maps each file's manifest relative path to its absolute source path; directories never
    /// appear here, since only file entries are added.
    /// </summary>
    private readonly IReadOnlyDictionary<string, string> sourcePaths;
    /// <summary>
    /// Encoded form of Manifest, produced once in CreateAsync and exposed through ManifestPayload
    /// without copying.
    /// </summary>
    private readonly byte[] manifestPayload;

    /// <summary>由哈希、分块与持久化路径共用的唯一传输身份。</summary>
    public Guid TransferId { get; }
    public FileTransferManifest Manifest { get; }
    public ReadOnlyMemory<byte> ManifestPayload => manifestPayload;

    private FileTransferPlan(
        Guid transferId,
        FileTransferManifest manifest,
        byte[] manifestPayload,
        IReadOnlyDictionary<string, string> sourcePaths)
    {
        TransferId = transferId;
        Manifest = manifest;
        this.manifestPayload = manifestPayload;
        this.sourcePaths = sourcePaths;
    }

    /// <summary>使用已经进入持久化状态机的同一个传输 ID 生成计划。</summary>
    public FileTransferPlan WithTransferId(Guid transferId)
    {
        // Only the ID changes; the new plan holds the same manifest, payload array and path map
        // references.
        if (transferId == Guid.Empty) throw new ArgumentException("传输 ID 不能为空。", nameof(transferId));
        return new FileTransferPlan(transferId, Manifest, manifestPayload, sourcePaths);
    }

    public static async Task<FileTransferPlan> CreateAsync(
        IEnumerable<string> selectedPaths,
        Guid originDeviceId,
        string displayName,
        CancellationToken cancellationToken = default,
        Guid? transferId = null)
    {
        ArgumentNullException.ThrowIfNull(selectedPaths);
        if (originDeviceId == Guid.Empty || string.IsNullOrWhiteSpace(displayName))
            throw new ArgumentException("文件传输来源设备与显示名称必须有效。");

        // Roots are compared case-insensitively after full-path resolution, so the same path
        // selected twice in different spellings collapses to one root.
        var roots = selectedPaths.Select(Path.GetFullPath).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        if (roots.Length == 0) throw new InvalidDataException("未选择任何文件或文件夹。");

        var candidates = new List<SourceCandidate>();
        // Case-insensitive, so two roots whose names differ only by case, or two separate folders
        // both named "docs", fail as duplicate destination paths.
        var relativeLookup = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var root in roots)
        {
            cancellationToken.ThrowIfCancellationRequested();
            FileAttributes attributes;
            try
            {
                attributes = File.GetAttributes(root);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                throw new InvalidDataException("无法读取所选路径：" + root, exception);
            }
            // A selected root that is itself a link is refused before its name or contents are
            // used.
            if ((attributes & FileAttributes.ReparsePoint) != 0)
                throw new InvalidDataException("不允许传输符号链接、联接点或其他重解析点。");
            // Trailing separators are trimmed first so a folder path such as "C:\data\" yields
            // "data" rather than an empty name.
            var rootName = SafeRelativePath.Normalize(Path.GetFileName(root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)));
            if ((attributes & FileAttributes.Directory) != 0)
            {
                await EnumerateDirectoryAsync(root, rootName, candidates, relativeLookup, cancellationToken).ConfigureAwait(false);
            }
            else
            {
                AddCandidate(new SourceCandidate(rootName, FileEntryKind.File, root), candidates, relativeLookup);
            }
        }

        // Single-file roots are added without the per-directory check in EnumerateDirectoryAsync,
        // so the cap is enforced again here.
        if (candidates.Count > 4096)
            throw new InvalidDataException("文件与目录条目数超过上限。");

        var entries = new List<FileTransferEntry>();
        var sourceLookup = new Dictionary<string, string>(StringComparer.Ordinal);
        long total = 0;
        int nextChunk = 0;
        // Sorting fixes the entry order and therefore the chunk numbering, independent of the
        // order the paths were selected in.
        foreach (var candidate in candidates.OrderBy(item => item.RelativePath, StringComparer.OrdinalIgnoreCase))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Directory entries take the current chunk position but consume no chunks, and
            // ReadChunkAsync never matches them.
            if (candidate.Kind == FileEntryKind.Directory)
            {
                entries.Add(new FileTransferEntry
                {
                    RelativePath = candidate.RelativePath,
                    Kind = FileEntryKind.Directory,
                    StartChunk = nextChunk
                });
                continue;
            }

            var info = new FileInfo(candidate.SourcePath);
            if (info.Length > 107374182400L)
                throw new InvalidDataException("文件超过单文件上限：" + candidate.RelativePath);
            // checked turns an overflow into an OverflowException instead of wrapping past the
            // total limit test.
            total = checked(total + info.Length);
            if (total > 214748364800L)
                throw new InvalidDataException("所选内容超过单次传输总上限。");
            // Ceiling division by the chunk size; a 1,200,000-byte file gives (1200000 + 524287) /
            // 524288 = 3 chunks, and an empty file gives 0.
            int chunkCount = info.Length == 0 ? 0 : checked((int)((info.Length + 524288L - 1) / 524288L));
            await using var stream = new FileStream(candidate.SourcePath, FileMode.Open, FileAccess.Read, FileShare.Read,
                1 << 20, FileOptions.SequentialScan | FileOptions.Asynchronous);
            var hash = await SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(false);
            entries.Add(new FileTransferEntry
            {
                RelativePath = candidate.RelativePath,
                Kind = FileEntryKind.File,
                Length = info.Length,
                Sha256 = Convert.ToHexString(hash),
                StartChunk = nextChunk,
                ChunkCount = chunkCount
            });
            sourceLookup.Add(candidate.RelativePath, candidate.SourcePath);
            // Chunk ranges are laid end to end, so a file's StartChunk equals the sum of the
            // ChunkCount values of the files sorted before it.
            nextChunk = checked(nextChunk + chunkCount);
        }

        var manifest = new FileTransferManifest
        {
            OriginDeviceId = originDeviceId,
            DisplayName = displayName.Trim().Length <= 96 ? displayName.Trim() : displayName.Trim()[..96],
            TotalBytes = total,
            TotalChunks = nextChunk,
            Entries = entries
        };
        var payload = FileTransferManifestCodec.Encode(manifest);
        // An explicitly passed Guid.Empty is rejected, but only after the full scan and hashing
        // have run.
        var id = transferId ?? Guid.NewGuid();
        if (id == Guid.Empty) throw new ArgumentException("传输 ID 不能为空。", nameof(transferId));
        return new FileTransferPlan(id, manifest, payload, sourceLookup);
    }

    public async ValueTask<FileTransferChunk> ReadChunkAsync(int chunkIndex, CancellationToken cancellationToken = default)
    {
        // Valid indices run from 0 to TotalChunks minus one across all files.
        if (chunkIndex < 0 || chunkIndex >= Manifest.TotalChunks) throw new ArgumentOutOfRangeException(nameof(chunkIndex));
        var entry = Manifest.Entries.First(candidate => candidate.Kind == FileEntryKind.File
            && chunkIndex >= candidate.StartChunk && chunkIndex < candidate.StartChunk + candidate.ChunkCount);
        // Using the 1,200,000-byte example starting at chunk 0, index 2 gives offset 2 × 524288 =
        // 1,048,576.
        long offsetInFile = (chunkIndex - entry.StartChunk) * 524288L;
        // Every chunk is full size except a file's last; the example's final chunk is 1,200,000 −
        // 1,048,576 = 151,424 bytes.
        int length = checked((int)Math.Min(524288L, entry.Length - offsetInFile));
        var payload = GC.AllocateUninitializedArray<byte>(length);
        await using var stream = new FileStream(sourcePaths[entry.RelativePath], FileMode.Open, FileAccess.Read, FileShare.Read,
            1 << 20, FileOptions.RandomAccess | FileOptions.Asynchronous);
        stream.Position = offsetInFile;
        // ReadExactlyAsync throws if the file now ends before the expected byte count instead of
        // returning a short chunk.
        await stream.ReadExactlyAsync(payload, cancellationToken).ConfigureAwait(false);
        return new FileTransferChunk(chunkIndex, payload);
    }

    private static async Task EnumerateDirectoryAsync(string rootPath, string rootRelativePath, ICollection<SourceCandidate> destination,
        ISet<string> paths, CancellationToken cancellationToken)
    {
        // Breadth-first traversal; each directory is recorded as a candidate when it is dequeued,
        // before its children are listed.
        var pending = new Queue<(string Path, string RelativePath)>();
        pending.Enqueue((rootPath, rootRelativePath));
        while (pending.TryDequeue(out var current))
        {
            cancellationToken.ThrowIfCancellationRequested();
            AddCandidate(new SourceCandidate(current.RelativePath, FileEntryKind.Directory, current.Path), destination, paths);
            string[] children;
            try
            {
                // Children are sorted so traversal and any duplicate-path error are reproducible
                // across runs.
                children = Directory.EnumerateFileSystemEntries(current.Path).OrderBy(path => path, StringComparer.OrdinalIgnoreCase).ToArray();
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                throw new InvalidDataException("无法枚举目录：" + current.RelativePath, exception);
            }
            foreach (var child in children)
            {
                var attributes = File.GetAttributes(child);
                if ((attributes & FileAttributes.ReparsePoint) != 0)
                    throw new InvalidDataException("目录包含不允许的重解析点：" + child);
                // Relative paths use "/" and go through the same normalization as root names.
                var relative = SafeRelativePath.Normalize(current.RelativePath + "/" + Path.GetFileName(child));
                if ((attributes & FileAttributes.Directory) != 0)
                    pending.Enqueue((child, relative));
                else
                    AddCandidate(new SourceCandidate(relative, FileEntryKind.File, child), destination, paths);
            }
            // Checked once per directory so an oversized tree fails during enumeration rather than
            // after it.
            if (destination.Count > 4096)
                throw new InvalidDataException("文件与目录条目数超过上限。");
            // Gives control back once per directory so a long walk does not run entirely on the
            // caller's synchronous path.
            await Task.Yield();
        }
    }

    private static void AddCandidate(SourceCandidate candidate, ICollection<SourceCandidate> destination, ISet<string> paths)
    {
        // The shared set spans all roots, so a collision anywhere in the selection stops plan
        // creation.
        if (!paths.Add(candidate.RelativePath))
            throw new InvalidDataException("所选内容在目标端产生重复路径：" + candidate.RelativePath);
        destination.Add(candidate);
    }

    /// <summary>
    /// Kind decides whether the path is hashed and chunked or only listed as a directory entry.
    /// </summary>
    private readonly record struct SourceCandidate(string RelativePath, FileEntryKind Kind, string SourcePath);
}

/// <summary>一个已经和清单绑定的数据块。</summary>
public readonly record struct FileTransferChunk(int ChunkIndex, ReadOnlyMemory<byte> Payload);
