using System.IO;
using ZalroLia.Core.Configuration;
using ZalroLia.Windows.Configuration;
using ZalroLia.Windows.SystemIntegration;

namespace ZalroLia.Windows.Tests;

public sealed class MainWindowTests
{
    [Fact]
    public void IdentityRestartReloadsOnlyADifferentPersistedIdentity()
    {
        // A missing persisted identity, or one that differs only in letter case, counts as the
        // same identity, so there is no reload.
        Assert.False(IdentityRestartPlan.RequiresReload("AB12", null));
        Assert.False(IdentityRestartPlan.RequiresReload("AB12", "ab12"));
        Assert.True(IdentityRestartPlan.RequiresReload("AB12", "CD34"));
        var restart = IdentityRestartPlan.Create("ZalroLia.exe", 42, resumeSharing: true);
        // The parent id follows its flag directly, and resumeSharing adds the trailing flag.
        Assert.Equal(["--identity-restart-parent", "42", "--resume-sharing-after-identity-reload"], restart.ArgumentList);
    }

    [Fact]
    public async Task PairingCodeIsKeptWhenOnlyTheDiscoveryRestartFails()
    {
        var steps = new List<string>();
        // The code is saved before it is put in memory. A failed discovery restart only returns
        // false and keeps the saved code.
        var refreshed = await PairingCodePersistence.SaveAsync("ABCDEFGHJKLM",
            code => steps.Add("saved " + code), code => steps.Add("memory " + code),
            () => throw new IOException("port in use"));
        Assert.False(refreshed);
        Assert.Equal(["saved ABCDEFGHJKLM", "memory ABCDEFGHJKLM"], steps);

        steps.Clear();
        // If saving to disk throws, the exception propagates and memory is never updated.
        await Assert.ThrowsAsync<IOException>(() => PairingCodePersistence.SaveAsync("ABCDEFGHJKLM",
            _ => throw new IOException("denied"), code => steps.Add("memory " + code), () => Task.CompletedTask));
        Assert.Empty(steps);
    }

    [Fact]
    public async Task DebouncedQueueSavesTheLastValueOfABurstAndReportsFailures()
    {
        var saved = new List<string>();
        using var queue = new DebouncedConfigurationUpdateQueue<string>(
            (value, _) => { saved.Add(value); return Task.CompletedTask; }, _ => { });
        // Two schedules in one burst become a single save of the later value, and an immediate
        // schedule saves at once.
        await Task.WhenAll(queue.ScheduleAsync("first"), queue.ScheduleAsync("second"));
        await queue.ScheduleAsync("now", immediate: true);
        Assert.Equal(["second", "now"], saved);

        Exception? failure = null;
        // A failed save goes to the error callback instead of being thrown from ScheduleAsync.
        using var failing = new DebouncedConfigurationUpdateQueue<int>((_, _) => throw new IOException("disk"), error => failure = error);
        await failing.ScheduleAsync(1, immediate: true);
        Assert.IsType<IOException>(failure);
    }
}
