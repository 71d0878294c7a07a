/*
 * Builds and reads the multicast DNS packets that devices on the local network use to announce and
 * find each other. CreateQuery writes one PTR question for the service name. CreateAnnouncement
 * writes a response holding a PTR, SRV and TXT record for one device. IsServiceQuery and
 * TryParseAnnouncement read packets in the other direction. Writing goes through WriteName,
 * WriteRecord and the big-endian helpers. Reading goes through ReadName and Ensure, which throw
 * InvalidDataException on bad data; both parsers catch this and return false. Device names pass
 * through NormalizeName when written and when read, so the name always fits in one TXT string.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Net;
using System.Text;

namespace ZalroLia.Core.Networking;

/// <summary>
/// Address is the source passed to TryParseAnnouncement, not a value read from the packet.
/// TimeToLive is the smallest TTL of the three records that described the device. PairingPort stays
/// 0 when no pairing entry was present.
/// </summary>
public sealed record DiscoveredZalroLiaDevice(
    Guid DeviceId,
    string DeviceName,
    IPAddress Address,
    int InputPort,
    int DataPort,
    TimeSpan TimeToLive)
{
    // 保持旧格式二进制兼容；真实发现器会把 TXT pairing 单独传入。
    public int PairingPort { get; init; }
}

public static class ZalroLiaDiscoveryProtocol
{
    public const string ServiceName = "_lanmouse._tcp.local";
    public const int MulticastPort = 5353;
    public const int FallbackPort = 24802;
    public static readonly IPAddress MulticastAddressV4 = IPAddress.Parse("224.0.0.251");
    private const ushort PointerRecord = 12;
    private const ushort TextRecord = 16;
    private const ushort ServiceRecord = 33;
    private const ushort InternetClass = 1;
    /// <summary>
    /// Both parsers reject packets longer than this before reading any field.
    /// </summary>
    private const int MaximumPacketLength = 9000;
    /// <summary>
    /// Caps the question count in IsServiceQuery, and the combined question and record count in
    /// TryParseAnnouncement. This bounds the work done for each received packet.
    /// </summary>
    private const int MaximumRecords = 64;
    /// <summary>
    /// Throws DecoderFallbackException on invalid UTF-8 instead of substituting characters; the
    /// parsers catch it and drop the packet.
    /// </summary>
    private static readonly Encoding StrictUtf8 = new UTF8Encoding(false, true);

    public static byte[] CreateQuery()
    {
        using var output = new MemoryStream();
        // Header fields in order: ID 0, flags 0 (a standard query), one question, then zero
        // answer, authority and additional counts.
        WriteUInt16(output, 0);
        WriteUInt16(output, 0);
        WriteUInt16(output, 1);
        WriteUInt16(output, 0);
        WriteUInt16(output, 0);
        WriteUInt16(output, 0);
        WriteName(output, ServiceName);
        // Question type 12 is PTR, the same value as PointerRecord.
        WriteUInt16(output, 12);
        WriteUInt16(output, InternetClass);
        return output.ToArray();
    }

    public static byte[] CreateAnnouncement(
        Guid deviceId,
        string deviceName,
        int inputPort,
        int dataPort,
        uint ttlSeconds = 120,
        int pairingPort = 0)
    {
        // Only the two ports are checked. pairingPort is not validated; it is simply left out of
        // the TXT record when it falls outside 1 to 65535.
        ValidatePort(inputPort);
        ValidatePort(dataPort);
        var safeName = NormalizeName(deviceName);
        // The N format gives 32 hex digits without dashes, so the GUID label stays within the
        // 63-byte label limit that WriteName enforces.
        var instance = $"{deviceId:N}.{ServiceName}";
        var target = $"{deviceId:N}.local";
        using var output = new MemoryStream();
        WriteUInt16(output, 0);
        // 0x8400 sets the response and authoritative-answer bits. The answer count of 3 covers the
        // PTR, SRV and TXT records written below.
        WriteUInt16(output, 0x8400);
        WriteUInt16(output, 0);
        WriteUInt16(output, 3);
        WriteUInt16(output, 0);
        WriteUInt16(output, 0);

        WriteRecord(output, ServiceName, PointerRecord, ttlSeconds, data => WriteName(data, instance));
        WriteRecord(output, instance, ServiceRecord, ttlSeconds, data =>
        {
            // SRV data is priority 0, weight 0, then the input port and the target host name. The
            // reader takes the port from data offset 4.
            WriteUInt16(data, 0);
            WriteUInt16(data, 0);
            WriteUInt16(data, checked((ushort)inputPort));
            WriteName(data, target);
        });
        WriteRecord(output, instance, TextRecord, ttlSeconds, data =>
        {
            // The id is written in D format with dashes, while the instance name uses N;
            // Guid.TryParse on the reading side accepts the D form.
            WriteText(data, $"id={deviceId:D}");
            WriteText(data, "name=" + safeName);
            WriteText(data, $"data={dataPort}");
            if (pairingPort is > 0 and <= 65535)
            {
                WriteText(data, $"pairing={pairingPort}");
            }
        });
        return output.ToArray();
    }

    public static bool IsServiceQuery(ReadOnlySpan<byte> packet)
    {
        try
        {
            // Rejects packets shorter than the 12-byte header, and question counts over the cap,
            // before any name is walked. The response flag is not checked.
            if (packet.Length is < 12 or > MaximumPacketLength ||
                ReadUInt16(packet, 4) > MaximumRecords)
            {
                return false;
            }
            var offset = 12;
            var questionCount = ReadUInt16(packet, 4);
            for (var questionIndex = 0; questionIndex < questionCount; questionIndex++)
            {
                var name = ReadName(packet, ref offset);
                var type = ReadUInt16(packet, offset);
                // Skips the question's type and class. The class is not compared, and type 255
                // asks for all record types.
                offset += 4;
                if (string.Equals(name, ServiceName, StringComparison.OrdinalIgnoreCase) &&
                    (type is PointerRecord or 255))
                {
                    return true;
                }
            }
        }
        catch (Exception exception) when (exception is InvalidDataException or DecoderFallbackException)
        {
            // 局域网自动发现包直接丢弃，不能因异常数据影响 GUI。
        }
        return false;
    }

    /// <summary>
    /// Reads the PTR, SRV and TXT records that <see cref="CreateAnnouncement"/> writes, in any
    /// order and in any section. A query, a truncated or malformed packet, or one without a
    /// complete record set for the service yields false. The TTL is the lowest of the three.
    /// </summary>
    public static bool TryParseAnnouncement(
        ReadOnlySpan<byte> packet,
        IPAddress source,
        out DiscoveredZalroLiaDevice device)
    {
        // Assigned so that every false path leaves the out value defined. Callers must ignore it
        // when the method returns false.
        device = null!;
        try
        {
            // 0x8000 is the response flag. Questions and all three record sections share the cap
            // of 64 that IsServiceQuery applies to questions.
            if (packet.Length is < 12 or > MaximumPacketLength || (ReadUInt16(packet, 2) & 0x8000) == 0)
            {
                return false;
            }
            var questionCount = ReadUInt16(packet, 4);
            // Each count is a ushort, so their sum cannot overflow int.
            var recordCount = ReadUInt16(packet, 6) + ReadUInt16(packet, 8) + ReadUInt16(packet, 10);
            if (questionCount + recordCount > MaximumRecords)
            {
                return false;
            }
            var offset = 12;
            for (var questionIndex = 0; questionIndex < questionCount; questionIndex++)
            {
                // Question names are read only to move offset past them, whether they are plain or
                // compressed.
                ReadName(packet, ref offset);
                offset += 4;
            }
            var records = new List<(string Name, ushort Type, uint Ttl, int Offset, int Length)>();
            for (var recordIndex = 0; recordIndex < recordCount; recordIndex++)
            {
                var name = ReadName(packet, ref offset);
                // Type, class, TTL and data length take 10 bytes. The class is not checked.
                var type = ReadUInt16(packet, offset);
                var ttl = ReadUInt32(packet, offset + 4);
                var length = ReadUInt16(packet, offset + 8);
                offset += 10;
                // Confirms the record's data lies inside the packet before storing it, so later
                // slices taken by Offset and Length stay in bounds.
                Ensure(packet, offset, length);
                records.Add((name, type, ttl, offset, length));
                offset += length;
            }
            // Only the first matching PTR record is used.
            var pointer = records.FindIndex(record => record.Type == PointerRecord &&
                string.Equals(record.Name, ServiceName, StringComparison.OrdinalIgnoreCase));
            if (pointer < 0)
            {
                return false;
            }
            var instanceOffset = records[pointer].Offset;
            // The PTR data is itself a name, possibly compressed. The SRV and TXT records must be
            // owned by this instance name.
            var instance = ReadName(packet, ref instanceOffset);
            // At least 7 bytes covers priority, weight, port and one byte of target.
            var service = records.FindIndex(record => record.Type == ServiceRecord && record.Length >= 7 &&
                string.Equals(record.Name, instance, StringComparison.OrdinalIgnoreCase));
            var text = records.FindIndex(record => record.Type == TextRecord &&
                string.Equals(record.Name, instance, StringComparison.OrdinalIgnoreCase));
            if (service < 0 || text < 0)
            {
                return false;
            }
            // TXT data is a run of length-prefixed "key=value" strings; the first of a key wins.
            var entries = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var cursor = records[text].Offset;
            var end = cursor + records[text].Length;
            while (cursor < end)
            {
                // Each string starts with one length byte. For example, "data=5000" is stored as 9
                // followed by nine bytes.
                var length = packet[cursor++];
                if (length > end - cursor)
                {
                    throw new InvalidDataException("mDNS TXT 字段被截断。");
                }
                var entry = StrictUtf8.GetString(packet.Slice(cursor, length));
                cursor += length;
                var separator = entry.IndexOf('=');
                // Entries with no '=' or with an empty key are skipped.
                if (separator > 0)
                {
                    entries.TryAdd(entry[..separator], entry[(separator + 1)..]);
                }
            }
            // The port is the third 16-bit field of the SRV data, after priority and weight.
            var inputPort = ReadUInt16(packet, records[service].Offset + 4);
            var pairingPort = 0;
            // A pairing entry is optional, but if present it must parse as a port, or the whole
            // announcement is rejected. An empty or overlong name is not rejected here;
            // NormalizeName replaces or shortens it below.
            if (!entries.TryGetValue("id", out var idText) || !Guid.TryParse(idText, out var deviceId) ||
                deviceId == Guid.Empty || !entries.TryGetValue("name", out var deviceName) ||
                !TryParsePort(entries.GetValueOrDefault("data"), out var dataPort) || inputPort < 1 ||
                (entries.TryGetValue("pairing", out var pairingText) && !TryParsePort(pairingText, out pairingPort)))
            {
                return false;
            }
            // Example: PTR 120, SRV 60 and TXT 120 give a 60-second lifetime. A TTL of 0 gives
            // TimeSpan.Zero.
            var timeToLive = Math.Min(records[pointer].Ttl, Math.Min(records[service].Ttl, records[text].Ttl));
            device = new DiscoveredZalroLiaDevice(
                deviceId,
                NormalizeName(deviceName),
                source,
                inputPort,
                dataPort,
                TimeSpan.FromSeconds(timeToLive))
            {
                PairingPort = pairingPort
            };
            return true;
        }
        catch (Exception exception) when (exception is InvalidDataException or DecoderFallbackException)
        {
            return false;
        }
    }

    /// <summary>
    /// NumberStyles.None rejects signs, whitespace and group separators, so "+80" and " 80" both
    /// fail.
    /// </summary>
    private static bool TryParsePort(string? value, out int port) =>
        int.TryParse(value, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out port) &&
        port is >= 1 and <= 65535;

    /// <summary>
    /// Writes the name, type, class IN and TTL, then fills a separate buffer so the data length can
    /// be written before the data. More than 65535 bytes of data makes the checked cast throw
    /// OverflowException.
    /// </summary>
    private static void WriteRecord(
        Stream output,
        string name,
        ushort type,
        uint ttl,
        Action<MemoryStream> writeData)
    {
        WriteName(output, name);
        WriteUInt16(output, type);
        WriteUInt16(output, InternetClass);
        WriteUInt32(output, ttl);
        using var data = new MemoryStream();
        writeData(data);
        var payload = data.ToArray();
        WriteUInt16(output, checked((ushort)payload.Length));
        output.Write(payload);
    }

    /// <summary>
    /// A single length byte limits each string to 255 UTF-8 bytes. Empty strings are refused as
    /// well.
    /// </summary>
    private static void WriteText(Stream output, string value)
    {
        var encoded = Encoding.UTF8.GetBytes(value);
        if (encoded.Length is < 1 or > 255)
        {
            throw new ArgumentException("mDNS TXT 字段过长。");
        }
        output.WriteByte(checked((byte)encoded.Length));
        output.Write(encoded);
    }

    /// <summary>
    /// A trailing dot is dropped before splitting, so "a.local." and "a.local" encode the same. An
    /// empty label elsewhere, such as from "..", throws. Names are written uncompressed and end
    /// with a zero byte.
    /// </summary>
    private static void WriteName(Stream output, string name)
    {
        foreach (var label in name.TrimEnd('.').Split('.'))
        {
            var encoded = Encoding.UTF8.GetBytes(label);
            if (encoded.Length is < 1 or > 63)
            {
                throw new ArgumentException("mDNS 标签长度无效。");
            }
            output.WriteByte(checked((byte)encoded.Length));
            output.Write(encoded);
        }
        output.WriteByte(0);
    }

    /// <summary>
    /// Follows compression pointers. offset moves only past the bytes at the starting position: to
    /// just after the zero byte for a plain name, or to just after the first two-byte pointer once
    /// a jump happens.
    /// </summary>
    private static string ReadName(ReadOnlySpan<byte> packet, ref int offset)
    {
        var builder = new StringBuilder();
        var cursor = offset;
        var jumped = false;
        var pointerJumps = 0;
        while (true)
        {
            Ensure(packet, cursor, 1);
            var length = packet[cursor++];
            if (length == 0)
            {
                if (!jumped)
                {
                    // 压缩指针只占两个字节；未压缩名称必须跳过最后的 0 长度根标签。
                    offset = cursor;
                }
                return builder.ToString();
            }
            // Both top bits set mark a pointer, and the remaining 14 bits give an absolute packet
            // offset. For example, C0 0C points to offset 12, the first name after the header.
            if ((length & 0xC0) == 0xC0)
            {
                Ensure(packet, cursor, 1);
                var target = ((length & 0x3F) << 8) | packet[cursor++];
                // Allowing at most 16 jumps ends pointer loops, which would otherwise never reach
                // a zero byte.
                if (target >= packet.Length || ++pointerJumps > 16)
                {
                    throw new InvalidDataException("mDNS 名称压缩无效。");
                }
                if (!jumped)
                {
                    offset = cursor;
                }
                cursor = target;
                jumped = true;
                continue;
            }
            // Lengths from 64 to 191 carry the 01 or 10 prefixes and are rejected.
            if (length > 63)
            {
                throw new InvalidDataException("mDNS 标签无效。");
            }
            Ensure(packet, cursor, length);
            if (builder.Length > 0)
            {
                builder.Append('.');
            }
            builder.Append(StrictUtf8.GetString(packet.Slice(cursor, length)));
            cursor += length;
            // Once the dotted name passes 255 characters, the loop exits into the throw below.
            if (builder.Length > 255)
            {
                break;
            }
        }
        throw new InvalidDataException("mDNS 名称过长。");
    }

    /// <summary>
    /// Blank names become a fixed default; other names are trimmed. The name is then cut to 64
    /// chars, and finally shortened one char at a time until "name=" plus the name fits in 255
    /// UTF-8 bytes.
    /// </summary>
    private static string NormalizeName(string? value)
    {
        var safeName = string.IsNullOrWhiteSpace(value) ? "未命名电脑" : value.Trim();
        if (safeName.Length > 64)
        {
            // When index 63 holds a high surrogate, cutting after 64 chars would split a pair, so
            // the cut is made after 63.
            safeName = char.IsHighSurrogate(safeName[63]) ? safeName[..63] : safeName[..64];
        }
        // TXT 长度按 UTF-8 字节限制，截断时避免切断代理对和多字节字符。
        while (Encoding.UTF8.GetByteCount("name=" + safeName) > 255)
        {
            safeName = safeName[..^1];
            // Removing a low surrogate can leave its high surrogate at the end, so that char is
            // dropped too.
            if (safeName.Length > 0 && char.IsHighSurrogate(safeName[^1]))
            {
                safeName = safeName[..^1];
            }
        }
        return safeName;
    }

    private static void ValidatePort(int port)
    {
        if (port is < 1 or > 65535)
        {
            throw new ArgumentOutOfRangeException(nameof(port));
        }
    }

    private static void Ensure(ReadOnlySpan<byte> packet, int offset, int length)
    {
        // Written as offset > Length - length rather than offset + length > Length, so a large
        // offset cannot overflow the sum.
        if (offset < 0 || length < 0 || offset > packet.Length - length)
        {
            throw new InvalidDataException("mDNS 数据包被截断。");
        }
    }

    private static ushort ReadUInt16(ReadOnlySpan<byte> value, int offset)
    {
        Ensure(value, offset, 2);
        return BinaryPrimitives.ReadUInt16BigEndian(value[offset..]);
    }

    private static uint ReadUInt32(ReadOnlySpan<byte> value, int offset)
    {
        Ensure(value, offset, 4);
        return BinaryPrimitives.ReadUInt32BigEndian(value[offset..]);
    }

    private static void WriteUInt16(Stream output, ushort value)
    {
        // A two-byte stack buffer avoids a heap allocation for each field.
        Span<byte> bytes = stackalloc byte[2];
        BinaryPrimitives.WriteUInt16BigEndian(bytes, value);
        output.Write(bytes);
    }

    private static void WriteUInt32(Stream output, uint value)
    {
        Span<byte> bytes = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(bytes, value);
        output.Write(bytes);
    }
}
