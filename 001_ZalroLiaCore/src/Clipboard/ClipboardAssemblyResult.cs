/*
 * Holds the result of assembling a clipboard transfer. The factories below attach the received
 * clipboard only on completion, and a reason only on rejection.
 */
namespace ZalroLia.Core.Clipboard;

public readonly record struct ClipboardAssemblyResult(
    ClipboardAssemblyStatus Status,
    ReceivedClipboard? Clipboard,
    string? RejectionReason)
{
    /// <summary>
    /// Pending and Ignored carry neither a clipboard nor a reason.
    /// </summary>
    public static ClipboardAssemblyResult Pending => new(ClipboardAssemblyStatus.Pending, null, null);
    public static ClipboardAssemblyResult Ignored => new(ClipboardAssemblyStatus.Ignored, null, null);
    public static ClipboardAssemblyResult Complete(ReceivedClipboard clipboard) => new(ClipboardAssemblyStatus.Completed, clipboard, null);
    public static ClipboardAssemblyResult Reject(string reason) => new(ClipboardAssemblyStatus.Rejected, null, reason);
}
