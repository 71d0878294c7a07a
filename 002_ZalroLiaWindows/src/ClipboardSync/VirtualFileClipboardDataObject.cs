using System.Buffers.Binary;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;
using System.Threading;
using ZalroLia.Core.FileTransfer;
using ZalroLia.Windows.Interop;
using ComDataObject = System.Runtime.InteropServices.ComTypes.IDataObject;
using ComStream = System.Runtime.InteropServices.ComTypes.IStream;

namespace ZalroLia.Windows.ClipboardSync;

/// <summary>
/// The clipboard object of files copied on a peer, rendered only when an application asks:
/// FileGroupDescriptorW lists the manifest's entries, FileContents opens one file as a stream,
/// CF_HDROP gives the real paths of the downloaded copy, Preferred DropEffect says copy, and the
/// marker format keeps the file clipboard from offering these files back. Asking for file data or
/// paths starts the download through the callbacks; the OLE calls arrive on the UI thread.
/// </summary>
internal sealed class VirtualFileClipboardDataObject : ComDataObject
{
    internal const string MarkerFormat = "ZalroLia.RemoteClipboard.5C54779A-10FD-48C2-8C3A-9C473AF45598";
    /// <summary>
    /// OLE HRESULTs DV_E_FORMATETC, DV_E_LINDEX and DV_E_TYMED. unchecked is needed because they
    /// exceed int.MaxValue.
    /// </summary>
    private const int DvEFormatEtc = unchecked((int)0x80040064), DvELIndex = unchecked((int)0x80040068), DvETymed = unchecked((int)0x80040069);
    private const int OleEAdviseNotSupported = unchecked((int)0x80040003), DataSSameFormatEtc = 0x00040130;
    private const short CfHDrop = 15;
    // FD_ATTRIBUTES | FD_FILESIZE | FD_PROGRESSUI | FD_UNICODE.
    private const uint DescriptorFlags = 0x4 | 0x40 | 0x4000 | 0x80000000;
    /// <summary>
    /// FILEDESCRIPTORW: flags at 0, attributes at 36, size high and low at 64 and 68, then 260
    /// UTF-16 units of name at 72, so 72 + 520 = 592.
    /// </summary>
    private const int DescriptorBytes = 592;
    private static readonly short FileDescriptor = Register("FileGroupDescriptorW");
    private static readonly short FileContents = Register("FileContents");
    private static readonly short PreferredDropEffect = Register("Preferred DropEffect");
    private static readonly short Marker = Register(MarkerFormat);
    /// <summary>
    /// EnumFormatEtc reports formats in this order. QueryGetData matches the first entry with the
    /// same cfFormat.
    /// </summary>
    private static readonly FORMATETC[] Offered =
    [
        Format(FileDescriptor, TYMED.TYMED_HGLOBAL),
        Format(FileContents, TYMED.TYMED_ISTREAM),
        Format(CfHDrop, TYMED.TYMED_HGLOBAL),
        Format(PreferredDropEffect, TYMED.TYMED_HGLOBAL),
        Format(Marker, TYMED.TYMED_HGLOBAL)
    ];
    private readonly FileTransferManifest manifest;
    private readonly Func<int, string> resolveFile;
    private readonly Func<bool> canRead;
    private readonly Func<bool> pumpProgress;
    private readonly Func<IReadOnlyList<string>> resolveDropPaths;

    internal VirtualFileClipboardDataObject(FileTransferManifest manifest, Func<int, string> resolveFile, Func<bool> canRead,
        Func<bool> pumpProgress, Func<IReadOnlyList<string>> resolveDropPaths)
    {
        this.manifest = manifest;
        this.resolveFile = resolveFile;
        this.canRead = canRead;
        this.pumpProgress = pumpProgress;
        this.resolveDropPaths = resolveDropPaths;
    }

    /// <summary>The format name and HRESULT (negative on failure) of each file data or path hand-over.</summary>
    internal event Action<string, int>? ContentRendered;

    public int QueryGetData(ref FORMATETC format)
    {
        var cf = format.cfFormat;
        var at = Array.FindIndex(Offered, offered => offered.cfFormat == cf);
        if (at < 0 || format.dwAspect != DVASPECT.DVASPECT_CONTENT) return DvEFormatEtc;
        if ((format.tymed & Offered[at].tymed) == 0) return DvETymed;
        // FileContents must name a File entry by its index in the manifest. That is also its place
        // in the descriptor, since Descriptors writes entries in manifest order.
        if (cf == FileContents && (format.lindex < 0 || format.lindex >= manifest.Entries.Count ||
            manifest.Entries[format.lindex].Kind != FileEntryKind.File)) return DvELIndex;
        return 0;
    }

