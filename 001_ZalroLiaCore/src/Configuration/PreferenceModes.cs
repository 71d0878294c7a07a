namespace ZalroLia.Core.Configuration;

/// <summary>
/// How the pointer takes control at a screen edge. The names are the item tags of the preferences
/// window, so each value has exactly one name.
/// </summary>
public enum EdgeSwitchMode
{
    Disabled,
    /// <summary>Control moves as soon as the pointer touches the edge.</summary>
    Immediate,
    /// <summary>Control moves once the pointer has rested at the edge for the dwell time.</summary>
    Dwell
}

/// <summary>How pointer movement reaches a peer: raw deltas, or a position on the peer's screen.</summary>
public enum MouseMovementMode
{
    Relative,
    NormalizedPosition
}

/// <summary>Which computers the lock command locks.</summary>
public enum LockScope
{
    Local,
    /// <summary>Every connected peer that granted remote locking.</summary>
    Remote,
    LocalAndRemote
}
