using System;
using System.Buffers.Binary;
using System.IO;
using System.Net.Security;
using System.Runtime.ExceptionServices;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace ZalroLia.Core.Licensing;

public static class LicensePeerHandshake
{
    /// <summary>
    /// The licence exchange on an authenticated, pinned TLS stream, after the protocol handshake.
    /// Every packet is a 4-byte big-endian length and a body of at most 49152 bytes; both sides
    /// send before reading:
    /// 1. a LicensePeerHello as JSON, or an empty body from a side without a licence service;
    /// 2. the device-key signature over the shared member proof (both nonces, both keys, channel);
    /// 3. only when both hellos carry a self trial: a SelfTrialAdmission as JSON, after each side
    ///    has tried to bind the other as its one trial peer.
    /// Returns null when either side has no licence service. A remote licence that does not verify
    /// here leaves the lease without it, so the pair keeps a management connection without paid
    /// features.
    /// </summary>
    public static async Task<PeerLicenseLease?> ExchangeAsync(
        SslStream stream,
        ISelfTrialLicenseService? license,
        Guid localDeviceId,
        Guid remoteDeviceId,
        string channel,
        CancellationToken token)
    {
        var nonce = RandomNumberGenerator.GetBytes(32);
        var snapshot = license?.GetSnapshot();
        var local = license is null ? null : new LicensePeerHello(
            1, channel, localDeviceId, Convert.ToBase64String(nonce), license.DeviceKey.Member, snapshot!.License?.Envelope)
        {
            SelfTrial = snapshot.SelfTrial
        };
        var received = await ExchangeRawAsync(
            stream, local is null ? [] : JsonSerializer.SerializeToUtf8Bytes(local, LicenseJson.Options), token).ConfigureAwait(false);
        if (license is null || local is null || received.Length == 0) return null;
        var remote = LicenseJson.Read<LicensePeerHello>(received, 49152);
        LicensePolicy.ValidateMember(remote.Member);
        var remoteNonce = new byte[32];
        if (remote.FormatVersion != 1 || remote.Channel != channel || remote.DeviceId != remoteDeviceId ||
            !Convert.TryFromBase64String(remote.Nonce, remoteNonce, out var nonceLength) || nonceLength != 32 ||
            remote.Member.DeviceKeyId == local.Member.DeviceKeyId)
        {
            throw new AuthenticationException("对端商业握手内容无效。");
        }

        var proof = SelfProofPayload(localDeviceId, nonce, local.Member.DevicePublicKey,
            remoteDeviceId, remoteNonce, remote.Member.DevicePublicKey, channel);
        var signature = await ExchangeRawAsync(
            stream, license.DeviceKey.Sign(DeviceSignaturePayload(proof, localDeviceId)), token).ConfigureAwait(false);
        using (var rsa = RSA.Create())
        {
            rsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(remote.Member.DevicePublicKey), out _);
            if (!rsa.VerifyData(DeviceSignaturePayload(proof, remoteDeviceId), signature,
                    HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
            {
                throw new AuthenticationException("对端授权设备签名无效。");
            }
        }

        SelfTrialGrant? remoteTrial = null;
        if (local.SelfTrial is not null && remote.SelfTrial is { } grant)
        {
            // A trial is bound only to a current, genuine trial of the device that just proved its
            // key, and only if that trial is still free or already bound to this device.
            var accepted = IsCurrentTrialOf(grant, remote.Member, local.Member.DeviceKeyId, snapshot!.ObservedUtc) &&
                license.TryBindTrialPeer(remote.Member);
            var admission = new SelfTrialAdmission(accepted, accepted ? license.GetSnapshot().SelfTrial?.PeerKeyId : null);
            var reply = LicenseJson.Read<SelfTrialAdmission>(await ExchangeRawAsync(
                stream, JsonSerializer.SerializeToUtf8Bytes(admission, LicenseJson.Options), token).ConfigureAwait(false), 49152);
            if (accepted && reply is { Accepted: true, PeerKeyId: { } bound }) remoteTrial = grant with { PeerKeyId = bound };
        }

        VerifiedLicense? remoteLicense = null;
        if (remote.License is not null)
        {
            try { remoteLicense = license.Verifier.Verify(remote.License); }
            catch (Exception exception) when (exception is InvalidDataException or CryptographicException or JsonException or FormatException) { }
        }
        // The generation is read after binding, which itself moves it.
        return new PeerLicenseLease(license, remoteLicense, remote.Member, license.GetSnapshot().Generation, remoteTrial);
    }

    private static bool IsCurrentTrialOf(SelfTrialGrant grant, LicenseMember owner, string localKeyId, DateTimeOffset now)
    {
        try { SelfTrialProof.Verify(grant.Certificate); }
        catch (Exception exception) when (exception is InvalidDataException or CryptographicException or FormatException) { return false; }
        return grant.Certificate.Member == owner &&
            (grant.PeerKeyId is null || grant.PeerKeyId == localKeyId) &&
            now >= grant.Certificate.StartedUtc && now < grant.Certificate.ExpiresUtc;
    }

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
