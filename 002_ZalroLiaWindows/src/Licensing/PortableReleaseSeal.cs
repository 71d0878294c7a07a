using System.Buffers.Binary;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using ZalroLia.Core.Licensing;

namespace ZalroLia.Windows.Licensing;

/// <summary>
/// The vendor-signed runtime manifest sealed into a single-file portable EXE. Bytes is where the
/// seal starts; Sha256 covers the EXE up to there, with the PE checksum and certificate-table entry
/// read as zero, so signing the EXE after sealing leaves the hash valid.
/// </summary>
internal sealed record PortableReleaseManifest(
    int PolicyVersion,
    string ManifestKind,
    string ProductId,
    string Runtime,
    string ProductVersion,
    string DistributionMode,
    DateTimeOffset CreatedUtc,
    long Bytes,
    string Sha256);

/// <summary>
/// The seal is a v1 envelope signed for "release" over a PortableReleaseManifest with ManifestKind
/// "portable", followed by its byte length (UInt32 little-endian) and the magic "ZLSEAL01". It sits
/// at the end of the file, or just before the Authenticode certificate table with at most 7 zero
/// bytes of alignment between them.
/// </summary>
internal static class PortableReleaseSeal
{
    private const int MaximumEnvelopeBytes = 32 * 1024;
    private static ReadOnlySpan<byte> Magic => "ZLSEAL01"u8;

    internal static bool HasSeal(FileStream exe) => FindSeal(exe) is not null;

    internal static PortableReleaseManifest Verify(FileStream exe, LicenseVerifier verifier)
    {
        var (sealEnd, length) = FindSeal(exe) ?? throw new InvalidDataException("程序缺少内嵌发行清单。");
        long start = sealEnd - 12 - length;
        if (length is < 1 or > MaximumEnvelopeBytes || start < 0) throw new InvalidDataException("内嵌发行清单大小无效。");
        var envelope = new byte[length];
        exe.Position = start;
        exe.ReadExactly(envelope);
        var manifest = LicenseJson.Read<PortableReleaseManifest>(
            verifier.VerifyRaw(new UTF8Encoding(false, true).GetString(envelope), "release"), MaximumEnvelopeBytes);
        if (manifest.PolicyVersion != 1 || manifest.ManifestKind != "portable"
            || manifest.ProductId != LicensePolicy.Default.ProductId
            || manifest.Runtime is not ("win-x64" or "win-arm64")
            || manifest.DistributionMode is not ("development" or "production")
            || !Version.TryParse(manifest.ProductVersion, out var version) || version.Revision != -1 || version.Build < 0
            || manifest.CreatedUtc.Offset != TimeSpan.Zero || manifest.Bytes != start || !LicensePolicy.IsHash(manifest.Sha256))
            throw new InvalidDataException("内嵌发行清单产品、版本、架构或字段无效。");
        if (Hash(exe, start) != manifest.Sha256)
            throw new CryptographicException("程序文件与内嵌发行清单不符。");
        return manifest;
    }

    /// <summary>
    /// The offset just past the magic and the envelope length, or null without a seal.
    /// </summary>
    private static (long SealEnd, uint Length)? FindSeal(FileStream exe)
    {
        long end = Pe(exe)?.Table ?? exe.Length;
        int count = (int)Math.Min(Math.Min(end, exe.Length), 12 + 7);
        var tail = new byte[count];
        exe.Position = end - count;
        exe.ReadExactly(tail);
        int stop = count;
        for (int padding = 0; padding < 7 && stop > 0 && tail[stop - 1] == 0; padding++) stop--;
        if (stop < 12 || !tail.AsSpan(stop - 8, 8).SequenceEqual(Magic)) return null;
        return (end - count + stop, BinaryPrimitives.ReadUInt32LittleEndian(tail.AsSpan(stop - 12, 4)));
    }

    /// <summary>
    /// The file offsets of the PE checksum and certificate-table entry, which code signing
    /// rewrites, and of the certificate table itself when the file is signed. Null for a non-PE file.
    /// </summary>
    private static (long Checksum, long Entry, long? Table)? Pe(FileStream exe)
    {
        var dos = ReadAt(exe, 0, 64);
        if (dos is null || dos[0] != 'M' || dos[1] != 'Z') return null;
        long header = BinaryPrimitives.ReadUInt32LittleEndian(dos.AsSpan(0x3C));
        var signature = ReadAt(exe, header, 26);
        if (signature is null || !signature.AsSpan(0, 4).SequenceEqual("PE\0\0"u8)) return null;
        long optional = header + 24;
        long directories = BinaryPrimitives.ReadUInt16LittleEndian(signature.AsSpan(24)) switch
        {
            0x10b => optional + 96,
            0x20b => optional + 112,
            _ => -1,
        };
        // Data directory 4 holds the certificate table's file offset and size.
        var entry = directories < 0 ? null : ReadAt(exe, directories + 4 * 8, 8);
        if (entry is null) return null;
        uint table = BinaryPrimitives.ReadUInt32LittleEndian(entry);
        uint size = BinaryPrimitives.ReadUInt32LittleEndian(entry.AsSpan(4));
        return (optional + 64, directories + 4 * 8, size == 0 || table > exe.Length ? null : table);
    }

    private static byte[]? ReadAt(FileStream exe, long position, int count)
    {
        if (position < 0 || position + count > exe.Length) return null;
        var buffer = new byte[count];
        exe.Position = position;
        exe.ReadExactly(buffer);
        return buffer;
    }

    private static string Hash(FileStream exe, long length)
    {
        var pe = Pe(exe);
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buffer = new byte[81920];
        exe.Position = 0;
        for (long done = 0; done < length;)
        {
            int read = exe.Read(buffer, 0, (int)Math.Min(buffer.Length, length - done));
            if (read == 0) throw new EndOfStreamException();
            if (pe is { } layout)
            {
                Clear(buffer, done, read, layout.Checksum, 4);
                Clear(buffer, done, read, layout.Entry, 8);
            }
            hash.AppendData(buffer, 0, read);
            done += read;
        }
        return Convert.ToHexStringLower(hash.GetHashAndReset());
    }

    private static void Clear(byte[] buffer, long offset, int count, long field, int size)
    {
        for (long i = Math.Max(field, offset); i < Math.Min(field + size, offset + count); i++)
            buffer[i - offset] = 0;
    }
}
