namespace ZalroLia.Windows.Licensing;

/// <summary>
/// Whether the running release passed the integrity check, with the reason shown to the user.
/// </summary>
internal sealed record ReleaseIntegrityVerdict(bool Accepted, string Description);
