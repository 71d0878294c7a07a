namespace ZalroLia.Core.DataTransfer;

/// <summary>数据帧种类。数值写入帧头（u16），属于线路格式，不可改动。</summary>
public enum DataFrameKind : ushort
{
    /// <summary>空心跳：空传输 ID、无分块字段、无负载。</summary>
    Heartbeat = 1,
    /// <summary>文件清单（负载为 FileTransferManifestCodec 编码），ChunkCount = max(1, TotalChunks)。</summary>
    FileManifest = 2,
    /// <summary>旧式目录清单；一次性接收端拒绝该种类。</summary>
    DirectoryManifest = 3,
    /// <summary>一个 512 KiB 文件分块，ChunkIndex 为清单内的全局分块序号。</summary>
    FileChunk = 4,
    /// <summary>接收端请求缺失分块（负载为 FileResumeMap）。</summary>
    ResumeRequest = 5,
    /// <summary>不带标志时为发送端的提交请求；带 TerminalConfirmation 时为接收端的完成确认。</summary>
    CommitResult = 6,
    /// <summary>任一方向取消文件传输，负载为 UTF-8 原因。</summary>
    Cancel = 7,
    /// <summary>已确认保存位置的文件清单，须带 ConfirmedSavedDestination。</summary>
    FileManifestAdvanced = 8,
    /// <summary>文件剪贴板能力探测（保留传输 ID）。</summary>
    FileClipboardCapability = 16,
    /// <summary>文件剪贴板提供：负载为文件清单。</summary>
    FileClipboardManifestOffer = 17,
    /// <summary>文件剪贴板拉取请求：提供 ID（16 字节）+ 清单 SHA-256（32 字节）。</summary>
    FileClipboardRequest = 18,
    /// <summary>撤回文件剪贴板提供。</summary>
    FileClipboardCancel = 19,
    /// <summary>剪贴板清单（负载为 ClipboardTransferManifest 的 JSON），其后的剪贴板分块共用同一传输 ID。</summary>
    ClipboardManifest = 20,
    /// <summary>剪贴板数据包的一个分块，ChunkIndex/ChunkCount 与清单一致。</summary>
    ClipboardChunk = 21,
    /// <summary>控制端索取剪贴板（负载为 4 字节大端控制代次）；应答以同一传输 ID 发出。</summary>
    ClipboardRequest = 22
}

/// <summary>对 DataFrame.Flags 的取值；用常量以便与 uint 直接比较和按位测试。</summary>
public static class DataFrameFlags
{
    public const uint None = 0;
    /// <summary>接收端已确认保存位置（FileManifestAdvanced、FileManifest、ResumeRequest）。</summary>
    public const uint ConfirmedSavedDestination = 1;
    /// <summary>接收端的最终完成确认（CommitResult）。</summary>
    public const uint TerminalConfirmation = 2;
}
