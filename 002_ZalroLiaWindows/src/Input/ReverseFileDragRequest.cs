/*
 * Value record keying a request by peer, generation, session and start sequence.
 */
using System;

namespace ZalroLia.Windows.Input;

internal sealed record ReverseFileDragRequest(
    Guid PeerId,
    int Generation,
    Guid Session,
    long StartSequence)
{
    /// <summary>
    /// Mutable but part of record equality, so setting it changes Equals and GetHashCode.
    /// </summary>
    internal bool CompletionQueued { get; set; }
}
