/*
 * Tracks trusted UTC time for licensing across wall-clock changes. It pairs an anchored wall-clock
 * reading with a monotonic timestamp. A clock that falls behind the last good time, or drifts from
 * the monotonic projection by more than two minutes, marks the guard suspect and freezes
 * LastGoodUtc. Only Restore clears the suspect flag.
 */
using System.IO;

namespace ZalroLia.Core.Licensing;

public sealed class LicenseTimeGuard
{
    private static readonly TimeSpan allowedBackwardSkew = TimeSpan.FromMinutes(2);
    private readonly TimeProvider time;
    private long wallAnchorTimestamp;
    private DateTimeOffset wallAnchorUtc;

    public LicenseTimeGuard(
        TimeProvider time,
        DateTimeOffset lastGoodUtc,
        bool suspect)
    {
        this.time = time;
        LastGoodUtc = lastGoodUtc;
        wallAnchorUtc = time.GetUtcNow();
        wallAnchorTimestamp = time.GetTimestamp();
        // With a last good time of 12:00:00, a wall clock reading 11:57:00 plus 2 minutes is still
        // earlier, so the guard starts suspect.
        IsSuspect = suspect || wallAnchorUtc + allowedBackwardSkew < lastGoodUtc;
        if (!IsSuspect)
        {
            LastGoodUtc = wallAnchorUtc > lastGoodUtc
                ? wallAnchorUtc
                : lastGoodUtc;
        }
    }

    public DateTimeOffset LastGoodUtc { get; private set; }

    public bool IsSuspect { get; private set; }

    public DateTimeOffset Observe()
    {
        var current = time.GetUtcNow();
        var projected = wallAnchorUtc + time.GetElapsedTime(wallAnchorTimestamp);
        // Duration makes drift either way count, so jumping the clock forward by more than two
        // minutes also marks the guard suspect.
        if (current + allowedBackwardSkew < LastGoodUtc
            || (current - projected).Duration() > allowedBackwardSkew)
        {
            IsSuspect = true;
        }

        var observed = current > projected ? current : projected;
        if (!IsSuspect && observed > LastGoodUtc)
        {
            LastGoodUtc = observed;
        }

        // Suspicion never lowers the returned time below LastGoodUtc.
        return observed > LastGoodUtc ? observed : LastGoodUtc;
    }

    public void Restore(DateTimeOffset certifiedUtc)
    {
        if ((time.GetUtcNow() - certifiedUtc).Duration() > allowedBackwardSkew)
        {
            throw new InvalidDataException(
                "请先将系统 UTC 时间校正到厂商恢复指令指定时间附近。");
        }

        // Re-anchoring both readings makes later projections start from the certified instant.
        wallAnchorUtc = certifiedUtc;
        wallAnchorTimestamp = time.GetTimestamp();
        LastGoodUtc = certifiedUtc;
        IsSuspect = false;
    }
}
