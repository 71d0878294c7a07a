namespace ZalroLia.Core.Diagnostics;

/// <summary>Measured stages of the input pipeline. Values run 0..n-1: they index histograms.</summary>
public enum InputLatencyStage
{
    OutboundQueue,
    TransportWrite,
    DispatcherQueueDelay,
    ZalroLiaTransition
}

/// <summary>Input pipeline counters. Values run 0..n-1: they index the counter array.</summary>
public enum InputPipelineCounter
{
    OutboundOverload,
    OutboundMerged
}
