namespace ZalroLia.Core.Protocol;

/// <summary>
/// Pointer moves that the outbound queue coalesces. Relative MouseMove and anchored
/// RemoteRelativeMove deltas add up; an absolute Pointer position simply replaces the older one.
/// </summary>
public static class PointerDeltaContract
{
    /// <summary>An anchored per-sample delta for shortcut sessions in normalized mode.</summary>
    public static InputMessage Create(long sequence, int deltaX, int deltaY, int generation) =>
        new(MessageKind.RemoteRelativeMove, sequence, deltaX, deltaY, 0, generation);

    public static bool IsAnchoredDelta(InputMessage message) =>
        message.Kind == MessageKind.RemoteRelativeMove;

    /// <summary>
    /// Deltas of the same kind and generation are summed (saturating); anything else is replaced
    /// by the incoming move.
    /// </summary>
    public static InputMessage MergeMouseMove(InputMessage pending, InputMessage incoming)
    {
        if (pending.Kind != incoming.Kind || pending.Data4 != incoming.Data4 ||
            incoming.Kind is not (MessageKind.MouseMove or MessageKind.RemoteRelativeMove))
        {
            return incoming;
        }
        return incoming with
        {
            Data1 = Add(pending.Data1, incoming.Data1),
            Data2 = Add(pending.Data2, incoming.Data2)
        };
    }

    private static int Add(int left, int right) =>
        (int)Math.Clamp((long)left + right, int.MinValue, int.MaxValue);
}

/// <summary>Time limits of the outbound input pipeline.</summary>
internal static class InputPipelineLimits
{
    /// <summary>A queued message or a stalled write older than this ends the session.</summary>
    internal static TimeSpan MaximumQueueAge { get; } = TimeSpan.FromSeconds(2);

    /// <summary>Relative mouse moves are paced to at most one write per interval.</summary>
    internal static TimeSpan RelativeMoveInterval { get; } = TimeSpan.FromMilliseconds(4);
}

/// <summary>The outbound input queue fell behind; the session is dropped and rebuilt.</summary>
public sealed class InputQueueOverloadException() : IOException("输入发送积压超时，连接将重新建立。");

internal static class WireSequence
{
    /// <summary>Queued messages are numbered only when written, so every frame on the wire is newer.</summary>
    internal static InputMessage Stamp(InputMessage message, Func<long> nextSequence) =>
        message with { Sequence = nextSequence() };
}
