using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using ZalroLia.Core.Configuration;
using ZalroLia.Core.Updates;
using ZalroLia.Windows.Updates;

namespace ZalroLia.Windows.Tests;

public sealed class UpdatesTests
{
    [Fact]
    public async Task ReleaseOfTheRunningVersionIsNotOffered()
    {
        using var site = new HttpListener();
        site.Prefixes.Add(UpdateEndpoints.Website.ToString());
        site.Start();
        _ = Task.Run(async () => (await site.GetContextAsync()).Response.Close("""{"version":"1.0.0","sizeBytes":102}"""u8.ToArray(), false));
        using var check = new UpdateCheckController(new UpdateCheckClient(), new Version(1, 0, 0), new AppSettings(), (_, _, _) => Task.CompletedTask);
        await check.CheckAsync(true);
        Assert.Null(check.State.Available);
        Assert.Equal("当前已是最新版本（官网未提供更高版本）。", check.State.Message);
    }

    /// <summary>UpdateEndpoints reads ZALROLIA_WEBSITE once: a free loopback port is set before.</summary>
    [ModuleInitializer]
    internal static void PointWebsiteAtLoopback()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Environment.SetEnvironmentVariable("ZALROLIA_WEBSITE", $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/");
        probe.Stop();
    }
}
