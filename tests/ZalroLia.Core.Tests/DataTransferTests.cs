using ZalroLia.Core.DataTransfer;

namespace ZalroLia.Core.Tests;

public sealed class DataTransferTests
{
    [Fact]
    public void HeaderRoundTripsAndUnknownKindIsRefused()
    {
        var id = Guid.NewGuid();
        var frame = new DataFrame
        {
            Kind = DataFrameKind.FileManifestAdvanced, Sequence = 7, TransferId = id, ChunkIndex = 0, ChunkCount = 3,
            Flags = DataFrameFlags.ConfirmedSavedDestination, Payload = new byte[5]
        };
        // A header takes 48 bytes. The payload itself is not written, only its length, which
        // decodes as 5.
        var bytes = new byte[48];
        DataFrameCodec.EncodeHeader(frame, bytes);
        Assert.True(DataFrameCodec.TryDecodeHeader(bytes, out var header));
        Assert.Equal(new DataFrameHeader(DataFrameKind.FileManifestAdvanced, 7, id, 0, 3, DataFrameFlags.ConfirmedSavedDestination, 5), header);

        // Byte 7 set to 0xEE must make decoding fail.
        bytes[7] = 0xEE;
        Assert.False(DataFrameCodec.TryDecodeHeader(bytes, out _));
    }
}
