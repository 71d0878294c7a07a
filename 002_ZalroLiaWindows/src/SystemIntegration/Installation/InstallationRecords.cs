namespace ZalroLia.Windows.SystemIntegration.Installation;

/// <summary>
/// A service as the service manager reports it. Command is the full quoted command line, StartMode
/// is "Auto", "Manual" or "Disabled".
/// </summary>
internal sealed record InstallationService(string Command, string StartMode, string Account, bool Running);

/// <summary>
/// Image and Arguments are empty when the task has other than one program action.
/// </summary>
internal sealed record InstallationTask(string Image, string Arguments, string Xml);

/// <summary>
/// Scalar fields only, so a rule read back from a snapshot compares equal to the live one.
/// </summary>
internal sealed record InstallationFirewallRule(string Name, string Image, int Protocol, string LocalPorts, int Direction, int Profiles);

internal sealed record InstallationBackup(string Name, string BackupFile, string Hash);

/// <summary>
/// The integration found before the first Prepare, written as JSON at the state path.
/// </summary>
internal sealed class InstallationSnapshot
{
    public int Schema { get; set; } = 1;
    public string Image { get; set; } = "";
    public string? PreviousDirectory { get; set; }
    public InstallationService? Service { get; set; }
    public InstallationTask? Task { get; set; }
    public List<InstallationFirewallRule> Rules { get; set; } = [];
    public List<InstallationBackup> Backups { get; set; } = [];
    public List<ProfileTransfer> DataTransfers { get; set; } = [];
    public bool DataPlanned { get; set; }
}
