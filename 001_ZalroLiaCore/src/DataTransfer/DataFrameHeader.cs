namespace ZalroLia.Core.DataTransfer;

/// <summary>已校验的 48 字节帧头；传输层据 PayloadLength 读取负载。</summary>
public readonly record struct DataFrameHeader(
    DataFrameKind Kind,
    long Sequence,
    Guid TransferId,
    int ChunkIndex,
    int ChunkCount,
    uint Flags,
    int PayloadLength);
