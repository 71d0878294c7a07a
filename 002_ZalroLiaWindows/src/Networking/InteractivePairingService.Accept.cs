using System.Net;
using System.Net.Sockets;
using ZalroLia.Core.Networking;

namespace ZalroLia.Windows.Networking;

internal sealed partial class InteractivePairingService
{
    /// <summary>At most one incoming request is taken per this many milliseconds.</summary>
    private const long IncomingRequestIntervalMilliseconds = 3000;

    /// <summary>
    /// Accepts until the lifetime ends. A connection from outside the local subnets, one that
    /// comes before nextIncomingRequestAt, or one that arrives while another exchange holds the
    /// gate is closed at once. An accepted one is handled inline, so DisposeAsync, which waits for
    /// this loop, also waits for it.
    /// </summary>
    private async Task AcceptLoopAsync(TcpListener listener)
    {
        while (!lifetime.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await listener.AcceptTcpClientAsync(lifetime.Token).ConfigureAwait(false); }
            catch (SocketException) when (!lifetime.IsCancellationRequested) { continue; }
            catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException or SocketException) { return; }
            var address = ((IPEndPoint)client.Client.RemoteEndPoint!).Address;
            if (address.IsIPv4MappedToIPv6) address = address.MapToIPv4();
            if (!NetworkEndpointPolicy.IsSameSubnet(address) ||
                Environment.TickCount64 < Interlocked.Read(ref nextIncomingRequestAt) ||
                !await requestGate.WaitAsync(0).ConfigureAwait(false))
            {
                client.Dispose();
                continue;
            }
            Interlocked.Exchange(ref nextIncomingRequestAt, Environment.TickCount64 + IncomingRequestIntervalMilliseconds);
            // HandleIncomingAsync disposes the client and releases the gate.
            await HandleIncomingAsync(client, address).ConfigureAwait(false);
        }
    }
}