    public void GetData(ref FORMATETC format, out STGMEDIUM medium)
    {
        // Runs the same checks as QueryGetData, so an unsupported request fails with the same
        // HRESULT.
        var result = QueryGetData(ref format);
        if (result != 0) throw new COMException(null, result);
        // Only file data and path requests are reported. The descriptor, drop effect and marker
        // are rendered silently.
        var name = format.cfFormat == FileContents ? "FileContents" : format.cfFormat == CfHDrop ? "CF_HDROP" : null;
        try
        {
            if (!canRead()) throw new IOException("文件剪贴板已变更或连接/权限已失效，请重新复制。");
            medium = format.cfFormat == FileContents
                ? new STGMEDIUM
                {
                    tymed = TYMED.TYMED_ISTREAM,
                    unionmember = Marshal.GetComInterfaceForObject<FileStreamAdapter, ComStream>(new FileStreamAdapter(
                        new FileStream(resolveFile(format.lindex), FileMode.Open, FileAccess.Read, FileShare.Read),
                        Path.GetFileName(manifest.Entries[format.lindex].RelativePath), canRead, pumpProgress))
                }
                : new STGMEDIUM { tymed = TYMED.TYMED_HGLOBAL, unionmember = Global(Render(format.cfFormat)) };
        }
        catch (Exception exception) when (name is not null)
        {
            // Reports the failure's HRESULT, then rethrows so COM returns it to the caller.
            ContentRendered?.Invoke(name, exception.HResult);
            throw;
        }
        // Success is reported only after the medium has been built.
        if (name is not null) ContentRendered?.Invoke(name, 0);
    }

    public void GetDataHere(ref FORMATETC format, ref STGMEDIUM medium) => throw new NotImplementedException();

    public int GetCanonicalFormatEtc(ref FORMATETC formatIn, out FORMATETC formatOut)
    {
        // Clearing ptd drops any target device. DATA_S_SAMEFORMATETC tells the caller that the
        // format it passed is already canonical.
        formatOut = formatIn;
        formatOut.ptd = 0;
        return DataSSameFormatEtc;
    }

    /// <summary>The shell reports the paste outcome here; nothing reads it back.</summary>
    public void SetData(ref FORMATETC formatIn, ref STGMEDIUM medium, bool release)
    {
        // When release is true the medium now belongs to this object and must be freed here.
        if (release) NativeMethods.ReleaseStgMedium(ref medium);
    }

    public IEnumFORMATETC EnumFormatEtc(DATADIR direction) =>
        direction == DATADIR.DATADIR_GET ? new FormatEnumerator(Offered) : throw new NotImplementedException();

    public int DAdvise(ref FORMATETC pFormatetc, ADVF advf, IAdviseSink adviseSink, out int connection)
    {
        connection = 0;
        return OleEAdviseNotSupported;
    }

    public void DUnadvise(int connection) => throw new COMException(null, OleEAdviseNotSupported);

    public int EnumDAdvise(out IEnumSTATDATA? enumAdvise)
    {
        enumAdvise = null;
        return OleEAdviseNotSupported;
    }

    private byte[] Render(short cf)
    {
        if (cf == FileDescriptor) return Descriptors();
        if (cf == CfHDrop)
        {
            // DROPFILES: the offset of the list (20), a point, fNC and fWide, then each path with
            // its terminator and one more terminator.
            var list = string.Concat(resolveDropPaths().Select(path => path + '\0')) + '\0';
            // For "C:\a" and "C:\b" the list is 5 + 5 + 1 = 11 characters, or 22 bytes, so drop is
            // 42 bytes. With no paths the list is a single terminator.
            var drop = new byte[20 + Encoding.Unicode.GetByteCount(list)];
            BinaryPrimitives.WriteUInt32LittleEndian(drop, 20);
            // Offset 16 is fWide = 1, marking the paths as UTF-16. pt and fNC stay zero.
            BinaryPrimitives.WriteUInt32LittleEndian(drop.AsSpan(16), 1);
            Encoding.Unicode.GetBytes(list, drop.AsSpan(20));
            return drop;
        }
        // DROPEFFECT_COPY for Preferred DropEffect; any content marks the object as ours.
        return [1, 0, 0, 0];
    }

