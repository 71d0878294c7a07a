using System.IO;
using System.Net;
using ZalroLia.Core.Licensing;

namespace ZalroLia.Core.Updates;

/// <summary>
/// The unsigned release description at api/v1/release.json, e.g. {"version":"1.1.0","sizeBytes":52428800}.
/// It only announces a version; the installer is trusted through its signed manifest alone.
/// </summary>
public sealed record UpdateRelease(Version Version, long SizeBytes);

public sealed class UpdateCheckClient : IDisposable
{
    private readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(30), MaxResponseContentBufferSize = 4 * 1024 };

    /// <summary>
    /// Returns the published release, whatever its version (the caller compares it), or null while
    /// the website publishes none (404). A malformed description throws InvalidDataException or
    /// JsonException.
    /// </summary>
    public async Task<UpdateRelease?> CheckAsync(CancellationToken token)
    {
        using var response = await http.GetAsync(new Uri(UpdateEndpoints.Website, "api/v1/release.json"), token);
        if (response.StatusCode == HttpStatusCode.NotFound) return null;
        response.EnsureSuccessStatusCode();
        var release = LicenseJson.Read<UpdateRelease>(await response.Content.ReadAsByteArrayAsync(token), 4 * 1024);
        // Three-part versions only: the program shows them with ToString(3) and compares them.
        if (release.Version is not { Build: >= 0, Revision: -1 }
            || release.SizeBytes is < 1 or > InstallerUpdateClient.MaximumInstallerBytes)
            throw new InvalidDataException("官网更新说明无效。");
        return release;
    }

    public void Dispose() => http.Dispose();
}
