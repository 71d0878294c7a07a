/*
 * Downloads an update in two steps: it fetches the release's manifest, passing in the license
 * verifier, then downloads the installer into a per-user LocalApplicationData cache folder. Both
 * results are wrapped in a ready object. That object's LaunchAsync later hands the manifest and
 * file to the installer launcher. Dispose releases the shared client.
 */
using System.IO;
using ZalroLia.Core.Licensing;
using ZalroLia.Core.Updates;
using ZalroLia.Windows.Licensing;

namespace ZalroLia.Windows.Updates;

/// <summary>
/// Joins the Core download/verification use case with verified installer launch.
/// </summary>
internal sealed class InstallerUpdateWorkflow : IInstallerUpdateWorkflow
{
    private readonly InstallerUpdateClient client = new();
    private readonly LicenseVerifier verifier = VendorLicenseTrust.CreateVerifier();
    private readonly string cacheRoot = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "ZalroLia",
        "Updates");

    /// <inheritdoc />
    public async Task<IReadyInstallerUpdate> DownloadAsync(
        UpdateRelease release,
        IProgress<long>? progress,
        CancellationToken token)
    {
        // The manifest must come first because the download call takes it as input. Nothing is
        // launched here; the caller decides when to call LaunchAsync on the returned object.
        var manifest = await client.FetchManifestAsync(release, verifier, token);
        var file = await client.DownloadAsync(
            manifest,
            cacheRoot,
            progress,
            token);
        return new ReadyInstaller(release, manifest, file);
    }

    /// <inheritdoc />
    public void Dispose() => client.Dispose();

    /// <summary>
    /// Concrete user choice for installing an already-downloaded verified
    /// installer later.
    /// </summary>
    private sealed record ReadyInstaller(
        UpdateRelease Release,
        VerifiedInstallerUpdateManifest Manifest,
        string File) : IReadyInstallerUpdate
    {
        public Task LaunchAsync(CancellationToken token)
            => InstallerUpdateLauncher.LaunchAsync(Manifest, File, token);
    }
}
