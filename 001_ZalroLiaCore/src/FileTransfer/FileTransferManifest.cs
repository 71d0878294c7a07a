namespace ZalroLia.Core.FileTransfer;

public enum FileEntryKind
{
    File = 1,
    Directory = 2
}

/// <summary>清单中的一个文件或目录。目录没有长度、分块和哈希。</summary>
public sealed record FileTransferEntry
{
    /// <summary>以 / 分隔的规范相对路径（SafeRelativePath.Normalize 的结果）。</summary>
    public required string RelativePath { get; init; }
    public required FileEntryKind Kind { get; init; }
    public long Length { get; init; }
    /// <summary>文件内容的 SHA-256，大写十六进制；目录为 null。</summary>
    public string? Sha256 { get; init; }
    /// <summary>本条目第一个分块的全局序号。</summary>
    public int StartChunk { get; init; }
    public int ChunkCount { get; init; }
}

/// <summary>一次文件传输的内容清单；不含传输 ID，以便同一负载用于剪贴板提供和之后的拉取。</summary>
public sealed record FileTransferManifest
{
    public Guid OriginDeviceId { get; init; }
    /// <summary>不超过 96 个字符。</summary>
    public required string DisplayName { get; init; }
    public long TotalBytes { get; init; }
    public int TotalChunks { get; init; }
    /// <summary>按相对路径（忽略大小写）排序；分块编号按此顺序连续分配。</summary>
    public required IReadOnlyList<FileTransferEntry> Entries { get; init; }
}
