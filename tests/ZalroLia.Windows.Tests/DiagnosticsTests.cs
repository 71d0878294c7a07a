using System.Text.RegularExpressions;
using ZalroLia.Core.Configuration;
using ZalroLia.Core.Transport;
using ZalroLia.Windows.Diagnostics;

namespace ZalroLia.Windows.Tests;

public sealed class DiagnosticsTests
{
    [Fact]
    public async Task ExportHoldsNoPairingCodeAndPeersOnlyAsTokens()
    {
        var peer = new PeerSettings { DisplayName = "书房电脑", Host = "127.0.0.1" };
        var settings = new AppSettings { PairingCode = "K7Q-PAIRING-SECRET", Peers = [peer] };
        var recorder = new DiagnosticsRecorder();
        recorder.RecordTransport("InputTransport", PeerStatusUpdate.FromFailure(peer.Id, TransportStatus.Failed, new IOException("reset")));
        recorder.RecordLatency(peer.Id, TimeSpan.FromMilliseconds(3));
        string path = Path.GetTempFileName();
        try
        {
            await recorder.ExportAsync(path, settings);
            string json = await File.ReadAllTextAsync(path);
            Assert.DoesNotContain(settings.PairingCode, json);
            Assert.DoesNotContain(peer.DisplayName, json);
            // Not even the first eight characters of the peer id may appear, in either case.
            Assert.DoesNotContain(peer.Id.ToString("N")[..8], json, StringComparison.OrdinalIgnoreCase);
            Assert.DoesNotContain("127.0.0.1", json);
            // Three eight-hex-digit tokens are expected, one for each reference to the peer
            // recorded above.
            Assert.Equal(3, Regex.Matches(json, "\"PeerToken\": \"[0-9A-F]{8}\"").Count);
        }
        finally { File.Delete(path); }
    }
}
