using ZalroLia.Core.Configuration;

namespace ZalroLia.Core.Tests;

public sealed class ConfigurationTests
{
    [Fact]
    public void PlannerRoutesAnEdgeToItsPortalPeerAndGraphRefusesUnknownPeer()
    {
        var peer = new PeerSettings { DisplayName = "B" };
        var portal = new PortalSettings { TargetPeerId = peer.Id, LocalEdge = EdgeSide.Left, TargetEdge = EdgeSide.Right, StartRatio = 0.5 };
        var planner = new InputRoutePlanner(new TopologyGraph([peer], [portal]));

        Assert.True(planner.TryRoute("\\\\.\\DISPLAY1", isPrimaryDisplay: true, EdgeSide.Left, 65_535, out var route));
        Assert.Equal((peer.Id, portal, 65_535), (route.PeerId, route.Portal, route.TargetNormalizedPosition));
        // The portal starts at ratio 0.5, so a left-edge position of 10_000 is refused.
        Assert.False(planner.TryRoute("primary", true, EdgeSide.Left, 10_000, out _));
        // No portal sits on the right edge.
        Assert.False(planner.TryRoute("primary", true, EdgeSide.Right, 40_000, out _));

        var stray = new PortalSettings { TargetPeerId = Guid.NewGuid() };
        // The graph throws when a portal points at an unknown peer, while the normalizer below
        // quietly drops such a portal.
        Assert.Throws<InvalidOperationException>(() => new TopologyGraph([peer], [portal, stray]));
        Assert.Equal([portal.Id], SettingsNormalizer.Normalize(new AppSettings { Peers = [peer], Portals = [portal, stray] }).Portals.Select(p => p.Id));
    }

    [Theory]
    [InlineData(HotkeyModifiers.None, 0x41)]
    [InlineData(HotkeyModifiers.Control, 0x1B)]
    [InlineData(HotkeyModifiers.Control | HotkeyModifiers.Shift, 0xA0)]
    public void SwitchShortcutWithoutUsableKeyIsDisabled(HotkeyModifiers modifiers, int key)
    {
        // Every row is a binding that Normalize turns off. Alt with 0x41 then shows that the same
        // object can be enabled again.
        var binding = new SwitchShortcutBinding { Enabled = true, Modifiers = modifiers, VirtualKey = key };
        Assert.False(SwitchShortcutBinding.Normalize(binding).Enabled);
        binding.Modifiers = HotkeyModifiers.Alt;
        binding.VirtualKey = 0x41;
        Assert.True(SwitchShortcutBinding.Normalize(binding).Enabled);
    }
}
