using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using ZalroLia.Core.Networking;

namespace ZalroLia.Core.Tests;

public sealed class NetworkingTests
{
    [Fact]
    public void AnnouncementParsesBackAndMalformedPacketIsRefused()
    {
        var id = Guid.NewGuid();
        var packet = ZalroLiaDiscoveryProtocol.CreateAnnouncement(id, "书房电脑", 24800, 24801, 120, 24803);
        Assert.True(ZalroLiaDiscoveryProtocol.TryParseAnnouncement(packet, IPAddress.Loopback, out var device));
        Assert.Equal(new DiscoveredZalroLiaDevice(id, "书房电脑", IPAddress.Loopback, 24800, 24801, TimeSpan.FromSeconds(120)) { PairingPort = 24803 }, device);
        // Cutting off the last three bytes must make the announcement unreadable.
        Assert.False(ZalroLiaDiscoveryProtocol.TryParseAnnouncement(packet.AsSpan(0, packet.Length - 3), IPAddress.Loopback, out _));
        var query = ZalroLiaDiscoveryProtocol.CreateQuery();
        Assert.True(ZalroLiaDiscoveryProtocol.IsServiceQuery(query));
        // Changing byte 13 invalidates both the query and the announcement.
        query[13] = packet[13] = 0xFF;
        Assert.False(ZalroLiaDiscoveryProtocol.IsServiceQuery(query));
        Assert.False(ZalroLiaDiscoveryProtocol.TryParseAnnouncement(packet, IPAddress.Loopback, out _));
    }

    [Fact]
    public async Task BothAcceptSeeSameCodeAndPersistEachOther()
    {
        var run = await PairAsync(responderAccepts: true, forgeInitiatorFingerprint: false);
        Assert.Null(run.Errors[0]);
        Assert.Null(run.Errors[1]);
        // The code has six digits in two groups of three, and both sides must see the same one.
        Assert.Matches("^[0-9]{3} [0-9]{3}$", run.Codes[0]);
        Assert.Equal(run.Codes[0], run.Codes[1]);
        Assert.Equal(run.Devices[1], run.Persisted[0]);
        Assert.Equal(run.Devices[0], run.Persisted[1]);
    }

    [Fact]
    public async Task OneDeclinesAndNeitherPersists()
    {
        var run = await PairAsync(responderAccepts: false, forgeInitiatorFingerprint: false);
        // A decline by the responder ends the exchange with an error on both sides.
        Assert.IsType<InvalidOperationException>(run.Errors[0]);
        Assert.IsType<InvalidOperationException>(run.Errors[1]);
        Assert.Equal([null, null], run.Persisted);
    }

    [Fact]
    public async Task FingerprintNotOfTheCertificateFails()
    {
        var run = await PairAsync(responderAccepts: true, forgeInitiatorFingerprint: true);
        // The responder rejects the initiator's claimed fingerprint before any consent is asked,
        // so neither side gets a code.
        Assert.IsType<AuthenticationException>(run.Errors[1]);
        Assert.NotNull(run.Errors[0]);
        Assert.Equal([null, null], run.Codes);
        Assert.Equal([null, null], run.Persisted);
    }

    private sealed record PairRun(Exception?[] Errors, string?[] Codes, PairingDevice?[] Persisted, PairingDevice[] Devices);

    /// <summary>Index 0 is the initiator (TLS client), 1 the responder.</summary>
    private static async Task<PairRun> PairAsync(bool responderAccepts, bool forgeInitiatorFingerprint)
    {
        using X509Certificate2 initiatorCertificate = CreateCertificate(), responderCertificate = CreateCertificate();
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var client = new TcpClient();
        // The accept is started before the connect so the loopback connection has a waiting
        // listener.
        var accepting = listener.AcceptTcpClientAsync();
        await client.ConnectAsync(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
        var streams = new[] { client.GetStream(), (await accepting).GetStream() }
            .Select(inner => new SslStream(inner, false, (_, certificate, _, _) => certificate != null)).ToArray();
        // Both handshakes run together, because each side waits on the other's messages.
        await Task.WhenAll(
            streams[0].AuthenticateAsClientAsync(new SslClientAuthenticationOptions
            {
                TargetHost = "lanmouse.local",
                LocalCertificateSelectionCallback = (_, _, _, _, _) => initiatorCertificate
            }),
            streams[1].AuthenticateAsServerAsync(new SslServerAuthenticationOptions
            {
                ServerCertificate = responderCertificate,
                ClientCertificateRequired = true
            }));
        var devices = new[]
        {
            new PairingDevice(Guid.NewGuid(), "A", 24800, 24801,
                (forgeInitiatorFingerprint ? responderCertificate : initiatorCertificate).GetCertHashString(HashAlgorithmName.SHA256)),
            new PairingDevice(Guid.NewGuid(), "B", 24810, 24811, responderCertificate.GetCertHashString(HashAlgorithmName.SHA256))
        };
        var codes = new string?[2];
        var persisted = new PairingDevice?[2];
        async Task<Exception?> Run(int side)
        {
            try
            {
                // Side 0 is the initiator and names the device id it expects to reach.
                await InteractivePairingProtocol.ExchangeAsync(streams[side], devices[side], side == 0,
                    side == 0 ? devices[1].DeviceId : null,
                    (consent, _) =>
                    {
                        codes[side] = consent.VerificationCode;
                        // The initiator always consents, so the flag decides the outcome through
                        // the responder alone.
                        return Task.FromResult(side == 0 || responderAccepts);
                    },
                    (device, _) =>
                    {
                        persisted[side] = device;
                        return Task.CompletedTask;
                    },
                    CancellationToken.None);
                return null;
            }
            catch (Exception exception) { return exception; }
            // Closing, as the pairing service does, ends the other side's wait.
            finally { streams[side].Dispose(); }
        }
        var errors = await Task.WhenAll(Run(0), Run(1));
        return new PairRun(errors, codes, persisted, devices);
    }

    /// <summary>
    /// Valid from a day before to a day after now, so small clock differences cannot put the test
    /// outside the validity window.
    /// </summary>
    private static X509Certificate2 CreateCertificate() =>
        new CertificateRequest("CN=lanmouse.local", ECDsa.Create(ECCurve.NamedCurves.nistP256), HashAlgorithmName.SHA256)
            .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
}
