using System.IO;
using System.Text.RegularExpressions;
using ZalroLia.Core.Licensing;

namespace ZalroLia.Windows.SystemIntegration.Installation;

internal static partial class InstallationPaths
{
    internal static string Normalize(string directory)
    {
        if (string.IsNullOrWhiteSpace(directory) || !Path.IsPathFullyQualified(directory.Trim()))
            throw new ArgumentException("安装目录必须是完整路径。");
        return Path.TrimEndingDirectorySeparator(Path.GetFullPath(directory.Trim()));
    }

    /// <summary>
    /// The main program names an install directory may hold: the current one and the legacy one.
    /// </summary>
    internal static string[] Images(string? directory) =>
        directory is null ? [] : [Path.Combine(directory, "ZalroLia.exe"), Path.Combine(directory, "LanMouse.exe")];

    /// <summary>
    /// A null path is never the same as anything.
    /// </summary>
    internal static bool Same(string? left, string? right) =>
        left is not null && right is not null &&
        string.Equals(Path.TrimEndingDirectorySeparator(Path.GetFullPath(left)), Path.TrimEndingDirectorySeparator(Path.GetFullPath(right)), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The image of a service registered as "&lt;dir&gt;\ZalroLia.exe" (or LanMouse.exe) with
    /// --secure-input-service, or null when the command is not this program's.
    /// </summary>
    internal static string? ServiceImage(InstallationService? service)
    {
        if (service is null) return null;
        var match = ServiceCommand().Match(service.Command);
        if (!match.Success) return null;
        var image = match.Groups["image"].Value;
        return Path.IsPathFullyQualified(image) && Path.GetFileName(image) is { } name &&
               (name.Equals("ZalroLia.exe", StringComparison.OrdinalIgnoreCase) || name.Equals("LanMouse.exe", StringComparison.OrdinalIgnoreCase))
            ? image : null;
    }

    /// <summary>
    /// The directory may hold no linked file and no runtime file other than the main program and
    /// the legacy payload that Install removes.
    /// </summary>
    internal static void CheckPayload(string directory)
    {
        if (!Directory.Exists(directory)) return;
        foreach (var path in Directory.EnumerateFiles(directory))
        {
            var name = Path.GetFileName(path);
            if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) is not 0) throw new IOException("安装载荷存在链接：" + path);
            if (ReleaseManifest.IsRuntimeFile(name) && name is not "ZalroLia.exe" &&
                !InstallationLifecycle.LegacyFiles.Contains(name, StringComparer.Ordinal))
                throw new InvalidDataException("安装目录有额外可执行组件：" + name);
        }
    }

    [GeneratedRegex("""^\s*"(?<image>[^"]+)"\s+--secure-input-service\s*$""", RegexOptions.IgnoreCase)]
    private static partial Regex ServiceCommand();
}
