using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using ZalroLia.Core.Configuration;
using ZalroLia.Core.DataTransfer;
using ZalroLia.Core.Licensing;
using ZalroLia.Core.Security;
using ZalroLia.Core.Transport;

namespace ZalroLia.Core.Tests;

// Helpers shared with ZalroLia.Windows.Tests, which links this file.

public sealed partial class TransportTests
{
    internal static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

    private static Task<PeerStatusUpdate> Status(MultiPeerTransportHub hub, Func<PeerStatusUpdate, bool> match) =>
        Status(handler => hub.StatusChanged += handler, match);

    private static Task<PeerStatusUpdate> Status(Action<Action<PeerStatusUpdate>> subscribe, Func<PeerStatusUpdate, bool> match)
    {
        var seen = new TaskCompletionSource<PeerStatusUpdate>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The handler is added before anything can fire, and continuations run asynchronously so
        // an awaiting test never runs inside the hub's event.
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
            // pinnedAtA lets a test give A a wrong fingerprint for B, while B always pins A's real
            // one.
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
            // The waits subscribe before Start, so a connection reported straight away is not
            // missed.
            var connected = new[] { A, B }.Select(node => Status(node.Hub, update => update.Status == TransportStatus.Connected)).ToArray();
            Start();
            await Task.WhenAll(connected).WaitAsync(Wait);
        }

        /// <summary>Starts the two data hubs alone and waits until both report the connection.</summary>
        internal async Task ConnectDataAsync()
        {
            // Subscribed before the hubs start, for the same reason as in ConnectAsync.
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
            // The trial has to start before Open hands the licence to the hubs.
            if (trial) license.StartTrial();
        }

        internal AppSettings Settings { get; } = new() { DeviceId = Guid.NewGuid(), DeviceName = "测试设备", Port = FreePort() };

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
            // Open builds new hubs every time, so it must run only once per node.
            Hub = new MultiPeerTransportHub(Settings, identity, license: license);
            DataHub = new MultiPeerDataHub(Settings, identity, license);
        }

        public async ValueTask DisposeAsync()
        {
            // Hub and DataHub stay null when Open never ran.
            if (Hub is not null) await Hub.DisposeAsync();
            if (DataHub is not null) await DataHub.DisposeAsync();
            identity.Dispose();
            key.Dispose();
        }

        private static int FreePort()
        {
            // Port 0 lets the system pick a free port, which is read back and released for the hub
            // to bind.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }
    }
}

public sealed partial class LicensingTests
{
    internal sealed class TestDeviceKey : IDeviceLicenseKey, IDisposable
    {
        private readonly RSA rsa = RSA.Create(2048);

        public TestDeviceKey()
        {
            byte[] spki = rsa.ExportSubjectPublicKeyInfo();
            // The member id is the hash of the public key, and its algorithm name matches the
            // signing in Sign.
            Member = new LicenseMember(LicensePolicy.Hash(spki), Convert.ToBase64String(spki), "RSA2048-SHA256", BindingAssurance.Software);
        }

        public LicenseMember Member { get; }

        public byte[] Sign(ReadOnlySpan<byte> data) => rsa.SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);

        public void Dispose() => rsa.Dispose();
    }

    /// <summary>Keeps the JSON that the Windows stores write, so a reload goes through LicenseJson.</summary>
    internal sealed class StateStore : ILicenseStateStore
    {
        private byte[]? json;
        /// <summary>
        /// Reading goes through LicenseJson with a size limit, 256 KiB here and 8 KiB for the trial
        /// state.
        /// </summary>
        public LicensePersistentState? Load() => json is null ? null : LicenseJson.Read<LicensePersistentState>(json, 256 * 1024);
        public void Save(LicensePersistentState state) => json = JsonSerializer.SerializeToUtf8Bytes(state, LicenseJson.Options);
    }

    internal sealed class TrialStore : ISelfTrialStore
    {
        private byte[]? json;
        public SelfTrialState? Load() => json is null ? null : LicenseJson.Read<SelfTrialState>(json, 8192);
        public void Save(SelfTrialState state) => json = JsonSerializer.SerializeToUtf8Bytes(state, LicenseJson.Options);
    }
}

internal static class LoopbackWebsite
{
    /// <summary>
    /// UpdateEndpoints reads ZALROLIA_WEBSITE once, so a free loopback port is chosen when the
    /// test assembly loads; the update tests of an assembly run one after another and each serves it.
    /// </summary>
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void PointWebsiteAtLoopback()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        // Set before any test code runs, because UpdateEndpoints reads the variable only once.
        Environment.SetEnvironmentVariable("ZALROLIA_WEBSITE", $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/");
        probe.Stop();
    }
}
