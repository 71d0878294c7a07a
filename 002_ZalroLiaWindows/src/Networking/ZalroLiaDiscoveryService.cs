using System.Buffers.Binary;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using ZalroLia.Core.Configuration;
using ZalroLia.Core.Networking;

namespace ZalroLia.Windows.Networking;

/// <summary>
/// mDNS for the pairing service on the adapters that <see cref="WindowsNetworkProfilePolicy"/>
/// allows. It announces and queries every 30 seconds, answers queries (by multicast when asked
/// from port 5353, else straight back to the asker) and raises DeviceDiscovered for every other
/// device's announcement. When port 5353 cannot be bound the fallback port is used; every
/// multicast goes to both ports so either kind of listener hears it. Packets from outside the
/// allowed prefixes are dropped.
/// </summary>
internal sealed class ZalroLiaDiscoveryService : IAsyncDisposable
{
    private const int ReceiveBufferLength = 9000;
    private static readonly TimeSpan AnnounceInterval = TimeSpan.FromSeconds(30);
    private static readonly IPEndPoint AnyEndPoint = new(IPAddress.Any, 0);
    private readonly Guid deviceId;
    private readonly string deviceName;
    private readonly int port;
    private readonly int dataPort;
    private readonly bool enabled;
    private readonly bool allowPublicNetworks;
    private readonly CancellationTokenSource lifetime = new();
    private Task? running;
    private volatile int pairingPort;

    /// <summary>The values are taken now; a settings change needs a new service.</summary>
    internal ZalroLiaDiscoveryService(AppSettings settings)
    {
        deviceId = settings.DeviceId;
        deviceName = settings.DeviceName;
        port = settings.Port;
        dataPort = settings.DataPort;
        enabled = settings.EnableLocalDiscovery;
        allowPublicNetworks = settings.AllowPublicNetworks;
    }

    /// <summary>Advertised in TXT pairing= from the next announcement on; 0 leaves it out.</summary>
    internal int PairingPort
    {
        get => pairingPort;
        set => pairingPort = value;
    }

    internal event Action<DiscoveredZalroLiaDevice>? DeviceDiscovered;
    internal event Action<string>? StatusChanged;

    /// <summary>Does nothing when local discovery is off or the service already runs.</summary>
    internal void Start()
    {
        if (!enabled || running is not null) return;
        running = Task.Run(() => RunAsync(lifetime.Token));
    }

    public async ValueTask DisposeAsync()
    {
        lifetime.Cancel();
        if (running is not null) await running.ConfigureAwait(false);
        lifetime.Dispose();
    }

    /// <summary>
    /// Sends one query on every allowed adapter and collects the answers for the given time, one
    /// per device id and never this device. Empty when discovery is off or no adapter is allowed.
    /// </summary>
    internal static async Task<IReadOnlyList<DiscoveredZalroLiaDevice>> ScanAsync(AppSettings settings, TimeSpan duration)
    {
        if (!settings.EnableLocalDiscovery) return [];
        var prefixes = GetInterfacePrefixes(settings.AllowPublicNetworks, out _).ToArray();
        if (prefixes.Length == 0) return [];
        // An ephemeral port makes responders answer straight back to this socket.
        using var socket = OpenSocket(0);
        using var timeout = new CancellationTokenSource(duration);
        SendMulticast(socket, prefixes, ZalroLiaDiscoveryProtocol.CreateQuery());
        var found = new Dictionary<Guid, DiscoveredZalroLiaDevice>();
        var buffer = new byte[ReceiveBufferLength];
        while (await ReceiveAsync(socket, buffer, timeout.Token).ConfigureAwait(false) is { } result)
        {
            var source = (IPEndPoint)result.RemoteEndPoint;
            if (IsAllowed(source.Address, prefixes) &&
                ZalroLiaDiscoveryProtocol.TryParseAnnouncement(buffer.AsSpan(0, result.ReceivedBytes), source.Address, out var device) &&
                device.DeviceId != settings.DeviceId)
                found[device.DeviceId] = device;
        }
        return [.. found.Values];
    }

    /// <summary>
    /// The IPv4 addresses, with their prefix lengths, of the running adapters that the network
    /// profile policy allows. Empty when it allows none; reason says why, for display.
    /// </summary>
    internal static IEnumerable<UnicastIPAddressInformation> GetInterfacePrefixes(bool allowPublicNetworks, out string reason)
    {
        if (!WindowsNetworkProfilePolicy.TryGetAllowedAdapterIds(allowPublicNetworks, out var adapterIds, out reason)) return [];
        var prefixes = NetworkInterface.GetAllNetworkInterfaces()
            .Where(adapter => adapter.OperationalStatus == OperationalStatus.Up &&
                adapter.NetworkInterfaceType != NetworkInterfaceType.Loopback &&
                Guid.TryParse(adapter.Id, out var id) && adapterIds.Contains(id))
            .SelectMany(adapter => adapter.GetIPProperties().UnicastAddresses)
            .Where(unicast => unicast.Address.AddressFamily == AddressFamily.InterNetwork)
            .ToArray();
        if (prefixes.Length == 0) reason = "没有可用于局域网发现的 IPv4 网络接口";
        return prefixes;
    }