    /// <summary>FILEGROUPDESCRIPTORW: the count, then a 592-byte FILEDESCRIPTORW per entry, parents before children.</summary>
    private byte[] Descriptors()
    {
        // Three entries take 4 + 3 × 592 = 1780 bytes.
        var bytes = new byte[4 + DescriptorBytes * manifest.Entries.Count];
        BinaryPrimitives.WriteUInt32LittleEndian(bytes, (uint)manifest.Entries.Count);
        for (var index = 0; index < manifest.Entries.Count; index++)
        {
            var entry = manifest.Entries[index];
            var descriptor = bytes.AsSpan(4 + DescriptorBytes * index, DescriptorBytes);
            // The shell expects relative paths separated by backslashes.
            var name = entry.RelativePath.Replace('/', '\\');
            // cFileName holds 260 UTF-16 units. 259 leaves room for the terminator, which the
            // zeroed array supplies.
            if (name.Length > 259) throw new PathTooLongException("文件路径超过 Windows 粘贴的长度上限：" + name);
            BinaryPrimitives.WriteUInt32LittleEndian(descriptor, DescriptorFlags);
            // FILE_ATTRIBUTE_DIRECTORY or FILE_ATTRIBUTE_NORMAL.
            BinaryPrimitives.WriteUInt32LittleEndian(descriptor[36..], entry.Kind == FileEntryKind.Directory ? 0x10u : 0x80u);
            // The size is split into two 32-bit halves. 5 GiB (0x1_4000_0000) gives high 1 and low
            // 0x40000000.
            BinaryPrimitives.WriteUInt32LittleEndian(descriptor[64..], (uint)(entry.Length >> 32));
            BinaryPrimitives.WriteUInt32LittleEndian(descriptor[68..], (uint)entry.Length);
            Encoding.Unicode.GetBytes(name, descriptor[72..]);
        }
        return bytes;
    }

    private static nint Global(byte[] bytes)
    {
        // The clipboard needs moveable memory for an HGLOBAL. Once the handle is returned in the
        // STGMEDIUM, the receiver owns and frees it.
        var memory = NativeMethods.GlobalAlloc(NativeMethods.GmemMoveable | NativeMethods.GmemZeroInit, (nuint)bytes.Length);
        if (memory == 0) throw new OutOfMemoryException();
        var pointer = NativeMethods.GlobalLock(memory);
        if (pointer == 0)
        {
            NativeMethods.GlobalFree(memory);
            throw new OutOfMemoryException();
        }
        Marshal.Copy(bytes, 0, pointer, bytes.Length);
        // Unlocked before it is handed out, because the receiver locks the handle itself.
        NativeMethods.GlobalUnlock(memory);
        return memory;
    }

    /// <summary>
    /// Registered formats lie in 0xC000–0xFFFF. The unchecked cast keeps the bits, so they compare
    /// equal with the short cfFormat that callers pass.
    /// </summary>
    private static short Register(string name) => unchecked((short)NativeMethods.RegisterClipboardFormat(name));

    private static FORMATETC Format(short cf, TYMED medium) =>
        new() { cfFormat = cf, dwAspect = DVASPECT.DVASPECT_CONTENT, lindex = -1, tymed = medium };

    private sealed class FormatEnumerator(FORMATETC[] formats) : IEnumFORMATETC
    {
        private int position;

        public int Next(int celt, FORMATETC[] rgelt, int[]? pceltFetched)
        {
            var count = 0;
            while (count < celt && position < formats.Length) rgelt[count++] = formats[position++];
            if (pceltFetched is { Length: > 0 }) pceltFetched[0] = count;
            // S_OK only when all celt formats were delivered, S_FALSE (1) when the end came first.
            return count == celt ? 0 : 1;
        }

        public int Skip(int celt)
        {
            position = Math.Min(formats.Length, position + celt);
            // Returns S_FALSE once the skip reaches the end.
            return position < formats.Length ? 0 : 1;
        }

        public int Reset()
        {
            position = 0;
            return 0;
        }

        /// <summary>
        /// The copy shares the format array and continues from this enumerator's position.
        /// </summary>
        public void Clone(out IEnumFORMATETC newEnum) => newEnum = new FormatEnumerator(formats) { position = position };
    }

