using System.Text.Json;

namespace ZalroLia.Core.Configuration;

/// <summary>
/// Deep copies, so an edited candidate never shares objects with the settings in use. The copy
/// is a JSON round trip; the pairing code is not serialized and is copied by hand.
/// </summary>
public static class SettingsSnapshot
{
    public static AppSettings Capture(AppSettings settings)
    {
        var copy = Copy(settings);
        copy.PairingCode = settings.PairingCode;
        return copy;
    }

    public static PeerSettings Capture(PeerSettings peer) => Copy(peer);

    public static PortalSettings Capture(PortalSettings portal) => Copy(portal);

    public static HotkeySettings Capture(HotkeySettings hotkeys) => Copy(hotkeys);

    private static T Copy<T>(T value) where T : class
    {
        ArgumentNullException.ThrowIfNull(value);
        return JsonSerializer.Deserialize<T>(JsonSerializer.SerializeToUtf8Bytes(value))!;
    }
}
