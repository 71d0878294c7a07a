/*
 * Verifies a signed release envelope, parses it into a manifest record, and rejects any manifest
 * whose policy, product, runtime, version, timestamp or file list falls outside fixed limits. Both
 * public entry points call one private validator, which throws InvalidDataException on any
 * violation and otherwise returns the record; they differ only in which executable name satisfies
 * the required-executable check.
 */
using System.Collections.Immutable;
using System.Linq;

namespace ZalroLia.Core.Licensing;

public sealed record ReleaseFile(string Path, long Bytes, string Sha256);

public sealed record ReleaseManifest(
    int PolicyVersion,
    string ManifestKind,
    string ProductId,
    string Runtime,
    string ProductVersion,
    string DistributionMode,
    DateTimeOffset CreatedUtc,
    ImmutableArray<ReleaseFile> Files)
{
    /// <summary>
    /// The manifest's own file name is rejected if it appears among the listed files.
    /// </summary>
    public const string FileName = "ZalroLia.release.json";

    /// <summary>
    /// Accepts only ZalroLia.exe as the required executable.
    /// </summary>
    public static ReleaseManifest Verify(string envelope, LicenseVerifier verifier) =>
        Verify(envelope, verifier, false);

    /// <summary>
    /// Passes true, so a manifest naming LanMouse.exe instead of ZalroLia.exe still passes; every
    /// other check is unchanged.
    /// </summary>
    public static ReleaseManifest VerifyIssuerHistory(string envelope, LicenseVerifier verifier) =>
        Verify(envelope, verifier, true);

    // 发行载荷清单只支持 ZalroLia.exe。旧版尚未登记新发行指纹；验签历史稳定字段时允许
    // LanMouse.exe，但必须配合固定 bootstrap 基线与旧目录/卸载项候选收敛，绝不放宽下载或 launch。
    private static ReleaseManifest Verify(string envelope, LicenseVerifier verifier, bool allowLegacyExecutable)
    {
        // The envelope is verified with the "release" purpose before parsing, and the reader gets
        // a 32 * 1024 limit.
        var manifest = LicenseJson.Read<ReleaseManifest>(verifier.VerifyRaw(envelope, "release"), 32 * 1024);
        if (manifest.PolicyVersion != 1 ||
            manifest.ManifestKind != "runtime" ||
            manifest.ProductId != LicensePolicy.Default.ProductId ||
            manifest.Runtime is not ("win-x64" or "win-arm64") ||
            manifest.DistributionMode is not ("development" or "production") ||
            !Version.TryParse(manifest.ProductVersion, out var version) ||
            version.Revision != -1 || version.Build < 0 ||
            manifest.CreatedUtc.Offset != TimeSpan.Zero ||
            manifest.Files.IsDefaultOrEmpty || manifest.Files.Length > 64 ||
            manifest.Files.Select(f => f.Path).Distinct(StringComparer.OrdinalIgnoreCase).Count() != manifest.Files.Length ||
            !manifest.Files.Any(f => f.Path == "ZalroLia.exe" || (allowLegacyExecutable && f.Path == "LanMouse.exe")))
            throw new InvalidDataException("发行载荷清单产品、版本、架构或字段无效。");
        foreach (var file in manifest.Files)
        {
            // Allowed characters exclude separators, so every path is a single flat name; sizes
            // run from 1 byte to 1 GiB.
            if (file.Path is null || file.Path.Length is < 1 or > 128 ||
                file.Path.Any(c => !char.IsAsciiLetterOrDigit(c) && c != '-' && c != '.' && c != '_') ||
                file.Path is "." or ".." || file.Path == FileName ||
                !IsRuntimeFile(file.Path) || file.Bytes is < 1 or > 1024L * 1024 * 1024 ||
                !LicensePolicy.IsHash(file.Sha256))
                throw new InvalidDataException("发行清单文件路径、大小或哈希无效。");
        }
        return manifest;
    }

    // 发行清单是可自动执行的数据面；运行时文件必须以可执行或动态库运行时载荷闭包为准。
    public static bool IsRuntimeFile(string path) =>
        path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ||
        path.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) ||
        path.EndsWith(".deps.json", StringComparison.OrdinalIgnoreCase) ||
        path.EndsWith(".runtimeconfig.json", StringComparison.OrdinalIgnoreCase);
}
