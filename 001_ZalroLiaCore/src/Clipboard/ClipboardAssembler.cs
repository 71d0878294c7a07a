using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ZalroLia.Core.DataTransfer;

namespace ZalroLia.Core.Clipboard;

/// <summary>
/// Puts the clipboard packages of ClipboardPackageCodec back together, one at a time per peer; a new
/// manifest from that peer replaces its unfinished package. Content that started on this device and
/// revisions no newer than the last one completed from the same origin instance are ignored. Each
/// frame is consumed before Accept returns, so a rented payload may be passed in.
/// </summary>
public sealed class ClipboardAssembler(Guid localDeviceId)
{
    /// <summary>
    /// One lock guards both dictionaries, so Accept and RemovePeer may be called from different
    /// threads.
    /// </summary>
    private readonly object sync = new();
    private readonly Dictionary<Guid, Incoming> incoming = [];
    /// <summary>
    /// Keyed by origin device and origin instance; holds the revision of the last package completed
    /// from that pair.
    /// </summary>
    private readonly Dictionary<(Guid Device, Guid Instance), long> revisions = [];

    public ClipboardAssemblyResult Accept(Guid peerId, DataFrame frame)
    {
        lock (sync)
        {
            if (frame.Kind == DataFrameKind.ClipboardManifest) return AcceptManifest(peerId, frame);
            if (frame.Kind != DataFrameKind.ClipboardChunk || !incoming.TryGetValue(peerId, out var package) ||
                package.TransferId != frame.TransferId) return ClipboardAssemblyResult.Ignored;
            var manifest = package.Manifest;
            // Computed as long, so the offset is never formed in int arithmetic.
            var start = (long)frame.ChunkIndex * manifest.ChunkBytes;
            // Each chunk must be the exact slice its index names. For example, 1,300,000 bytes in
            // 524,288-byte chunks gives 3 chunks, the last one 251,424 bytes. A repeated chunk
            // fails the whole package.
            if (frame.Flags != DataFrameFlags.None || frame.ChunkCount != manifest.ChunkCount || package.Received[frame.ChunkIndex] ||
                frame.Payload.Length != Math.Min(manifest.ChunkBytes, manifest.PackageBytes - start))
                return Fail(peerId, "剪贴板分块与清单不一致。");
            // Copied here, so the caller may reuse the payload once Accept returns.
            frame.Payload.Span.CopyTo(package.Bytes.AsSpan((int)start));
            package.Received[frame.ChunkIndex] = true;
            if (++package.ReceivedChunks < manifest.ChunkCount) return ClipboardAssemblyResult.Pending;
            // Removed before the hashes are checked, so a package that fails them is not left
            // waiting.
            incoming.Remove(peerId);
            return Complete(peerId, package);
        }
    }

    /// <summary>Drops the peer's unfinished package, for example when its connection ends.</summary>
    public void RemovePeer(Guid peerId)
    {
        lock (sync) incoming.Remove(peerId);
    }

    private ClipboardAssemblyResult AcceptManifest(Guid peerId, DataFrame frame)
    {
        // Any manifest, even one that is then rejected, discards the peer's unfinished package.
        incoming.Remove(peerId);
        ClipboardTransferManifest? manifest;
        try
        {
            // Only a single, unflagged frame of at most MaxManifestBytes is parsed.
            manifest = frame is { ChunkIndex: 0, ChunkCount: 1, Flags: DataFrameFlags.None } &&
                frame.Payload.Length <= ClipboardPackageCodec.MaxManifestBytes
                    ? JsonSerializer.Deserialize<ClipboardTransferManifest>(frame.Payload.Span)
                    : null;
        }
        catch (JsonException)
        {
            manifest = null;
        }
        if (manifest is null || !IsValid(manifest)) return ClipboardAssemblyResult.Reject("剪贴板清单无效。");
        // Checked before Incoming allocates the buffer, which can be up to MaxPackageBytes.
        if (manifest.OriginDeviceId == localDeviceId || IsOld(manifest)) return ClipboardAssemblyResult.Ignored;
        incoming[peerId] = new Incoming(frame.TransferId, manifest);
        return ClipboardAssemblyResult.Pending;
    }

