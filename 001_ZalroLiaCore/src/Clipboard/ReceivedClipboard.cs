/*
 * Holds the content of a received clipboard, tagged with the sending peer, the transfer, the
 * origin, the revision, the delivery mode and the control generation.
 */
namespace ZalroLia.Core.Clipboard;

public readonly record struct ReceivedClipboard(
    Guid PeerId,
    Guid TransferId,
    Guid OriginDeviceId,
    Guid OriginInstanceId,
    long Revision,
    ClipboardContent Content)
{
    public ClipboardDeliveryMode DeliveryMode { get; init; } = ClipboardDeliveryMode.Automatic;
    public int ControlGeneration { get; init; }
}
