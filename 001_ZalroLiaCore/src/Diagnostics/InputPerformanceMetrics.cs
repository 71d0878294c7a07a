/*
 * Collects input-pipeline timings into per-stage fixed-bucket histograms, along with event
 * counters and peak queue depths, all updated through Interlocked so callers on any thread never
 * take a lock. Record places each elapsed time into a bucket and raises the stage maximum, and
 * Snapshot copies every value and turns bucket counts into approximate percentiles. Stages and
 * counters are found by casting the enum to an int index, so both enums must number their values
 * from 0 without gaps. Nothing is ever reset, so all figures cover the instance's whole lifetime.
 */
namespace ZalroLia.Core.Diagnostics;

/// <summary>记录低分配、线程安全的固定桶延迟和输入管线计数。</summary>
public sealed class InputPerformanceMetrics
{
    /// <summary>提供可直接比较的 Diagnostics 桶边界。</summary>
    private static readonly double[] BoundsMilliseconds =
    {
        0.25,
        0.5,
        1,
        2,
        4,
        8,
        16,
        32,
        64,
        128,
        256,
        512,
        1000,
        2000,
        4000,
        8000
    };
    /// <summary>为指标测量提供统一开销且开销最低的进程级实例。</summary>
    public static InputPerformanceMetrics Shared { get; } = new();
    /// <summary>为延迟阶段分配固定桶内存，避免热路径生成快照集合。</summary>
    private readonly Histogram[] stages = Enum.GetValues<InputLatencyStage>().Select(_ => new Histogram()).ToArray();
    /// <summary>提供固定大小的低分配计数器，以备在运行时中使用。</summary>
    private readonly long[] counters = new long[Enum.GetValues<InputPipelineCounter>().Length];
    /// <summary>保留最大队列深度，同时避免保存耗时历史记录。</summary>
    private long outgoingDepth;
    private long incomingDepth;
    /// <summary>在时间戳计算后记录一个阶段耗时。</summary>
    public void Record(InputLatencyStage stage, TimeSpan elapsed)
    {
        // Negative durations count as zero for the maximum; they still fall in the first bucket
        // because the scan below compares them against 0.25 ms.
        var ticks = Math.Max(0, elapsed.Ticks);
        var histogram = stages[(int)stage];
        SetMaximum(ref histogram.MaximumTicks, ticks);
        var bucket = 0;
        while (bucket < BoundsMilliseconds.Length && elapsed.TotalMilliseconds > BoundsMilliseconds[bucket]) bucket++;
        Interlocked.Increment(ref histogram.Buckets[bucket]);
    }
    /// <summary>使用高精度计数器测量一个阶段。</summary>
    public void RecordSince(InputLatencyStage stage, long startedAt) => Record(stage, System.Diagnostics.Stopwatch.GetElapsedTime(startedAt));
    /// <summary>增加一个设备路由或协议计数器。</summary>
    public void Increment(InputPipelineCounter counter) => Interlocked.Increment(ref counters[(int)counter]);
    /// <summary>记录状态报告使用的某一方向上的最大队列深度。</summary>
    public void RecordQueueDepth(bool outbound, int depth)
    {
        // Depths only rise; a lower depth reported later leaves the stored peak unchanged.
        if (outbound) SetMaximum(ref outgoingDepth, depth);
        else SetMaximum(ref incomingDepth, depth);
    }
    /// <summary>获取低频报告所需的统计快照。</summary>
    public InputPerformanceSnapshot Snapshot()
    {
        var latencies = new Dictionary<string, InputLatencySummary>();
        foreach (var stage in Enum.GetValues<InputLatencyStage>())
        {
            var histogram = stages[(int)stage];
            var buckets = new long[histogram.Buckets.Length];
            // Each bucket is read atomically, but writers may run between reads, so the copy does
            // not capture one consistent instant. Samples is summed from this copy, so percentile
            // ranks stay within it.
            for (var i = 0; i < buckets.Length; i++) buckets[i] = Interlocked.Read(in histogram.Buckets[i]);
            var samples = buckets.Sum();
            var maximum = TimeSpan.FromTicks(Interlocked.Read(in histogram.MaximumTicks)).TotalMilliseconds;
            double Percentile(double percentile)
            {
                if (samples == 0) return 0;
                // Rank is the 1-based sample position for the percentile; with 10 samples, P50
                // gives rank 5 and P95 gives ceil(9.5) = 10.
                var rank = (long)Math.Ceiling(samples * percentile);
                long cumulative = 0;
                for (var i = 0; i < buckets.Length; i++)
                {
                    cumulative += buckets[i];
                    if (cumulative < rank) continue;
                    // The bucket's upper edge is reported, capped at the observed maximum so it
                    // never exceeds a real sample. If all samples took 3 ms, P50 lands in the 4 ms
                    // bucket and returns 3. The overflow bucket has no edge, so it reports the
                    // maximum.
                    return i < BoundsMilliseconds.Length ? Math.Min(BoundsMilliseconds[i], maximum) : maximum;
                }
                return maximum;
            }
            latencies.Add(stage.ToString(), new InputLatencySummary(samples, Percentile(.5), Percentile(.95), Percentile(.99), maximum));
        }
        var counters = new Dictionary<string, long>();
        // Keys are the enum member names, in the same form as the stage names in the latency
        // dictionary.
        foreach (var counter in Enum.GetValues<InputPipelineCounter>()) counters.Add(counter.ToString(), Interlocked.Read(in this.counters[(int)counter]));
        return new InputPerformanceSnapshot(latencies, counters, Interlocked.Read(in outgoingDepth), Interlocked.Read(in incomingDepth));
    }
    /// <summary>实现 CAS 循环以更新锁定无关的最大值。</summary>
    private static void SetMaximum(ref long location, long value)
    {
        // The loop retries until this value is stored or another thread has already stored one at
        // least as large. Each failed CompareExchange returns the newer value to compare against.
        var observed = Volatile.Read(ref location);
        while (value > observed)
        {
            var previous = Interlocked.CompareExchange(ref location, value, observed);
            if (previous == observed) return;
            observed = previous;
        }
    }
    /// <summary>保存一个有界的线程安全直方图。</summary>
    private sealed class Histogram
    {
        /// <summary>
        /// These are fields rather than properties so that Interlocked and SetMaximum can take them
        /// by ref.
        /// </summary>
        internal long MaximumTicks;
        internal readonly long[] Buckets = new long[BoundsMilliseconds.Length + 1];
    }
}
/// <summary>表示 JSON 安全的阶段延迟统计摘要。</summary>
public sealed record InputLatencySummary(long Samples, double P50Milliseconds, double P95Milliseconds, double P99Milliseconds, double MaximumMilliseconds);
/// <summary>表示可复用的延迟和计数器数值快照。</summary>
public sealed record InputPerformanceSnapshot(IReadOnlyDictionary<string, InputLatencySummary> Latencies, IReadOnlyDictionary<string, long> Counters, long OutboundQueueMaximumDepth, long InboundQueueMaximumDepth);
