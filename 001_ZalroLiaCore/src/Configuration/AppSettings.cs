using System.Text.Json.Serialization;

namespace ZalroLia.Core.Configuration;

/// <summary>
/// Everything the program keeps in its settings file, serialized with default System.Text.Json
/// naming. The pairing code lives in the protected identity store, so it is not written here.
/// </summary>
public sealed class AppSettings
{
    public int SchemaVersion { get; set; } = 1;

    public Guid DeviceId { get; set; } = Guid.NewGuid();

    public string DeviceName { get; set; } = Environment.MachineName;

    /// <summary>The TCP port of the input link.</summary>
    public int Port { get; set; } = 24800;

    /// <summary>The data link always uses the port derived from <see cref="Port"/>.</summary>
    [JsonIgnore]
    public int DataPort => SettingsNormalizer.DeriveDataPort(Port);

    public int PairingPort { get; set; } = 24803;

    /// <summary>Quick connection: the first peer's host and the side of this screen it sits on.</summary>
    public string PeerHost { get; set; } = string.Empty;

    public EdgeSide RemoteEdge { get; set; } = EdgeSide.Right;

    public bool ListenOnly { get; set; }

    [JsonIgnore]
    public string PairingCode { get; set; } = string.Empty;

    public List<PeerSettings> Peers { get; set; } = [];

    public List<PortalSettings> Portals { get; set; } = [];

    public bool StartWithWindows { get; set; }

    public bool AutoStartSharing { get; set; }

    public bool MinimizeToTray { get; set; } = true;

    public bool PreventDisplaySleepWhileControlled { get; set; } = true;

    public bool EnableLocalDiscovery { get; set; } = true;

    public bool AllowPublicNetworks { get; set; }

    public bool FirstRunDiscoveryPromptCompleted { get; set; }

    public bool BlockScreenCorners { get; set; }

    public bool ResetPointerOnDualComputerSwitch { get; set; }

    public bool HideLocalCursorWhileControllingRemote { get; set; } = true;

    public bool EnableContinuousPeerSwitching { get; set; }

    public bool EnableFileClipboard { get; set; } = true;

    public bool ClipboardFollowsPointer { get; set; } = true;

    public bool AutoCheckForUpdates { get; set; } = true;

    public bool AutoDownloadUpdates { get; set; }

    public DateTimeOffset? LastAutomaticUpdateCheckUtc { get; set; }

    public EdgeSwitchMode EdgeSwitchMode { get; set; } = EdgeSwitchMode.Dwell;

    /// <summary>How long the pointer must rest at an edge in Dwell mode, 0 to 10000.</summary>
    public int EdgeDwellMilliseconds { get; set; } = 300;

    /// <summary>How many pixels from the screen border count as the edge.</summary>
    public int EdgeThickness { get; set; } = 1;

    public MouseMovementMode MouseMovementMode { get; set; } = MouseMovementMode.Relative;

    public LockScope LockScope { get; set; } = LockScope.Remote;

    public HotkeySettings Hotkeys { get; set; } = new();
}
