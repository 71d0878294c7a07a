/*
 * Splits an installer update into two steps: DownloadAsync reports long progress values and yields
 * a ready update, which LaunchAsync then starts.
 */
using System.Security.Cryptography;
using ZalroLia.Core.Updates;

namespace ZalroLia.Windows.Updates;

internal interface IInstallerUpdateWorkflow : IDisposable
{
    Task<IReadyInstallerUpdate> DownloadAsync(UpdateRelease release, IProgress<long> progress, CancellationToken token);
}

internal interface IReadyInstallerUpdate
{
    UpdateRelease Release { get; }
    Task LaunchAsync(CancellationToken token);
}
