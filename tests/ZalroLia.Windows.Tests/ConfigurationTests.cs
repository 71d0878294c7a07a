using System.Text.Json;
using ZalroLia.Core.Configuration;
using ZalroLia.Windows.Configuration;

namespace ZalroLia.Windows.Tests;

public sealed class ConfigurationTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own folder, which Dispose removes.
    /// </summary>
    private readonly string directory = Directory.CreateTempSubdirectory("zalrolia-settings-").FullName;

    public void Dispose() => Directory.Delete(directory, recursive: true);

    [Fact]
    public async Task SavedSettingsLoadBackAndDamageFallsBackToBackupThenDefaults()
    {
        var path = Path.Combine(directory, "settings.json");
        // No file exists yet, so loading creates defaults.
        var created = await SettingsStore.LoadAsync(path);
        Assert.Equal(SettingsLoadStatus.CreatedDefaults, created.Status);

        var settings = created.Settings;
        var peer = new PeerSettings { DisplayName = "B", Host = "b.local", Port = 24800, DataPort = 24801 };
        settings.Peers.Add(peer);
        settings.Portals.Add(new PortalSettings { TargetPeerId = peer.Id, EndRatio = 0.5 });
        settings.EdgeSwitchMode = EdgeSwitchMode.Immediate;
        // Non-default values in several kinds of fields make the serialized comparison below
        // meaningful.
        settings.LastAutomaticUpdateCheckUtc = DateTimeOffset.UnixEpoch;
        await SettingsStore.SaveAsync(settings, path);
        var loaded = await SettingsStore.LoadAsync(path);
        Assert.Equal((SettingsLoadStatus.Loaded, false), (loaded.Status, loaded.RequiresUserAlert));
        Assert.Equal(JsonSerializer.Serialize(settings), JsonSerializer.Serialize(loaded.Settings));

        // A truncated file counts as damage. The backup is used, the damaged file is kept as one
        // corrupt snapshot, and the user is alerted.
        await File.WriteAllTextAsync(path, "{ \"Peers\": [");
        var recovered = await SettingsStore.LoadAsync(path);
        Assert.Equal((SettingsLoadStatus.RecoveredFromBackup, false, true), (recovered.Status, recovered.SnapshotFailed, recovered.RequiresUserAlert));
        Assert.Equal(settings.DeviceId, recovered.Settings.DeviceId);
        Assert.Single(Directory.GetFiles(directory, "settings.corrupt-*.json"));

        // A backup holding JSON null is damage too. With both files unusable, loading falls back
        // to defaults.
        await File.WriteAllTextAsync(path + ".bak", "null");
        var defaults = await SettingsStore.LoadAsync(path);
        Assert.Equal(SettingsLoadStatus.DefaultsAfterCorruption, defaults.Status);
        Assert.Empty(defaults.Settings.Peers);
        Assert.NotEmpty(SettingsStore.DescribeLoadAlert(defaults));
    }
}
