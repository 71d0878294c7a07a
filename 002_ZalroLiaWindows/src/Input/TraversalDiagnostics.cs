/*
 * Appends timestamped, device-tagged lines to a log in the user data directory. `Record` only
 * enqueues into a bounded channel of 256 and drops new lines when it is full. A single background
 * task, started lazily on the first `Record`, drains the channel to disk and moves the file to
 * `.bak` once it reaches 256 KiB. Any writer failure disables recording for the rest of the
 * process.
 */
using System.IO;
using System.Threading.Channels;

namespace ZalroLia.Windows.Input;

internal static class TraversalDiagnostics
{
    const long MaxLogBytes = 256L * 1024;
    const int MaxNameLength = 16;
    private static readonly Channel<string> Lines = Channel.CreateBounded<string>(new BoundedChannelOptions(256)
    {
        SingleReader = true,
        SingleWriter = false,
        FullMode = BoundedChannelFullMode.DropWrite
    });
    /// <summary>
    /// `Lazy` ensures only one drain task is ever started.
    /// </summary>
    private static readonly Lazy<Task> Writer = new(() => Task.Run(WriteLoopAsync));

    internal static string LogPath => Path.Combine(SystemIntegration.UserDataStorage.DirectoryPath, "continuous-traversal.log");

    internal static void Initialize(string deviceName, Guid deviceId)
    {
        // Example: a 19-character name is cut to its first 16 characters, then "#" and the first 8
        // hex digits of the id are appended.
        deviceTag = Label(deviceName) + "#" + Short(deviceId);
        Record("runtime-init", "diagnostics-ready");
    }

    internal static void Record(string eventName, string details)
    {
        if (disabled) return;
        // Time of day only, in local time, with no date.
        var line = $"{DateTime.Now:HH:mm:ss.fff} {deviceTag} {eventName} {details}";
        // Reading `Value` starts the writer on first use.
        _ = Writer.Value;
        // A false result when the channel is full is ignored, so the line is lost.
        Lines.Writer.TryWrite(line);
    }

    private static async Task WriteLoopAsync()
    {
        try
        {
            await foreach (var line in Lines.Reader.ReadAllAsync())
            {
                var path = LogPath;
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                // Checked before every append; the overwrite flag replaces the previous `.bak`,
                // leaving at most two files.
                if (File.Exists(path) && new FileInfo(path).Length >= MaxLogBytes)
                    File.Move(path, path + ".bak", true);
                await File.AppendAllTextAsync(path, line + Environment.NewLine).ConfigureAwait(false);
            }
        }
        catch
        {
            // The drain loop has ended, so `Record` stops enqueueing from then on.
            disabled = true;
        }
    }

    static volatile bool disabled;
    private static volatile string deviceTag = "local";

    /// <summary>
    /// `"N"` formats 32 hex digits with no dashes, and the first 8 are kept.
    /// </summary>
    internal static string Short(Guid id) => id == Guid.Empty ? "--------" : id.ToString("N")[..8];

    internal static string Label(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return "?";
        return name.Length <= MaxNameLength ? name : name[..MaxNameLength];
    }
}
