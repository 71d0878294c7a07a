using System;
using System.Buffers.Binary;
using System.IO;
using System.Net.Security;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace ZalroLia.Core.Licensing;

public static class LicensePeerHandshake
{
    private static byte[] SelfProofPayload(
        Guid owner,
        byte[] challenge,
        string ownerPublicKey,
        Guid remote,
        byte[] remoteNonce,
        string remotePublicKey,
        string channel)
    {
        // Both peers order the two challenges and keys by ordinal device-id, so each side builds
        // byte-identical proof payloads for the same pair.
        var ownerFirst = string.CompareOrdinal(owner.ToString("N"), remote.ToString("N")) < 0;
        return JsonSerializer.SerializeToUtf8Bytes(new
        {
            type = "LanMouse/offline/member-proof/v1",
            role = channel,
            firstChallenge = Convert.ToBase64String(ownerFirst ? challenge : remoteNonce),
            secondChallenge = Convert.ToBase64String(ownerFirst ? remoteNonce : challenge),
            firstPublicKey = ownerFirst ? ownerPublicKey : remotePublicKey,
            secondPublicKey = ownerFirst ? remotePublicKey : ownerPublicKey,
        }, LicenseJson.Options);
    }

    private static byte[] DeviceSignaturePayload(byte[] binding, Guid owner)
        => JsonSerializer.SerializeToUtf8Bytes(new
        {
            type = "LanMouse/offline/device-signature/v1",
            ownerDeviceId = owner,
            bindingSha256 = LicensePolicy.Hash(binding),
        }, LicenseJson.Options);
    private static Task<byte[]> ExchangeRawAsync(SslStream stream, byte[] packet, CancellationToken token)
    {
        return Inner();
        async Task<byte[]> Inner()
        {
            if (packet.Length > 49152)
                throw new InvalidDataException("商业握手数据超限。");
            // A frame is a 4-byte big-endian length then the body, so a 10-byte packet goes out as
            // 14 bytes starting 00 00 00 0A.
            var payload = new byte[4 + packet.Length];
            BinaryPrimitives.WriteInt32BigEndian(payload, packet.Length);
            packet.CopyTo(payload, 4);
            // The write starts before reading so both ends can send at once without waiting on
            // each other.
            var writeTask = stream.WriteAsync(payload, token).AsTask();
            byte[]? received;
            try
            {
                var length = new byte[4];
                await stream.ReadExactlyAsync(length, token).ConfigureAwait(false);
                var size = BinaryPrimitives.ReadInt32BigEndian(length);
                if (size < 0 || size > 49152)
                    throw new InvalidDataException("远端商业握手长度无效。");
                received = new byte[size];
                await stream.ReadExactlyAsync(received, token).ConfigureAwait(false);
                await writeTask.ConfigureAwait(false);
            }
            catch (Exception firstError)
            {
                // Disposing the stream unblocks the pending write, and its fault is swallowed so
                // the first error is rethrown with its original stack.
                stream.Dispose();
                try { await writeTask.ConfigureAwait(false); } catch { }
                ExceptionDispatchInfo.Capture(firstError).Throw();
                throw;
            }
            return received;
        }
    }
}
