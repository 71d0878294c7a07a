/*
 * Converts between hotkey text such as "Ctrl+Shift+F1" and a binding made of modifier flags plus a
 * Win32 virtual-key code. Parse accepts several spellings for the same key, while Format always
 * writes one canonical name, so text read in may come back out in a different form.
 */
using System.Globalization;
using ZalroLia.Core.Configuration;

namespace ZalroLia.Windows.Hotkeys;

/// <summary>在显示名与 Win32 虚拟键之间转换。</summary>
internal static class HotkeyTextCodec
{
    // Named keys other than letters, digits and function keys.
    private static readonly IReadOnlyDictionary<string, int> NamedKeys =
        new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
        {
            ["Left"]=0x25,["Up"]=0x26,["Right"]=0x27,["Down"]=0x28,
            ["Esc"]=0x1B,["Escape"]=0x1B,["Space"]=0x20,["空格"]=0x20,
            ["Tab"]=0x09,["Enter"]=0x0D,["Backspace"]=0x08,
            ["Delete"]=0x2E,["Insert"]=0x2D,["Home"]=0x24,["End"]=0x23,
            ["PageUp"]=0x21,["PageDown"]=0x22,["CapsLock"]=0x14,
            ["NumLock"]=0x90,["ScrollLock"]=0x91,["PrintScreen"]=0x2C,["Pause"]=0x13
        };

    /// <summary>
    /// Modifiers are always written in the order Ctrl, Alt, Shift, Win. For example, Shift|Control
    /// with key 0x70 becomes "Ctrl+Shift+F1".
    /// </summary>
    internal static string Format(HotkeyBinding binding)
    {
        var parts = new List<string>();
        if (binding.Modifiers.HasFlag(HotkeyModifiers.Control)) parts.Add("Ctrl");
        if (binding.Modifiers.HasFlag(HotkeyModifiers.Alt)) parts.Add("Alt");
        if (binding.Modifiers.HasFlag(HotkeyModifiers.Shift)) parts.Add("Shift");
        if (binding.Modifiers.HasFlag(HotkeyModifiers.Win)) parts.Add("Win");
        parts.Add(FormatKey(binding.VirtualKey));
        return string.Join('+', parts);
    }

    internal static HotkeyBinding Parse(string value)
    {
        // Because the text is split on '+', the plus key itself cannot be named as the main key.
        var parts = (value ?? string.Empty).Split('+', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 2)
            throw new InvalidOperationException("热键必须包含至少一个修饰键和一个主键。");
        var modifiers = HotkeyModifiers.None;
        // Every part except the last must be a modifier; a modifier that appears twice is simply
        // OR-ed in again.
        for (int i = 0; i < parts.Length - 1; i++)
        {
            modifiers |= parts[i].ToUpperInvariant() switch
            {
                "CTRL" or "CONTROL" => HotkeyModifiers.Control,
                "ALT" => HotkeyModifiers.Alt,
                "SHIFT" => HotkeyModifiers.Shift,
                "WIN" or "WINDOWS" => HotkeyModifiers.Win,
                _ => throw new InvalidOperationException($"未知热键修饰符：{parts[i]}")
            };
        }
        if (modifiers == HotkeyModifiers.None)
            throw new InvalidOperationException("热键至少需要 Ctrl、Alt、Shift 或 Win 中的一项。");
        return new HotkeyBinding { Modifiers = modifiers, VirtualKey = ParseKey(parts[^1]) };
    }

    private static int ParseKey(string value)
    {
        // Uppercase ASCII letters and digits share their codes with the Win32 virtual keys, so "a"
        // becomes 'A' = 0x41.
        if (value.Length == 1 && char.IsAsciiLetterOrDigit(value[0]))
            return char.ToUpperInvariant(value[0]);
        // F1 to F24 map to 0x70 to 0x87; "F5" gives 0x70 + 5 - 1 = 0x74. Text such as "F0" falls
        // through to the later checks.
        if (value.Length is 2 or 3 && (value[0] is 'F' or 'f') && int.TryParse(value[1..], out int f) && f is >= 1 and <= 24)
            return 0x70 + f - 1;
        // Raw hex codes are accepted, but mouse-button codes up to 0x06, 0xFF and the
        // Shift/Ctrl/Alt/Win keys, including their left and right variants, are refused, so a
        // modifier cannot be the main key.
        if (value.StartsWith("VK_", StringComparison.OrdinalIgnoreCase)
            && int.TryParse(value[3..], NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out int virtualKey)
            && virtualKey is > 0x06 and < 0xFF && virtualKey is not (0x10 or 0x11 or 0x12 or 0x5B or 0x5C or >= 0xA0 and <= 0xA5))
            return virtualKey;
        if (NamedKeys.TryGetValue(value, out int named)) return named;
        throw new InvalidOperationException($"未知热键主键：{value}");
    }

    /// <summary>
    /// Any code without a name is written as VK_ plus two hex digits, a form that ParseKey reads
    /// back when the code is in its allowed range.
    /// </summary>
    private static string FormatKey(int key) => key switch
    {
        >= 0x41 and <= 0x5A or >= 0x30 and <= 0x39 => ((char)key).ToString(),
        >= 0x70 and <= 0x87 => $"F{key - 0x6F}",
        0x25 => "Left",0x26 => "Up",0x27 => "Right",0x28 => "Down",
        0x1B => "Esc",0x20 => "Space",0x09 => "Tab",0x0D => "Enter",
        0x08 => "Backspace",0x2E => "Delete",0x2D => "Insert",0x24 => "Home",0x23 => "End",
        0x21 => "PageUp",0x22 => "PageDown",0x14 => "CapsLock",0x90 => "NumLock",
        0x91 => "ScrollLock",0x2C => "PrintScreen",0x13 => "Pause",
        _ => $"VK_{key:X2}"
    };
}
