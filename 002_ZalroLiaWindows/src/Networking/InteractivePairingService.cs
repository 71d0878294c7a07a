/*
 * Runs a user-confirmed device pairing exchange over TLS on TCP, either as initiator toward a
 * discovered device or as responder on listeners bound to local interface addresses. Start binds
 * listeners and hands each to an accept loop; RequestAsync and incoming connections both go
 * through ExchangeGuardedAsync. That method authenticates with the local certificate identity,
 * then passes the message exchange to InteractivePairingProtocol along with the injected confirm,
 * persist and localDevice callbacks. requestGate limits outbound requests to one at a time,
 * activeRequest lets callers await it, and the lifetime token cancels exchanges on disposal.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using ZalroLia.Core.Configuration;
using ZalroLia.Core.Networking;
using ZalroLia.Core.Security;

namespace ZalroLia.Windows.Networking;

internal sealed partial class InteractivePairingService : IAsyncDisposable
{
    private readonly AppSettings settings; private readonly CertificateIdentity identity;
    /// <summary>
    /// The host supplies the callbacks: confirm gets the peer's consent request and address,
    /// persist stores the accepted device, and localDevice builds the local description from the
    /// peer address, the expected peer id (null for incoming) and the initiator flag.
    /// </summary>
    private readonly Func<PairingConsent, IPAddress, CancellationToken, Task<bool>> confirm;
    private readonly Func<PairingDevice, IPAddress, CancellationToken, Task> persist;
    private readonly Func<IPAddress, Guid?, bool, CancellationToken, Task<PairingDevice>> localDevice;
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Capacity one; RequestAsync waits on it with a zero timeout, so a second concurrent request
    /// fails at once instead of queueing.
    /// </summary>
    private readonly SemaphoreSlim requestGate = new(1, 1);
    private readonly List<TcpListener> listeners = [];
    private readonly List<Task> acceptTasks = [];
    private Task? activeRequest; private long nextIncomingRequestAt;
    internal event Action<string>? StatusChanged;
    internal event Action? Paired;
    internal InteractivePairingService(AppSettings settings, CertificateIdentity identity, Func<PairingConsent, IPAddress, CancellationToken, Task<bool>> confirm, Func<PairingDevice, IPAddress, CancellationToken, Task> persist, Func<IPAddress, Guid?, bool, CancellationToken, Task<PairingDevice>> localDevice)
    { this.settings=settings; this.identity=identity; this.confirm=confirm; this.persist=persist; this.localDevice=localDevice; }

    /// <summary>
    /// Returns false when discovery is disabled or no listener could bind. An address whose bind
    /// fails is stopped and skipped, so one busy interface does not block the others.
    /// </summary>
    internal bool Start()
    {
        if (!settings.EnableLocalDiscovery) return false;
        foreach (var prefix in ZalroLiaDiscoveryService.GetInterfacePrefixes(settings.AllowPublicNetworks, out _))
        {
            var listener = new TcpListener(prefix.Address, settings.PairingPort);
            try { listener.Start(backlog: 4); listeners.Add(listener); }
            catch (SocketException) { listener.Stop(); }
        }
        // Accept loops start only after every bind has been attempted, one loop per listener that
        // started.
        foreach (var listener in listeners) acceptTasks.Add(AcceptLoopAsync(listener));
        return listeners.Count != 0;
    }

    internal async Task RequestAsync(DiscoveredZalroLiaDevice device)
    {
        // A pairing port of 0 marks a peer that advertised no pairing endpoint.
        if (device.PairingPort == 0) throw new InvalidOperationException("对端版本不支持请求配对，请升级或使用配对码。");
        if (!NetworkEndpointPolicy.IsSameSubnet(device.Address)) throw new InvalidOperationException("只能向本机局域网设备请求配对。");
        if (!await requestGate.WaitAsync(0, lifetime.Token))
            throw new InvalidOperationException("已有配对正在进行，请先完成或取消。");
        using var client = new TcpClient(device.Address.AddressFamily);
        // Stored before awaiting so WaitForExchangeCompletionAsync and DisposeAsync can observe
        // the in-flight exchange. The gate is released in finally whether the exchange succeeds or
        // throws, and exceptions reach the caller.
        activeRequest = ExchangeGuardedAsync(client, device.Address, device, initiator: true);
        try { await activeRequest; }
        finally { requestGate.Release(); }
    }

    private async Task HandleIncomingAsync(TcpClient client, IPAddress address)
    {
        using (client)
        {
            // Failures of incoming exchanges are reported through StatusChanged instead of being
            // rethrown, and are not reported once disposal has cancelled lifetime.
            try { await ExchangeGuardedAsync(client, address, null, initiator: false).ConfigureAwait(false); }
            catch (Exception ex) when (ex is not OutOfMemoryException) { if (!lifetime.IsCancellationRequested) StatusChanged?.Invoke("配对未完成：" + ex.Message); }
            finally { requestGate.Release(); }
        }
    }

    private async Task ExchangeGuardedAsync(TcpClient client, IPAddress address, DiscoveredZalroLiaDevice? target, bool initiator)
    {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        // Ten seconds cover connecting and the TLS handshake. The later CancelAfter call replaces
        // this deadline with 90 seconds counted from the end of the handshake, leaving time for
        // the confirmation prompt.
        timeout.CancelAfter(TimeSpan.FromSeconds(10));
        if (initiator) await client.ConnectAsync(address, target!.PairingPort, timeout.Token).ConfigureAwait(false);
        client.NoDelay = true;
        using var stream = new SslStream(client.GetStream(), leaveInnerStreamOpen: false,
            userCertificateValidationCallback: (_, certificate, _, _) => certificate != null);
        if (initiator)
            await stream.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
            {
                TargetHost = "lanmouse.local",
                ClientCertificates = [identity.Certificate],
                LocalCertificateSelectionCallback = (_, _, _, _, _) => identity.Certificate,
                AllowTlsResume = false, EnabledSslProtocols = System.Security.Authentication.SslProtocols.Tls12 | System.Security.Authentication.SslProtocols.Tls13,
                CertificateRevocationCheckMode = X509RevocationMode.NoCheck
            }, timeout.Token).ConfigureAwait(false);
        else await stream.AuthenticateAsServerAsync(new SslServerAuthenticationOptions
        {
            ServerCertificate = identity.Certificate, ClientCertificateRequired = true,
            AllowTlsResume = false, EnabledSslProtocols = System.Security.Authentication.SslProtocols.Tls12 | System.Security.Authentication.SslProtocols.Tls13,
            CertificateRevocationCheckMode = X509RevocationMode.NoCheck
        }, timeout.Token).ConfigureAwait(false);
        timeout.CancelAfter(TimeSpan.FromSeconds(90));
        var localDevice = await this.localDevice(address, target?.DeviceId, initiator, timeout.Token).ConfigureAwait(false);
        // The local description is sent with this machine's certificate fingerprint, replacing
        // whatever fingerprint localDevice returned.
        await InteractivePairingProtocol.ExchangeAsync(stream, localDevice with { CertificateFingerprint = identity.Fingerprint }, initiator, target?.DeviceId,
            (consent, token) => confirm(consent, address, token), (device, token) => persist(device, address, token), timeout.Token).ConfigureAwait(false);
        StatusChanged?.Invoke("配对已完成，设备证书已固定授权");
        Paired?.Invoke();
    }

    internal async Task WaitForExchangeCompletionAsync()
    {
        // Reads the field once, so a later assignment does not change which task is awaited.
        // Exceptions other than OutOfMemoryException are swallowed; only completion matters here.
        var pending = activeRequest;
        if (pending is null) return;
        try { await pending.ConfigureAwait(false); }
        catch (Exception ex) when (ex is not OutOfMemoryException) { }
    }

    public async ValueTask DisposeAsync()
    {
        // Cancelling first stops running exchanges. Stopping the listeners then ends the accept
        // loops. The identity is disposed only after all tasks finish, because exchanges use its
        // certificate.
        lifetime.Cancel();
        foreach (var listener in listeners) listener.Stop();
        await Task.WhenAll(acceptTasks).ConfigureAwait(false);
        var pending = activeRequest; if (pending is not null) try { await pending.ConfigureAwait(false); } catch (Exception ex) when (ex is not OutOfMemoryException) { }
        identity.Dispose(); lifetime.Dispose();
    }
}
