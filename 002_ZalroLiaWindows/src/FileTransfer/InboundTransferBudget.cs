using System.Diagnostics.CodeAnalysis;

namespace ZalroLia.Windows.FileTransfer;

/// <summary>Bounds the received frames (and their payload bytes) that are being handled at once.</summary>
internal sealed class InboundTransferBudget(int maxFrames, long maxBytes)
{
    private readonly object sync = new();
    private int frames;
    private long bytes;

    /// <summary>False when the frame would exceed either bound.</summary>
    internal bool TryAcquire(int payloadBytes, [NotNullWhen(true)] out Lease? lease)
    {
        lock (sync)
        {
            if (frames >= maxFrames || bytes + payloadBytes > maxBytes)
            {
                lease = null;
                return false;
            }
            frames++;
            bytes += payloadBytes;
        }
        lease = new Lease(this, payloadBytes);
        return true;
    }

    private void Release(int payloadBytes)
    {
        lock (sync)
        {
            frames--;
            bytes -= payloadBytes;
        }
    }

    /// <summary>Gives its share back once, however often it is disposed.</summary>
    internal sealed class Lease(InboundTransferBudget budget, int payloadBytes) : IDisposable
    {
        private int disposed;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref disposed, 1) == 0) budget.Release(payloadBytes);
        }
    }
}
