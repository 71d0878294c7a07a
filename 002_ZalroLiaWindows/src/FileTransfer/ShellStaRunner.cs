/*
 * Runs a delegate on a new background STA thread and exposes its result, exception or pre-start
 * cancellation as a task.
 */
using System.Threading;

namespace ZalroLia.Windows.FileTransfer;

/// <summary>Runs one bounded Shell interaction without blocking the WPF UI thread.</summary>
internal static class ShellStaRunner
{
    internal static Task<T> RunAsync<T>(Func<T> action, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(action);
        // Continuations run asynchronously, so awaiting code does not resume on the STA thread.
        var completion = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        var thread = new Thread(() =>
        {
            try
            {
                if (cancellationToken.IsCancellationRequested) completion.TrySetCanceled(cancellationToken);
                else completion.TrySetResult(action());
            }
            catch (Exception ex) { completion.TrySetException(ex); }
        })
        { IsBackground = true, Name = "ZalroLia Shell STA" };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        // WaitAsync lets the caller stop waiting on cancellation, but the thread and the action
        // keep running to completion.
        return completion.Task.WaitAsync(cancellationToken);
    }
}