    /// <summary>
    /// One loop on one socket: the adapters are looked up again before each round of announcement
    /// and query, and receiving waits until the next round is due.
    /// </summary>
    private async Task RunAsync(CancellationToken token)
    {
        try
        {
            Socket socket;
            try { socket = OpenSocket(ZalroLiaDiscoveryProtocol.MulticastPort); }
            catch (SocketException) { socket = OpenSocket(ZalroLiaDiscoveryProtocol.FallbackPort); }
            using (socket)
            {
                var query = ZalroLiaDiscoveryProtocol.CreateQuery();
                var buffer = new byte[ReceiveBufferLength];
                var joined = new HashSet<IPAddress>();
                UnicastIPAddressInformation[] prefixes = [];
                string? status = null;
                var nextRound = 0L;
                while (!token.IsCancellationRequested)
                {
                    if (Environment.TickCount64 >= nextRound)
                    {
                        prefixes = GetInterfacePrefixes(allowPublicNetworks, out var reason).ToArray();
                        if (reason != status) StatusChanged?.Invoke(status = reason);
                        foreach (var prefix in prefixes)
                        {
                            // A group is joined once per adapter address; an adapter that went
                            // away in between is skipped.
                            if (joined.Contains(prefix.Address)) continue;
                            try
                            {
                                socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership,
                                    new MulticastOption(ZalroLiaDiscoveryProtocol.MulticastAddressV4, prefix.Address));
                                joined.Add(prefix.Address);
                            }
                            catch (SocketException) { }
                        }
                        SendMulticast(socket, prefixes, CreateAnnouncement());
                        SendMulticast(socket, prefixes, query);
                        nextRound = Environment.TickCount64 + (long)AnnounceInterval.TotalMilliseconds;
                    }
                    using var wait = CancellationTokenSource.CreateLinkedTokenSource(token);
                    wait.CancelAfter(TimeSpan.FromMilliseconds(Math.Max(1, nextRound - Environment.TickCount64)));
                    if (await ReceiveAsync(socket, buffer, wait.Token).ConfigureAwait(false) is not { } result) continue;
                    var source = (IPEndPoint)result.RemoteEndPoint;
                    if (!IsAllowed(source.Address, prefixes)) continue;
                    var packet = buffer.AsMemory(0, result.ReceivedBytes);
                    if (ZalroLiaDiscoveryProtocol.IsServiceQuery(packet.Span))
                    {
                        if (source.Port == ZalroLiaDiscoveryProtocol.MulticastPort) SendMulticast(socket, prefixes, CreateAnnouncement());
                        else
                        {
                            try { socket.SendTo(CreateAnnouncement(), source); }
                            catch (SocketException) { }
                        }
                    }
                    else if (ZalroLiaDiscoveryProtocol.TryParseAnnouncement(packet.Span, source.Address, out var device) &&
                        device.DeviceId != deviceId)
                        DeviceDiscovered?.Invoke(device);
                }
            }
        }
        catch (Exception ex) when (ex is SocketException or ArgumentException)
        {
            // A bind failure on both ports, or settings no announcement can carry, end discovery.
            if (!token.IsCancellationRequested) StatusChanged?.Invoke("局域网发现已停止：" + ex.Message);
        }
    }

    private byte[] CreateAnnouncement() =>
        ZalroLiaDiscoveryProtocol.CreateAnnouncement(deviceId, deviceName, port, dataPort, pairingPort: pairingPort);

    /// <summary>Port 0 binds an ephemeral port. Own multicasts are not looped back.</summary>
    private static Socket OpenSocket(int port)
    {
        var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        try
        {
            // 5353 is shared with the system's own mDNS responder.
            socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, 255);
            socket.MulticastLoopback = false;
            socket.Bind(new IPEndPoint(IPAddress.Any, port));
            return socket;
        }
        catch
        {
            socket.Dispose();
            throw;
        }
    }

    /// <summary>Sends through each adapter to the group on both ports; a failing adapter is skipped.</summary>
    private static void SendMulticast(Socket socket, UnicastIPAddressInformation[] prefixes, byte[] packet)
    {
        foreach (var prefix in prefixes)
        {
            try
            {
                socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface, prefix.Address.GetAddressBytes());
                socket.SendTo(packet, new IPEndPoint(ZalroLiaDiscoveryProtocol.MulticastAddressV4, ZalroLiaDiscoveryProtocol.MulticastPort));
                socket.SendTo(packet, new IPEndPoint(ZalroLiaDiscoveryProtocol.MulticastAddressV4, ZalroLiaDiscoveryProtocol.FallbackPort));
            }
            catch (SocketException) { }
        }
    }

    /// <summary>
    /// Null once the token fires. The reset that follows an answer sent to a closed port and an
    /// oversized datagram are skipped.
    /// </summary>
    private static async Task<SocketReceiveFromResult?> ReceiveAsync(Socket socket, byte[] buffer, CancellationToken token)
    {
        while (true)
        {
            try { return await socket.ReceiveFromAsync(buffer, SocketFlags.None, AnyEndPoint, token).ConfigureAwait(false); }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { return null; }
            catch (SocketException ex) when (ex.SocketErrorCode is SocketError.ConnectionReset or SocketError.MessageSize) { }
        }
    }

    private static bool IsAllowed(IPAddress source, UnicastIPAddressInformation[] prefixes)
    {
        if (source.AddressFamily != AddressFamily.InterNetwork) return false;
        var remote = BinaryPrimitives.ReadUInt32BigEndian(source.GetAddressBytes());
        foreach (var prefix in prefixes)
        {
            if (prefix.PrefixLength is < 1 or > 32) continue;
            var mask = uint.MaxValue << (32 - prefix.PrefixLength);
            if ((BinaryPrimitives.ReadUInt32BigEndian(prefix.Address.GetAddressBytes()) & mask) == (remote & mask)) return true;
        }
        return false;
    }
}
