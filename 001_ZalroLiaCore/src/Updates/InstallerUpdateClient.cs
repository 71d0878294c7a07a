using System.IO;
using System.Security.Cryptography;
using ZalroLia.Core.Licensing;

namespace ZalroLia.Core.Updates;

/// <summary>
/// An installer manifest whose vendor signature and fields were checked by FetchManifestAsync.
/// </summary>
public sealed record VerifiedInstallerUpdateManifest(Version Version, string FileName, long SizeBytes, string Sha256);

/// <summary>
/// Payload of downloads/ZalroLia-&lt;version&gt;.manifest.json, a v1 envelope signed for the "release"
/// purpose. ManifestKind "installer" keeps it apart from the runtime ReleaseManifest.
/// </summary>
internal sealed record InstallerUpdatePayload(
    int PolicyVersion,
    string ManifestKind,
    string ProductId,
    string ProductVersion,
    ReleaseFile Installer);

public sealed class InstallerUpdateClient : IDisposable
{
    internal const long MaximumInstallerBytes = 1024L * 1024 * 1024;

    private readonly HttpClient http = new()
    {
        Timeout = TimeSpan.FromSeconds(30),
        MaxResponseContentBufferSize = LicenseSignature.MaximumEnvelopeBytes,
    };

    public async Task<VerifiedInstallerUpdateManifest> FetchManifestAsync(
        UpdateRelease release,
        LicenseVerifier verifier,
        CancellationToken token)
    {
        var envelope = await http.GetStringAsync(Download($"ZalroLia-{release.Version.ToString(3)}.manifest.json"), token);
        var manifest = LicenseJson.Read<InstallerUpdatePayload>(
            verifier.VerifyRaw(envelope, "release"),
            LicenseSignature.MaximumPayloadBytes);
        var installer = manifest.Installer;
        // The signed fields must name this product and the announced release, and the installer
        // must be a bare .exe name, since it becomes a file name in the cache.
        if (manifest.PolicyVersion != 1
            || manifest.ManifestKind != "installer"
            || manifest.ProductId != LicensePolicy.Default.ProductId
            || !Version.TryParse(manifest.ProductVersion, out var version)
            || version != release.Version
            || installer?.Path is not { Length: >= 5 and <= 128 } name
            || !name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
            || name.Any(c => !char.IsAsciiLetterOrDigit(c) && c is not ('-' or '.' or '_'))
            || installer.Bytes != release.SizeBytes
            || !LicensePolicy.IsHash(installer.Sha256))
            throw new InvalidDataException("安装包发行清单无效。");
        return new(version, name, installer.Bytes, installer.Sha256);
    }

    /// <summary>
    /// Streams the installer into cacheRoot, reporting the bytes received, and returns its path
    /// once its size and SHA-256 match the manifest.
    /// </summary>
    public async Task<string> DownloadAsync(
        VerifiedInstallerUpdateManifest manifest,
        string cacheRoot,
        IProgress<long>? progress,
        CancellationToken token)
    {
        Directory.CreateDirectory(cacheRoot);
        var path = Path.Combine(cacheRoot, manifest.FileName);
        var partial = path + ".partial";
        try
        {
            using (var response = await http.GetAsync(Download(manifest.FileName), HttpCompletionOption.ResponseHeadersRead, token))
            {
                response.EnsureSuccessStatusCode();
                await using var source = await response.Content.ReadAsStreamAsync(token);
                await using var target = new FileStream(partial, FileMode.Create, FileAccess.Write,
                    FileShare.None, 64 * 1024, FileOptions.Asynchronous);
                var buffer = new byte[64 * 1024];
                long received = 0;
                int read;
                while ((read = await source.ReadAsync(buffer, token)) > 0)
                {
                    received += read;
                    // A body longer than the signed size is refused before it fills the disk.
                    if (received > manifest.SizeBytes)
                        throw new InvalidDataException("安装包大小与发行清单不符。");
                    await target.WriteAsync(buffer.AsMemory(0, read), token);
                    progress?.Report(received);
                }
            }

            await ReverifyAsync(manifest, partial, token);
            File.Move(partial, path, true);
            return path;
        }
        catch
        {
            File.Delete(partial);
            throw;
        }
    }

    public static async Task ReverifyAsync(VerifiedInstallerUpdateManifest manifest, string path, CancellationToken token)
    {
        await using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read,
            64 * 1024, FileOptions.Asynchronous | FileOptions.SequentialScan);
        if (file.Length != manifest.SizeBytes
            || Convert.ToHexStringLower(await SHA256.HashDataAsync(file, token)) != manifest.Sha256)
            throw new InvalidDataException("安装包大小或 SHA256 与发行清单不符。");
    }

    public void Dispose() => http.Dispose();

    private static Uri Download(string name) => new(UpdateEndpoints.Website, "downloads/" + name);
}