    /// <summary>A read-only stream over one downloaded file; the UI is pumped every 8 MiB read.</summary>
    private sealed class FileStreamAdapter(FileStream stream, string name, Func<bool> canRead, Func<bool> pumpProgress) : ComStream
    {
        private long sincePump;

        public void Read(byte[] pv, int cb, nint pcbRead)
        {
            if (!canRead()) throw new IOException("文件粘贴已失效，请重新复制。");
            // Never reads past pv, even when cb asks for more.
            var read = stream.Read(pv, 0, Math.Min(cb, pv.Length));
            // 8 << 20 is 8 MiB. The counter resets only when it crosses the threshold, so 20 MiB
            // read in 1 MiB chunks pumps twice.
            if ((sincePump += read) >= 8 << 20)
            {
                sincePump = 0;
                pumpProgress();
            }
            if (pcbRead != 0) Marshal.WriteInt32(pcbRead, read);
        }

        public void Write(byte[] pv, int cb, nint pcbWritten) => throw new UnauthorizedAccessException();

        public void Seek(long dlibMove, int dwOrigin, nint plibNewPosition)
        {
            // STREAM_SEEK_SET, CUR and END are 0, 1 and 2, the same values as SeekOrigin Begin,
            // Current and End.
            var position = stream.Seek(dlibMove, (SeekOrigin)dwOrigin);
            if (plibNewPosition != 0) Marshal.WriteInt64(plibNewPosition, position);
        }

        public void SetSize(long libNewSize) => throw new UnauthorizedAccessException();

        public void CopyTo(ComStream pstm, long cb, nint pcbRead, nint pcbWritten)
        {
            var buffer = new byte[81920];
            long total = 0;
            int read;
            // Stops after cb bytes or at end of file, copying at most 81920 bytes per chunk.
            while (total < cb && (read = stream.Read(buffer, 0, (int)Math.Min(buffer.Length, cb - total))) > 0)
            {
                // The target's written count is not requested, so the bytes read are reported as
                // both counts.
                pstm.Write(buffer, read, 0);
                total += read;
            }
            if (pcbRead != 0) Marshal.WriteInt64(pcbRead, total);
            if (pcbWritten != 0) Marshal.WriteInt64(pcbWritten, total);
        }

        /// <summary>
        /// A read-only stream has nothing to commit.
        /// </summary>
        public void Commit(int grfCommitFlags)
        {
        }

        public void Revert() => throw new NotImplementedException();

        public void LockRegion(long libOffset, long cb, int dwLockType) => throw new NotImplementedException();

        public void UnlockRegion(long libOffset, long cb, int dwLockType) => throw new NotImplementedException();

        // STGTY_STREAM; STATFLAG_NONAME (1) leaves the name out.
        public void Stat(out STATSTG pstatstg, int grfStatFlag) =>
            pstatstg = new STATSTG { pwcsName = (grfStatFlag & 1) == 0 ? name : null!, type = 2, cbSize = stream.Length };

        public void Clone(out ComStream ppstm) => throw new NotImplementedException();
    }
}

/// <summary>Puts the virtual file object on the OLE clipboard of the UI thread, and takes it off again.</summary>
internal static class VirtualFileClipboardNative
{
    internal static void Set(VirtualFileClipboardDataObject data)
    {
        // Another program may hold the clipboard open for a moment.
        for (var attempt = 0; ; attempt++)
        {
            var result = NativeMethods.OleSetClipboard(data);
            if (result >= 0) return;
            // Only CLIPBRD_E_CANT_OPEN is retried: up to 10 attempts 100 ms apart. Any other
            // error, or the tenth failure, throws.
            if (result != NativeMethods.ClipbrdECantOpen || attempt == 9) Marshal.ThrowExceptionForHR(result);
            Thread.Sleep(100);
        }
    }

    /// <summary>
    /// OleIsCurrentClipboard returns S_OK (0) only while data is still the clipboard object, and
    /// S_FALSE otherwise.
    /// </summary>
    internal static bool IsCurrent(VirtualFileClipboardDataObject data) => NativeMethods.OleIsCurrentClipboard(data) == 0;

    internal static void ClearIfCurrent(VirtualFileClipboardDataObject data)
    {
        // Clears the clipboard only while it is still ours, so a later copy by another program is
        // left alone.
        if (IsCurrent(data)) NativeMethods.OleSetClipboard(null);
    }
}
