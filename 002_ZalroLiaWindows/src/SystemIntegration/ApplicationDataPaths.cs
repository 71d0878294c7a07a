/*
 * Computes where the program keeps its data: per-user folders under Data\Users in a program
 * directory, the legacy folders under common and local application data, and the diagnostics
 * folder. The program directory is resolved once per process, from ZalroLia.exe beside the running
 * image, and is redirected through portable-origin.json when that file is present. Any SID becomes
 * a path segment only after ValidateSid accepts it.
 */
using System.IO;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;

namespace ZalroLia.Windows.SystemIntegration;

internal static class ApplicationDataPaths
{
    internal const string LayoutMarker = "storage-layout.txt";
    internal const string LayoutVersion = "LanMouse/Data/v1";

    internal static string CurrentSid => WindowsIdentity.GetCurrent().User?.Value ?? throw new InvalidOperationException("无法确定当前用户身份。");
    /// <summary>
    /// AppContext.BaseDirectory ends with a separator, so trimming it keeps later path combinations
    /// and comparisons consistent.
    /// </summary>
    internal static string ImageDirectory => Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory);
    internal static string UserProgramDirectory => UserProgramRoot.Value;

    internal static string Data(string programDirectory) => Path.Combine(Path.GetFullPath(programDirectory), "Data");
    internal static string Users(string programDirectory) => Path.Combine(Data(programDirectory), "Users");
    /// <summary>
    /// For example, User(@"C:\App", "S-1-5-21-1-2-3-1001") yields
    /// C:\App\Data\Users\S-1-5-21-1-2-3-1001.
    /// </summary>
    internal static string User(string programDirectory, string sid) => Path.Combine(Users(programDirectory), ValidateSid(sid));
    internal static string LegacyUsers => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "LanMouse", "UserData");
    internal static string LegacyLocal => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LanMouse");

    internal static string DiagnosticsDirectory
    {
        get
        {
            // Only the host whose entry assembly contains Program may create the real diagnostics
            // directory.
            if (System.Reflection.Assembly.GetEntryAssembly() != typeof(Program).Assembly)
                throw new InvalidOperationException("测试宿主不得初始化真实程序诊断目录。");
            return CurrentSid == "S-1-5-18"
                ? StorageSecurity.EnsureServiceDirectory(ImageDirectory)
                : Path.Combine(UserDataStorage.DirectoryPath, "logs");
        }
    }

    internal static string ValidateSid(string sid)
    {
        // A SID is accepted only when parsing and reformatting it gives back the same text, so
        // non-canonical forms such as a lowercase "s-1-5-…" are rejected. Separators and colons
        // are also refused, so the SID can never escape its Users folder.
        if (new SecurityIdentifier(sid).Value != sid || sid.IndexOfAny(['/', '\\', ':']) >= 0) throw new ArgumentException("配置用户标识无效。");
        return sid;
    }

    /// <summary>
    /// Without portable-origin.json, the image's own folder is the program directory. With it, the
    /// image must sit in a protected location and match the recorded ZalroLia.exe by SHA-256, and
    /// that executable's folder is used.
    /// </summary>
    internal static string ResolveUserProgramDirectory(string image)
    {
        var portable = Path.GetDirectoryName(Path.GetFullPath(image))!;
        var marker = Path.Combine(portable, "portable-origin.json");
        if (!File.Exists(marker)) return portable;
        if (!ProtectedServiceLocation.IsProtectedImage(image)) throw new UnauthorizedAccessException("绿色桥接来源登记不在受保护程序目录中。");
        using var json = JsonDocument.Parse(File.ReadAllText(marker));
        var executable = json.RootElement.GetProperty("Executable").GetString()
            ?? throw new InvalidDataException("绿色桥接来源缺失。");
        if (!Path.IsPathFullyQualified(executable) || !Path.GetFileName(executable).Equals("ZalroLia.exe", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("绿色桥接来源无效。");
        StorageSecurity.RejectReparseAncestors(executable);
        using var portableImage = File.OpenRead(image);
        using var sourceImage = File.OpenRead(executable);
        // Both whole files must have identical SHA-256 hashes before the redirect is trusted.
        if (!CryptographicOperations.FixedTimeEquals(SHA256.HashData(portableImage), SHA256.HashData(sourceImage)))
            throw new InvalidDataException("绿色桥接与源程序版本不同，请重新启用系统集成。");
        return Path.GetDirectoryName(Path.GetFullPath(executable))!;
    }
    /// <summary>
    /// Lazy evaluates this once, on the first read of UserProgramDirectory, and a thrown exception
    /// is cached and rethrown on later reads.
    /// </summary>
    private static readonly Lazy<string> UserProgramRoot = new(() => ResolveUserProgramDirectory(Path.Combine(ImageDirectory, "ZalroLia.exe")));
}
