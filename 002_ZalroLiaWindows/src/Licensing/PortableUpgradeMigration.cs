using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using ZalroLia.Core.Licensing;
using ZalroLia.Windows.SystemIntegration;

namespace ZalroLia.Windows.Licensing;

internal sealed record PortableUpgradeResult(int ArchivedCount, string ArchiveDirectory);

/// <summary>
/// Tidies the folder of a sealed portable EXE after an upgrade: older portable EXEs of the same
/// architecture that still carry a valid vendor seal (current or retired trust) move into
/// Archive\&lt;UTC time&gt;. Nothing else moves, and Data is never touched.
/// </summary>
internal static class PortableUpgradeMigration
{
    /// <summary>
    /// Null when nothing was archived.
    /// </summary>
    internal static PortableUpgradeResult? Reconcile(string image, PortableReleaseManifest manifest,
        LicenseVerifier verifier, LicenseVerifier? retiredVerifier)
    {
        var directory = Path.GetDirectoryName(Path.GetFullPath(image))!;
        var older = RuntimeExtras(directory, image)
            .Where(path => path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
                && IsOlderRelease(path, manifest, verifier, retiredVerifier))
            .ToArray();
        if (older.Length == 0) return null;
        var archive = Path.Combine(directory, "Archive", DateTime.UtcNow.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture));
        StorageSecurity.RejectReparseAncestors(archive);
        Directory.CreateDirectory(archive);
        foreach (var path in older) File.Move(path, Path.Combine(archive, Path.GetFileName(path)));
        return new(older.Length, archive);
    }

    /// <summary>
    /// Full paths of the executables and load-time runtime files in the folder other than the image.
    /// </summary>
    internal static string[] RuntimeExtras(string directory, string image) =>
        Directory.EnumerateFiles(directory)
            .Where(path => ReleaseManifest.IsRuntimeFile(Path.GetFileName(path))
                && !string.Equals(Path.GetFullPath(path), Path.GetFullPath(image), StringComparison.OrdinalIgnoreCase))
            .ToArray();

    private static bool IsOlderRelease(string path, PortableReleaseManifest current, LicenseVerifier verifier, LicenseVerifier? retiredVerifier)
    {
        StorageSecurity.RejectReparseAncestors(path);
        using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (!PortableReleaseSeal.HasSeal(file)) return false;
        foreach (var trust in new[] { verifier, retiredVerifier })
        {
            if (trust is null) continue;
            try
            {
                var old = PortableReleaseSeal.Verify(file, trust);
                return old.Runtime == current.Runtime && Version.Parse(old.ProductVersion) < Version.Parse(current.ProductVersion);
            }
            catch (Exception exception) when (exception is InvalidDataException or CryptographicException or JsonException or FormatException)
            {
            }
        }
        return false;
    }
}
