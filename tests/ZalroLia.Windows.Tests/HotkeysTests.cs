using ZalroLia.Core.Configuration;
using ZalroLia.Windows.Hotkeys;

namespace ZalroLia.Windows.Tests;

public sealed class HotkeysTests
{
    [Fact]
    public void HotkeyTextRoundTripsInFixedModifierOrder()
    {
        // Parsing ignores case and the order of the input. Formatting writes the modifiers in a
        // fixed order and shortens the key name.
        var binding = HotkeyTextCodec.Parse("win+shift+ctrl+escape");
        Assert.Equal("Ctrl+Shift+Win+Esc", HotkeyTextCodec.Format(binding));
        var back = HotkeyTextCodec.Parse(HotkeyTextCodec.Format(new HotkeyBinding { Modifiers = HotkeyModifiers.Alt, VirtualKey = 0x7B }));
        Assert.Equal((HotkeyModifiers.Alt, 0x7B, true), (back.Modifiers, back.VirtualKey, back.Enabled));
        // Modifiers with no key are refused.
        Assert.Throws<InvalidOperationException>(() => HotkeyTextCodec.Parse("Ctrl+Shift"));
    }
}
