using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using ZalroLia.Core.Licensing;
using ZalroLia.Core.Updates;

namespace ZalroLia.Core.Tests;

public sealed class UpdatesTests
{
    private static readonly UpdateRelease Release = new(new Version(9, 1, 0), 102);

    [Fact]
    public async Task PublishedReleaseIsRead()
    {
        // The listener answers under the clients' own website prefix, so no client needs
        // redirecting.
        using var site = Serve("api/v1/release.json", """{"version":"9.1.0","sizeBytes":102}""");
        using var client = new UpdateCheckClient();
        Assert.Equal(Release, await client.CheckAsync(CancellationToken.None));
    }

    [Fact]
    public async Task MalformedDescriptionThrows()
    {
        // A two-part version is refused as malformed, even though it parses as a Version.
        using var site = Serve("api/v1/release.json", """{"version":"9.1","sizeBytes":102}""");
        using var client = new UpdateCheckClient();
        await Assert.ThrowsAsync<InvalidDataException>(() => client.CheckAsync(CancellationToken.None));
    }

    [Fact]
    public async Task InstallerManifestFromUnknownSignerIsRefused()
    {
        using var vendor = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var forger = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var payload = new InstallerUpdatePayload(1, "installer", LicensePolicy.Default.ProductId, "9.1.0",
            new ReleaseFile("ZalroLia-9.1.0-setup.exe", 102, LicensePolicy.Hash([1])));
        // This is signed with the forger's key but under the same names the trusted vendor key
        // uses, so only the key material differs.
        using var site = Serve("downloads/ZalroLia-9.1.0.manifest.json", LicenseSignature.Sign(payload, "vendor", "release", forger));
        var verifier = new LicenseVerifier([new LicenseTrustKey("vendor", "release", Convert.ToBase64String(vendor.ExportSubjectPublicKeyInfo()))]);
        using var client = new InstallerUpdateClient();
        await Assert.ThrowsAsync<CryptographicException>(() => client.FetchManifestAsync(Release, verifier, CancellationToken.None));
    }

    [Fact]
    public async Task RevocationClientReturnsBodyOrNullWhenSiteIsDown()
    {
        using var client = new LicenseRevocationClient();
        // With no listener running the request fails, and the client returns null instead of
        // throwing.
        Assert.Null(await client.CheckAsync(CancellationToken.None));
        using var site = Serve("api/v1/client-policy.json", "signed list");
        Assert.Equal("signed list", await client.CheckAsync(CancellationToken.None));
    }

    /// <summary>
    /// The path is compared with a leading "/" added, and any other path gets 404. The loop has no
    /// exit. It ends when GetContextAsync throws after the listener is disposed.
    /// </summary>
    private static HttpListener Serve(string path, string body)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add(UpdateEndpoints.Website.ToString());
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                var context = await listener.GetContextAsync();
                var found = context.Request.Url!.AbsolutePath == "/" + path;
                context.Response.StatusCode = found ? 200 : 404;
                context.Response.Close(found ? Encoding.UTF8.GetBytes(body) : [], false);
            }
        });
        return listener;
    }
}
