namespace ZalroLia.Core.Protocol;

/// <summary>
/// Bounds one read. When the deadline passes first, the read is cancelled and a TimeoutException
/// carrying the caller's message is thrown; the caller's own cancellation propagates unchanged.
/// </summary>
internal static class SessionReadDeadline
{
    internal static async Task<T> RunAsync<T>(
        Func<CancellationToken, Task<T>> operation,
        TimeSpan timeout,
        CancellationToken token,
        string timeoutMessage)
    {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        deadline.CancelAfter(timeout);
        try
        {
            return await operation(deadline.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException exception) when (
            !token.IsCancellationRequested && deadline.IsCancellationRequested)
        {
            throw new TimeoutException(timeoutMessage, exception);
        }
    }
}
