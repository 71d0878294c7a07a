namespace ZalroLia.Windows.Configuration;

/// <summary>How one peer differs between two settings lists.</summary>
internal enum PeerChangeKind
{
    Added,
    Removed,
    Enabled,
    Disabled,
    Updated
}
