using System.Net;
using System.Net.Sockets;
using ZalroLia.Core.Configuration;
using ZalroLia.Core.DataTransfer;
using ZalroLia.Core.Licensing;
using ZalroLia.Core.Protocol;
using ZalroLia.Core.Security;
using ZalroLia.Core.Transport;

namespace ZalroLia.Core.Tests;

public sealed class TransportTests
{
    internal static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

    [Fact]
    public async Task TrialPairConnectsCarriesKeysAndMeasuresLatency()
    {
        await using var pair = new HubPair(trial: true);
        var key = new TaskCompletionSource<InputMessage>(TaskCreationOptions.RunContinuationsAsynchronously);
        var latency = new TaskCompletionSource<TimeSpan>(TaskCreationOptions.RunContinuationsAsynchronously);
        pair.B.Hub.MessageReceived += (_, message) => { if (message.Kind == MessageKind.Key) key.TrySetResult(message); };
        pair.A.Hub.PeerLatencyMeasured += (_, measured) => latency.TrySetResult(measured);
        await pair.ConnectAsync();

        Assert.True(pair.A.Hub.CanSendInputToPeer(pair.A.PeerId));
        Assert.True(pair.A.Hub.TrySendReliable(pair.A.PeerId, InputMessage.Key(pair.A.Hub.NextSequence(), 0x41, 30, 0, 1)));
        Assert.Equal(0x41, (await key.Task.WaitAsync(Wait)).Data1);
        Assert.True(await latency.Task.WaitAsync(Wait) >= TimeSpan.Zero);
    }

    [Fact]
    public async Task PairWithoutTrialKeepsManagementConnectionButRefusesPaidInput()
    {
        await using var pair = new HubPair(trial: false);
        await pair.ConnectAsync();

        var hub = pair.A.Hub;
        Assert.True(hub.IsConnected(pair.A.PeerId));
        Assert.False(hub.IsPaidSessionActive(pair.A.PeerId));
        Assert.Equal(Guid.Empty, hub.GetPaidSessionToken(pair.A.PeerId));
        Assert.False(hub.TrySendReliable(pair.A.PeerId, InputMessage.Key(hub.NextSequence(), 0x41, 30, 0, 1)));
        Assert.False(hub.CanReceiveLicensedMessage(pair.A.PeerId, InputMessage.Key(1, 0x41, 30, 0, 1), default));
    }

    [Fact]
    public async Task PeerWithOtherThanPinnedCertificateIsRefused()
    {
        await using var pair = new HubPair(trial: false, pinnedAtA: new string('A', 64));
        var refused = Status(pair.A.Hub, update =>
            update.Status == TransportStatus.Failed && update.FailureKind == TransportFailureKind.AuthenticationRejected);
        pair.Start();

        var update = await refused.WaitAsync(Wait);
        Assert.Equal((pair.A.PeerId, new IdentityMismatchException().Message), (update.PeerId!.Value, update.Description));
        Assert.False(pair.A.Hub.IsConnected(pair.A.PeerId));
        Assert.False(pair.B.Hub.IsConnected(pair.B.PeerId));
    }

    private static Task<PeerStatusUpdate> Status(MultiPeerTransportHub hub, Func<PeerStatusUpdate, bool> match) =>
        Status(handler => hub.StatusChanged += handler, match);

    private static Task<PeerStatusUpdate> Status(Action<Action<PeerStatusUpdate>> subscribe, Func<PeerStatusUpdate, bool> match)
    {
        var seen = new TaskCompletionSource<PeerStatusUpdate>(TaskCreationOptions.RunContinuationsAsynchronously);
        subscribe(update => { if (match(update)) seen.TrySetResult(update); });
        return seen.Task;
    }

    /// <summary>Two devices on loopback whose settings name each other as paired, pinned peers.</summary>
    internal sealed class HubPair : IAsyncDisposable
    {
        internal HubPair(bool trial, string? pinnedAtA = null)
        {
            A = new Node(trial);
            B = new Node(trial);
            A.Open(B.AsPeer(pinnedAtA));
            B.Open(A.AsPeer());
        }

        internal Node A { get; }

        internal Node B { get; }

        internal void Start()
        {
            A.Hub.Start();
            B.Hub.Start();
        }

        internal async Task ConnectAsync()
        {
            var connected = new[] { A, B }.Select(node => Status(node.Hub, update => update.Status == TransportStatus.Connected)).ToArray();
            Start();
            await Task.WhenAll(connected).WaitAsync(Wait);
        }

        /// <summary>Starts the two data hubs alone and waits until both report the connection.</summary>
        internal async Task ConnectDataAsync()
        {
            var connected = new[] { A, B }.Select(node => Status(handler => node.DataHub.StatusChanged += handler,
                update => update.Status == TransportStatus.Connected)).ToArray();
            A.DataHub.Start();
            B.DataHub.Start();
            await Task.WhenAll(connected).WaitAsync(Wait);
        }

        public async ValueTask DisposeAsync()
        {
            await A.DisposeAsync();
            await B.DisposeAsync();
        }
    }

    /// <summary>One device: its identity, a self-trial licence on in-memory stores, settings and hubs.</summary>
    internal sealed class Node : IAsyncDisposable
    {
        private readonly LicensingTests.TestDeviceKey key = new();
        private readonly CertificateIdentity identity = CertificateIdentity.Load(CertificateIdentity.CreatePkcs12("测试设备"));
        private readonly SelfTrialLicenseService license;

        internal Node(bool trial)
        {
            license = new SelfTrialLicenseService(
                new LicenseEngine(new LicenseVerifier([]), key, new LicensingTests.StateStore()), new LicensingTests.TrialStore());
            if (trial) license.StartTrial();
        }

        private AppSettings Settings { get; } = new() { DeviceId = Guid.NewGuid(), DeviceName = "测试设备", Port = FreePort() };

        internal MultiPeerTransportHub Hub { get; private set; } = null!;

        internal MultiPeerDataHub DataHub { get; private set; } = null!;

        internal Guid DeviceId => Settings.DeviceId;

        /// <summary>This node's record of its one peer.</summary>
        internal Guid PeerId => Settings.Peers[0].Id;

        internal PeerSettings AsPeer(string? pinnedFingerprint = null) => new()
        {
            DisplayName = "对端",
            Host = IPAddress.Loopback.ToString(),
            Port = Settings.Port,
            DataPort = Settings.DataPort,
            RemoteDeviceId = Settings.DeviceId,
            RemoteCertificateFingerprint = pinnedFingerprint ?? identity.Fingerprint
        };

        internal void Open(PeerSettings peer)
        {
            Settings.Peers.Add(peer);
            Hub = new MultiPeerTransportHub(Settings, identity, license: license);
            DataHub = new MultiPeerDataHub(Settings, identity, license);
        }

        public async ValueTask DisposeAsync()
        {
            if (Hub is not null) await Hub.DisposeAsync();
            if (DataHub is not null) await DataHub.DisposeAsync();
            identity.Dispose();
            key.Dispose();
        }

        private static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }
    }
}
