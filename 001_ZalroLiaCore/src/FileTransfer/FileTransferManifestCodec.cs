using System.Buffers;
using System.Buffers.Binary;
using System.Text;

namespace ZalroLia.Core.FileTransfer;

/// <summary>
/// 文件清单的确定性二进制编码。解码只接受 FileTransferPlan 会生成的清单，其余一律视为无效数据。
/// </summary>
public static class FileTransferManifestCodec
{
    // Layout, big-endian like the frame header:
    //   u32 magic "ZLFM", u16 version 1, 16-byte origin GUID (big-endian form),
    //   u16 + UTF-8 display name, i64 total bytes, i32 total chunks, i32 entry count,
    //   then per entry: u8 kind, u16 + UTF-8 path, i64 length, i32 start chunk, i32 chunk count,
    //   and 32 raw SHA-256 bytes for files only.
    private const uint Magic = 0x5A4C464Du;
    private const ushort Version = 1;
    // The manifest travels as one data frame, so it shares the frame payload limit.
    private const int MaximumBytes = 1048576;
    private static readonly UTF8Encoding Utf8 = new(false, true);

    public static byte[] Encode(FileTransferManifest manifest)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        Validate(manifest);
        var writer = new ArrayBufferWriter<byte>();
        BinaryPrimitives.WriteUInt32BigEndian(Next(writer, 4), Magic);
        BinaryPrimitives.WriteUInt16BigEndian(Next(writer, 2), Version);
        manifest.OriginDeviceId.TryWriteBytes(Next(writer, 16), true, out _);
        WriteText(writer, manifest.DisplayName);
        BinaryPrimitives.WriteInt64BigEndian(Next(writer, 8), manifest.TotalBytes);
        BinaryPrimitives.WriteInt32BigEndian(Next(writer, 4), manifest.TotalChunks);
        BinaryPrimitives.WriteInt32BigEndian(Next(writer, 4), manifest.Entries.Count);
        foreach (var entry in manifest.Entries)
        {
            Next(writer, 1)[0] = (byte)entry.Kind;
            WriteText(writer, entry.RelativePath);
            BinaryPrimitives.WriteInt64BigEndian(Next(writer, 8), entry.Length);
            BinaryPrimitives.WriteInt32BigEndian(Next(writer, 4), entry.StartChunk);
            BinaryPrimitives.WriteInt32BigEndian(Next(writer, 4), entry.ChunkCount);
            if (entry.Kind == FileEntryKind.File) Convert.FromHexString(entry.Sha256!).CopyTo(Next(writer, 32));
            if (writer.WrittenCount > MaximumBytes) throw new InvalidDataException("文件清单过大，请减少所选文件或缩短路径。");
        }
        return writer.WrittenSpan.ToArray();
    }

    public static FileTransferManifest Decode(ReadOnlySpan<byte> payload)
    {
        if (payload.Length > MaximumBytes) throw Invalid();
        var offset = 0;
        if (BinaryPrimitives.ReadUInt32BigEndian(Read(payload, ref offset, 4)) != Magic
            || BinaryPrimitives.ReadUInt16BigEndian(Read(payload, ref offset, 2)) != Version)
            throw Invalid();
        var origin = new Guid(Read(payload, ref offset, 16), true);
        var displayName = ReadText(payload, ref offset);
        var totalBytes = BinaryPrimitives.ReadInt64BigEndian(Read(payload, ref offset, 8));
        var totalChunks = BinaryPrimitives.ReadInt32BigEndian(Read(payload, ref offset, 4));
        var count = BinaryPrimitives.ReadInt32BigEndian(Read(payload, ref offset, 4));
        if (count is < 1 or > 4096) throw Invalid();
        var entries = new List<FileTransferEntry>(count);
        for (var index = 0; index < count; index++)
        {
            var kind = (FileEntryKind)Read(payload, ref offset, 1)[0];
            var path = ReadText(payload, ref offset);
            var length = BinaryPrimitives.ReadInt64BigEndian(Read(payload, ref offset, 8));
            var startChunk = BinaryPrimitives.ReadInt32BigEndian(Read(payload, ref offset, 4));
            var chunkCount = BinaryPrimitives.ReadInt32BigEndian(Read(payload, ref offset, 4));
            entries.Add(new FileTransferEntry
            {
                RelativePath = path,
                Kind = kind,
                Length = length,
                Sha256 = kind == FileEntryKind.File ? Convert.ToHexString(Read(payload, ref offset, 32)) : null,
                StartChunk = startChunk,
                ChunkCount = chunkCount
            });
        }
        if (offset != payload.Length) throw Invalid();
        var manifest = new FileTransferManifest
        {
            OriginDeviceId = origin,
            DisplayName = displayName,
            TotalBytes = totalBytes,
            TotalChunks = totalChunks,
            Entries = entries
        };
        Validate(manifest);
        return manifest;
    }

    /// <summary>The rules of FileTransferPlan.CreateAsync: limits, path rules, order and chunk numbering.</summary>
    private static void Validate(FileTransferManifest manifest)
    {
        var name = manifest.DisplayName;
        if (manifest.OriginDeviceId == Guid.Empty || name.Length is 0 or > 96 || name != name.Trim()
            || manifest.Entries is not { Count: >= 1 and <= 4096 })
            throw Invalid();
        var directories = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        string? previous = null;
        long total = 0;
        var nextChunk = 0;
        foreach (var entry in manifest.Entries)
        {
            var path = entry.RelativePath;
            if (SafeRelativePath.Normalize(path) != path
                // Strictly increasing ignoring case: the plan's order, and no two paths collide.
                || previous is not null && StringComparer.OrdinalIgnoreCase.Compare(previous, path) >= 0)
                throw Invalid();
            // A nested entry always follows its parent folder's entry in a plan.
            var slash = path.LastIndexOf('/');
            if (slash >= 0 && !directories.Contains(path[..slash])) throw Invalid();
            previous = path;
            if (entry.StartChunk != nextChunk) throw Invalid();
            if (entry.Kind == FileEntryKind.Directory)
            {
                if (entry.Length != 0 || entry.ChunkCount != 0 || entry.Sha256 is not null) throw Invalid();
                directories.Add(path);
                continue;
            }
            if (entry.Kind != FileEntryKind.File || entry.Length is < 0 or > 107374182400L
                || entry.ChunkCount != (int)((entry.Length + 524288L - 1) / 524288L)
                || entry.Sha256 is not { Length: 64 } hash || !hash.All(char.IsAsciiHexDigitUpper))
                throw Invalid();
            total += entry.Length;
            if (total > 214748364800L) throw Invalid();
            nextChunk += entry.ChunkCount;
        }
        if (manifest.TotalBytes != total || manifest.TotalChunks != nextChunk) throw Invalid();
    }

    private static Span<byte> Next(ArrayBufferWriter<byte> writer, int length)
    {
        var span = writer.GetSpan(length)[..length];
        writer.Advance(length);
        return span;
    }

    private static void WriteText(ArrayBufferWriter<byte> writer, string text)
    {
        byte[] bytes;
        try
        {
            bytes = Utf8.GetBytes(text);
        }
        catch (ArgumentException exception)
        {
            throw new InvalidDataException("文件清单包含无效字符。", exception);
        }
        if (bytes.Length > ushort.MaxValue) throw new InvalidDataException("文件清单中的名称过长。");
        BinaryPrimitives.WriteUInt16BigEndian(Next(writer, 2), (ushort)bytes.Length);
        bytes.CopyTo(Next(writer, bytes.Length));
    }

    private static ReadOnlySpan<byte> Read(ReadOnlySpan<byte> payload, ref int offset, int length)
    {
        if (payload.Length - offset < length) throw Invalid();
        var span = payload.Slice(offset, length);
        offset += length;
        return span;
    }

    private static string ReadText(ReadOnlySpan<byte> payload, ref int offset)
    {
        var length = BinaryPrimitives.ReadUInt16BigEndian(Read(payload, ref offset, 2));
        try
        {
            return Utf8.GetString(Read(payload, ref offset, length));
        }
        catch (ArgumentException exception)
        {
            throw new InvalidDataException("文件清单包含无效字符。", exception);
        }
    }

    private static InvalidDataException Invalid() => new("文件清单格式无效或超出传输限制。");
}
