namespace ZalroLia.Core.Clipboard;

/// <summary>
/// 一次剪贴板快照。创建后不再改变：发送队列按引用区分快照，同一实例可同时发往多台设备。
/// </summary>
public sealed class ClipboardContent
{
    /// <summary>Unicode 文本；没有文本时为 null。</summary>
    public string? Text { get; init; }
    /// <summary>PNG 编码的图像；没有图像时为空。</summary>
    public ReadOnlyMemory<byte> Image { get; init; }
}

/// <summary>剪贴板传输清单中一种格式的编码。数值属于线路格式。</summary>
public enum ClipboardFormatKind
{
    /// <summary>UTF-8 文本。</summary>
    Text = 1,
    /// <summary>PNG 图像。</summary>
    Image = 2
}

/// <summary>剪贴板内容的送达方式。0 保留为“未设置”（default(ReceivedClipboard)）。</summary>
public enum ClipboardDeliveryMode
{
    /// <summary>本机剪贴板变化后自动推送。</summary>
    Automatic = 1,
    /// <summary>随指针控制权交接送达，带 ControlGeneration。</summary>
    ControlPlane = 2
}

public enum ClipboardAssemblyStatus
{
    Pending,
    Ignored,
    Completed,
    Rejected
}
