namespace ZalroLia.Core.FileTransfer;

/// <summary>Finds the file, offset and length of a global chunk index of a valid manifest.</summary>
internal sealed class FileChunkLayout
{
    private const long ChunkBytes = 524288;
    private readonly FileTransferEntry[] files;
    private readonly int[] starts;

    internal FileChunkLayout(FileTransferManifest manifest)
    {
        // Files with chunks cover 0..TotalChunks in order, so their starts strictly increase.
        files = manifest.Entries.Where(entry => entry.Kind == FileEntryKind.File && entry.ChunkCount > 0).ToArray();
        starts = files.Select(entry => entry.StartChunk).ToArray();
    }

    internal (FileTransferEntry Entry, long Offset, int Length) Locate(int chunkIndex)
    {
        var at = Array.BinarySearch(starts, chunkIndex);
        var entry = files[at >= 0 ? at : ~at - 1];
        var offset = (chunkIndex - entry.StartChunk) * ChunkBytes;
        return (entry, offset, (int)Math.Min(ChunkBytes, entry.Length - offset));
    }
}
