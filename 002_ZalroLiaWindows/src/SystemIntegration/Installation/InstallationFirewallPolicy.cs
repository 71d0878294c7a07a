using ZalroLia.Core.Networking;

namespace ZalroLia.Windows.SystemIntegration.Installation;

/// <summary>
/// Inbound rules bound to the program image, on domain and private networks. Peer ports are user
/// settings, so TCP is allowed on any port for the image alone; discovery listens on mDNS and its
/// fallback port.
/// </summary>
internal static class InstallationFirewallPolicy
{
    private const int Tcp = 6, Udp = 17, Inbound = 1, DomainAndPrivate = 0x1 | 0x2;
    internal static readonly string[] Names = ["桌跃 · ZalroLia 设备连接", "桌跃 · ZalroLia 设备发现"];

    internal static IReadOnlyList<InstallationFirewallRule> Create(string image) =>
    [
        new(Names[0], image, Tcp, "*", Inbound, DomainAndPrivate),
        new(Names[1], image, Udp, $"{ZalroLiaDiscoveryProtocol.MulticastPort},{ZalroLiaDiscoveryProtocol.FallbackPort}", Inbound, DomainAndPrivate),
    ];
}
