using System.Diagnostics.CodeAnalysis;

namespace ZalroLia.Core.Configuration;

/// <summary>The device name and input port typed on the main page, checked.</summary>
public sealed class LocalSettingsDraft
{
    private LocalSettingsDraft(string deviceName, int port)
    {
        DeviceName = deviceName;
        Port = port;
    }

    /// <summary>Trimmed, 1 to 64 characters.</summary>
    public string DeviceName { get; }

    public int Port { get; }

    /// <summary>On failure the reason is the text shown to the user.</summary>
    public static bool TryCreate(string deviceName, string portText, [NotNullWhen(true)] out LocalSettingsDraft? draft, out string reason)
    {
        draft = null;
        var name = (deviceName ?? string.Empty).Trim();
        if (name.Length is < 1 or > 64)
        {
            reason = "本机名称长度必须为 1–64 个字符。";
            return false;
        }
        if (!int.TryParse(portText, out var port) || port is < 1 or > 65535)
        {
            reason = "TCP 端口必须为 1–65535。";
            return false;
        }
        draft = new LocalSettingsDraft(name, port);
        reason = string.Empty;
        return true;
    }
}