    /// <summary>JSON may set any member to null, so nothing is taken as present.</summary>
    private static bool IsValid(ClipboardTransferManifest manifest) =>
        manifest.Version == 2 && manifest.OriginDeviceId != Guid.Empty && manifest.OriginInstanceId != Guid.Empty &&
        manifest.Revision > 0 && Enum.IsDefined(manifest.DeliveryMode) &&
        manifest.PackageBytes is > 0 and <= ClipboardPackageCodec.MaxPackageBytes &&
        manifest.ChunkBytes is > 0 and <= 1024 * 1024 &&
        manifest.ChunkCount == (manifest.PackageBytes + (long)manifest.ChunkBytes - 1) / manifest.ChunkBytes &&
        manifest.PackageSha256 is { Length: 64 } && manifest.ContentSha256 is { Length: 64 } &&
        manifest.Formats is { Count: > 0 } formats && formats.All(format => format is not null && Enum.IsDefined(format.Kind) && format.Bytes > 0) &&
        formats.Select(format => format.Kind).Distinct().Count() == formats.Count &&
        formats.Sum(format => (long)format.Bytes) == manifest.PackageBytes;

    /// <summary>
    /// An equal revision counts as old, so the same revision is completed at most once per origin
    /// instance.
    /// </summary>
    private bool IsOld(ClipboardTransferManifest manifest) =>
        revisions.TryGetValue((manifest.OriginDeviceId, manifest.OriginInstanceId), out var last) && manifest.Revision <= last;

    /// <summary>
    /// Later chunks of the dropped transfer then find no package and are ignored.
    /// </summary>
    private ClipboardAssemblyResult Fail(Guid peerId, string reason)
    {
        incoming.Remove(peerId);
        return ClipboardAssemblyResult.Reject(reason);
    }

    private ClipboardAssemblyResult Complete(Guid peerId, Incoming package)
    {
        var manifest = package.Manifest;
        // ToHexString yields upper case, so the comparison ignores case.
        if (!string.Equals(Convert.ToHexString(SHA256.HashData(package.Bytes)), manifest.PackageSha256, StringComparison.OrdinalIgnoreCase))
            return ClipboardAssemblyResult.Reject("剪贴板数据校验失败。");
        string? text = null;
        ReadOnlyMemory<byte> image = default;
        var offset = 0;
        foreach (var format in manifest.Formats)
        {
            // In bounds because IsValid required the format sizes to add up to PackageBytes.
            var bytes = package.Bytes.AsMemory(offset, format.Bytes);
            offset += format.Bytes;
            try
            {
                // This decoder throws on invalid UTF-8 instead of inserting replacement
                // characters. The image is a slice of the package buffer.
                if (format.Kind == ClipboardFormatKind.Text) text = new UTF8Encoding(false, true).GetString(bytes.Span);
                else image = bytes;
            }
            catch (DecoderFallbackException)
            {
                return ClipboardAssemblyResult.Reject("剪贴板文本编码无效。");
            }
        }
        var content = new ClipboardContent { Text = text, Image = image };
        // Rebuilt through Formats, which lists text before image, so a manifest that lists the
        // image first fails this check.
        if (!string.Equals(ClipboardPackageCodec.ContentSha256(ClipboardPackageCodec.Formats(content)), manifest.ContentSha256,
                StringComparison.OrdinalIgnoreCase))
            return ClipboardAssemblyResult.Reject("剪贴板数据校验失败。");
        // Another peer may have forwarded the same revision meanwhile.
        if (IsOld(manifest)) return ClipboardAssemblyResult.Ignored;
        // Recorded only after both hashes have matched.
        revisions[(manifest.OriginDeviceId, manifest.OriginInstanceId)] = manifest.Revision;
        return ClipboardAssemblyResult.Complete(new ReceivedClipboard(peerId, package.TransferId, manifest.OriginDeviceId,
            manifest.OriginInstanceId, manifest.Revision, content)
        {
            DeliveryMode = manifest.DeliveryMode,
            ControlGeneration = manifest.ControlGeneration
        });
    }

    private sealed class Incoming(Guid transferId, ClipboardTransferManifest manifest)
    {
        internal Guid TransferId { get; } = transferId;
        internal ClipboardTransferManifest Manifest { get; } = manifest;
        internal byte[] Bytes { get; } = new byte[manifest.PackageBytes];
        internal bool[] Received { get; } = new bool[manifest.ChunkCount];
        internal int ReceivedChunks { get; set; }
    }
}
