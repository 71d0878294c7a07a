using System.IO;
using System.Text.Json;
using ZalroLia.Core.Configuration;
using ZalroLia.Windows.SystemIntegration;

namespace ZalroLia.Windows.Configuration;

internal enum SettingsLoadStatus
{
    Loaded,
    /// <summary>No settings existed; defaults were created and saved.</summary>
    CreatedDefaults,
    RecoveredFromBackup,
    DefaultsAfterCorruption
}

/// <summary>SnapshotFailed means a damaged settings file could not be copied aside.</summary>
internal sealed record SettingsLoadResult(AppSettings Settings, SettingsLoadStatus Status, bool SnapshotFailed)
{
    internal bool RequiresUserAlert => Status is SettingsLoadStatus.RecoveredFromBackup or SettingsLoadStatus.DefaultsAfterCorruption;
}

/// <summary>
/// settings.json in the user's data folder, indented JSON with default naming. Every save writes
/// the file and then its copy settings.json.bak, each through a temporary file that replaces the
/// old one. A file that cannot be read is left in place and copied to
/// settings.corrupt-&lt;UTC time&gt;.json; the backup, or else defaults, is used instead.
/// </summary>
internal static class SettingsStore
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    private static string FilePath => Path.Combine(UserDataStorage.DirectoryPath, "settings.json");

    internal static Task<SettingsLoadResult> LoadAsync() => LoadAsync(FilePath);

    internal static Task SaveAsync(AppSettings settings) => SaveAsync(settings, FilePath);

    internal static async Task<SettingsLoadResult> LoadAsync(string path)
    {
        var backup = path + ".bak";
        if (!File.Exists(path) && !File.Exists(backup))
        {
            // The new device id must survive a restart before anything else is saved.
            var created = SettingsNormalizer.Normalize(new AppSettings());
            await SaveAsync(created, path);
            return new(created, SettingsLoadStatus.CreatedDefaults, false);
        }

        if (await TryReadAsync(path) is { } loaded)
            return new(loaded, SettingsLoadStatus.Loaded, false);
        var snapshotFailed = File.Exists(path) && !TrySnapshot(path);
        return await TryReadAsync(backup) is { } recovered
            ? new(recovered, SettingsLoadStatus.RecoveredFromBackup, snapshotFailed)
            : new(SettingsNormalizer.Normalize(new AppSettings()), SettingsLoadStatus.DefaultsAfterCorruption, snapshotFailed);
    }

    internal static async Task SaveAsync(AppSettings settings, string path)
    {
        ArgumentNullException.ThrowIfNull(settings);
        var json = JsonSerializer.SerializeToUtf8Bytes(settings, Options);
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        await WriteReplacingAsync(path, json);
        await WriteReplacingAsync(path + ".bak", json);
    }

    internal static string DescribeLoadAlert(SettingsLoadResult result)
    {
        ArgumentNullException.ThrowIfNull(result);
        var what = result.Status switch
        {
            SettingsLoadStatus.RecoveredFromBackup => "设置文件无法读取，已从备份恢复上次保存的设置。",
            SettingsLoadStatus.DefaultsAfterCorruption => "设置文件及其备份都无法读取，本次使用默认设置。",
            _ => string.Empty
        };
        if (what.Length == 0) return what;
        return what + (result.SnapshotFailed
            ? "\n\n损坏的设置文件未能另存副本。"
            : "\n\n损坏的设置文件已另存为 settings.corrupt-*.json，供人工检查。");
    }

    private static async Task<AppSettings?> TryReadAsync(string path)
    {
        try
        {
            await using var stream = File.OpenRead(path);
            var settings = await JsonSerializer.DeserializeAsync<AppSettings>(stream);
            return settings is null ? null : SettingsNormalizer.Normalize(settings);
        }
        catch (Exception exception) when (exception is JsonException or IOException or UnauthorizedAccessException or NotSupportedException)
        {
            return null;
        }
    }

    private static bool TrySnapshot(string path)
    {
        try
        {
            File.Copy(path, Path.ChangeExtension(path, $".corrupt-{DateTime.UtcNow:yyyyMMddHHmmssfff}.json"));
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    private static async Task WriteReplacingAsync(string path, byte[] content)
    {
        var temporary = path + ".tmp";
        await using (var stream = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            await stream.WriteAsync(content);
            stream.Flush(flushToDisk: true);
        }
        File.Move(temporary, path, overwrite: true);
    }
}
