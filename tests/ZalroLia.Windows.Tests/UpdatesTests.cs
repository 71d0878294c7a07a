using System.Net;
using ZalroLia.Core.Configuration;
using ZalroLia.Core.Updates;
using ZalroLia.Windows.Updates;

namespace ZalroLia.Windows.Tests;

public sealed class UpdatesTests
{
    [Fact]
    public async Task ReleaseOfTheRunningVersionIsNotOffered()
    {
        // A local listener on the website endpoint answers one request with the running version,
        // 1.0.0.
        using var site = new HttpListener();
        site.Prefixes.Add(UpdateEndpoints.Website.ToString());
        site.Start();
        _ = Task.Run(async () => (await site.GetContextAsync()).Response.Close("""{"version":"1.0.0","sizeBytes":102}"""u8.ToArray(), false));
        using var check = new UpdateCheckController(new UpdateCheckClient(), new Version(1, 0, 0), new AppSettings(), (_, _, _) => Task.CompletedTask);
        await check.CheckAsync(true);
        // A release equal to the running version is not offered.
        Assert.Null(check.State.Available);
        Assert.Equal("当前已是最新版本（官网未提供更高版本）。", check.State.Message);
    }
}
