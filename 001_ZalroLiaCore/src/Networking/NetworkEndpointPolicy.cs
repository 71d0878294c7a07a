using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.ExceptionServices;

namespace ZalroLia.Core.Networking;

public static class NetworkEndpointPolicy
{
    /// <summary>
    /// True when the address lies inside the prefix of an address assigned to an interface of this
    /// machine that is not down (loopback included). IPv4-mapped IPv6 addresses count as IPv4.
    /// </summary>
    public static bool IsSameSubnet(IPAddress address)
    {
        ArgumentNullException.ThrowIfNull(address);
        if (address.IsIPv4MappedToIPv6) address = address.MapToIPv4();
        var target = address.GetAddressBytes();
        foreach (var network in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (network.OperationalStatus == OperationalStatus.Down) continue;
            foreach (var unicast in network.GetIPProperties().UnicastAddresses)
            {
                var local = unicast.Address.IsIPv4MappedToIPv6 ? unicast.Address.MapToIPv4() : unicast.Address;
                if (local.AddressFamily == address.AddressFamily &&
                    HasPrefix(local.GetAddressBytes(), target, unicast.PrefixLength))
                {
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Resolves the host (a literal address needs no lookup) and connects over TCP. With the
    /// restriction on, addresses outside the local subnets are refused before any packet is sent.
    /// </summary>
    public static async Task<TcpClient> ConnectAsync(string host, int port, bool restrictToLocalSubnet, CancellationToken token)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(host);
        var addresses = IPAddress.TryParse(host, out var literal)
            ? [literal]
            : await Dns.GetHostAddressesAsync(host, token).ConfigureAwait(false);
        addresses = addresses
            .Select(a => a.IsIPv4MappedToIPv6 ? a.MapToIPv4() : a)
            .Where(a => !restrictToLocalSubnet || IsSameSubnet(a))
            .ToArray();
        if (addresses.Length == 0)
        {
            throw new IOException(restrictToLocalSubnet
                ? "对端地址不在本机局域网子网内，已拒绝连接。"
                : "无法解析对端地址。");
        }
        var client = new TcpClient();
        try
        {
            await client.ConnectAsync(addresses, port, token).ConfigureAwait(false);
            return client;
        }
        catch
        {
            client.Dispose();
            throw;
        }
    }

    private static bool HasPrefix(byte[] local, byte[] target, int prefixLength)
    {
        if (local.Length != target.Length || prefixLength < 0 || prefixLength > local.Length * 8) return false;
        var whole = prefixLength / 8;
        if (!local.AsSpan(0, whole).SequenceEqual(target.AsSpan(0, whole))) return false;
        var bits = prefixLength % 8;
        if (bits == 0) return true;
        var mask = (byte)(0xFF << (8 - bits));
        return (local[whole] & mask) == (target[whole] & mask);
    }
}

/// <summary>
/// Races connections to a peer's candidate addresses: one more attempt starts every 250 ms (or
/// as soon as one fails), at most 8 addresses, 10 s in all. The first connected client wins and
/// the others are closed.
/// </summary>
internal static class BoundedEndpointConnector
{
    private const int MaximumCandidates = 8;
    private static readonly TimeSpan Stagger = TimeSpan.FromMilliseconds(250);
    private static readonly TimeSpan TotalTimeout = TimeSpan.FromSeconds(10);

    /// <summary>The attempt number rotates which candidate starts first, so one slow address cannot lead every retry.</summary>
    internal static async Task<TcpClient> ConnectAsync(
        IReadOnlyList<IPAddress> candidates,
        int attempt,
        Func<IPAddress, CancellationToken, Task<TcpClient>> connect,
        CancellationToken token)
    {
        if (candidates.Count == 0)
            throw new IOException("没有可连接的对端地址。", new SocketException((int)SocketError.HostNotFound));
        var count = Math.Min(candidates.Count, MaximumCandidates);
        var first = (int)((uint)attempt % (uint)candidates.Count);
        var race = CancellationTokenSource.CreateLinkedTokenSource(token);
        race.CancelAfter(TotalTimeout);
        var running = new List<Task<TcpClient>>();
        var started = 0;
        Exception? failure = null;
        try
        {
            while (true)
            {
                if (started < count && !race.IsCancellationRequested)
                    running.Add(connect(candidates[(first + started++) % candidates.Count], race.Token));
                if (running.Count == 0) break;
                var delay = Task.Delay(started < count ? Stagger : Timeout.InfiniteTimeSpan, race.Token);
                var finished = await Task.WhenAny(running.Cast<Task>().Append(delay)).ConfigureAwait(false);
                if (finished == delay)
                {
                    if (race.IsCancellationRequested) break;
                    continue;
                }
                var connection = (Task<TcpClient>)finished;
                running.Remove(connection);
                if (connection.IsCompletedSuccessfully) return connection.Result;
                failure = connection.Exception?.InnerException ?? failure;
            }
            token.ThrowIfCancellationRequested();
            if (failure is not null && !race.IsCancellationRequested) ExceptionDispatchInfo.Throw(failure);
            throw new IOException("连接对端超时。", new SocketException((int)SocketError.TimedOut));
        }
        finally
        {
            race.Cancel();
            // Late winners are closed; the source is disposed once every attempt has ended.
            foreach (var loser in running)
            {
                _ = loser.ContinueWith(
                    static task => { if (task.IsCompletedSuccessfully) task.Result.Dispose(); else _ = task.Exception; },
                    CancellationToken.None,
                    TaskContinuationOptions.ExecuteSynchronously,
                    TaskScheduler.Default);
            }
            _ = Task.WhenAll(running).ContinueWith(
                _ => race.Dispose(),
                CancellationToken.None,
                TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);
        }
    }
}
