using ZalroLia.Core.FileTransfer;

namespace ZalroLia.Core.Tests;

public sealed class FileTransferTests
{
    [Fact]
    public async Task PlanManifestRoundTripsThroughCodec()
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        try
        {
            var folder = Directory.CreateDirectory(Path.Combine(root, "照片")).FullName;
            Directory.CreateDirectory(Path.Combine(folder, "sub"));
            File.WriteAllBytes(Path.Combine(folder, "sub", "b.bin"), new byte[600_000]);
            File.WriteAllText(Path.Combine(folder, "A.txt"), "hello");
            File.WriteAllBytes(Path.Combine(root, "empty.dat"), []);

            var plan = await FileTransferPlan.CreateAsync([folder, Path.Combine(root, "empty.dat")], Guid.NewGuid(), " 来自 测试 ");
            var decoded = FileTransferManifestCodec.Decode(plan.ManifestPayload.Span);

            Assert.Equal(plan.Manifest.Entries, decoded.Entries);
            Assert.Equal(plan.Manifest with { Entries = decoded.Entries }, decoded);
            Assert.Equal(["empty.dat", "照片", "照片/A.txt", "照片/sub", "照片/sub/b.bin"], decoded.Entries.Select(entry => entry.RelativePath));
            Assert.Equal(3, decoded.TotalChunks);
            Assert.Equal(plan.ManifestPayload.ToArray(), FileTransferManifestCodec.Encode(decoded));
        }
        finally
        {
            Directory.Delete(root, true);
        }
    }

    [Fact]
    public void ManifestWithParentSegmentIsRefused()
    {
        var manifest = new FileTransferManifest
        {
            OriginDeviceId = Guid.NewGuid(),
            DisplayName = "测试",
            Entries = [new FileTransferEntry { RelativePath = "ab.cd", Kind = FileEntryKind.Directory }]
        };
        var payload = FileTransferManifestCodec.Encode(manifest);
        var at = payload.AsSpan().IndexOf("ab.cd"u8);
        "../"u8.CopyTo(payload.AsSpan(at));

        Assert.Throws<InvalidDataException>(() => FileTransferManifestCodec.Decode(payload));
    }
}
