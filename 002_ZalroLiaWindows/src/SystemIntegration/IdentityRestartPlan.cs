using System.Diagnostics;
using System.Globalization;

namespace ZalroLia.Windows.SystemIntegration;

/// <summary>
/// Restarting the program when the persisted device identity is not the one in use, so the
/// running session never authenticates with a stale certificate.
/// </summary>
internal static class IdentityRestartPlan
{
    /// <summary>
    /// True only when an identity was persisted and its fingerprint differs from the running one
    /// (hex compared case-insensitively). With nothing persisted there is nothing to reload.
    /// </summary>
    internal static bool RequiresReload(string runningFingerprint, string? persistedFingerprint) =>
        !string.IsNullOrWhiteSpace(persistedFingerprint)
        && !string.Equals(runningFingerprint, persistedFingerprint, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The new instance carries --identity-restart-parent with this process id, which stops it
    /// from restarting again, and --resume-sharing-after-identity-reload when sharing was running.
    /// </summary>
    internal static ProcessStartInfo Create(string executable, int parentPid, bool resumeSharing)
    {
        var start = new ProcessStartInfo(executable) { UseShellExecute = false };
        start.ArgumentList.Add("--identity-restart-parent");
        start.ArgumentList.Add(parentPid.ToString(CultureInfo.InvariantCulture));
        if (resumeSharing)
        {
            start.ArgumentList.Add("--resume-sharing-after-identity-reload");
        }
        return start;
    }
}
