using System.Buffers.Binary;
using ZalroLia.Core.Protocol;
using ZalroLia.Windows.Input;
using ZalroLia.Windows.SystemIntegration;

namespace ZalroLia.Windows.Tests;

public sealed class SecureInputTests
{
    [Fact]
    public void AgentReadsThePacketTheClientWrites()
    {
        var packet = new byte[36];
        InputMessage sent = InputMessage.Key(42, 0x41, 0x1E, 2, 7);
        SecureDesktopInputClient.EncodePacket(packet, sent, 1234);

        Assert.True(SecureDesktopInputAgent.TryReadPacket(packet, out var read, out int marker));
        // The marker passed to the encoder comes back next to the message.
        Assert.Equal((sent, 1234), (read, marker));
        // Flipping one bit of the first byte must make the agent reject the packet.
        packet[0] ^= 1;
        Assert.False(SecureDesktopInputAgent.TryReadPacket(packet, out _, out _));
    }

    [Fact]
    public void ClientRefusesAnAdmissionForAnotherSessionOrARefusal()
    {
        SecureInputPipe.AdmissionVerdict Read(byte[] admission, int session) =>
            SecureDesktopInputClient.TryReadAdmission(new MemoryStream(admission), session);

        // Admission needs a matching session and a zero second value. Anything else reads as
        // Invalid.
        Assert.Equal(SecureInputPipe.AdmissionVerdict.Admitted, Read(SecureDesktopInputAgent.EncodeAdmission(2, 0), 2));
        Assert.Equal(SecureInputPipe.AdmissionVerdict.Invalid, Read(SecureDesktopInputAgent.EncodeAdmission(3, 0), 2));
        Assert.Equal(SecureInputPipe.AdmissionVerdict.Invalid, Read(SecureDesktopInputAgent.EncodeAdmission(2, 5), 2));
    }

    [Fact]
    public void ValidationAnswerCarriesTheResultAndAFailureCarriesANegativeSession()
    {
        static DesktopValidationResult Decode(byte[] answer)
        {
            Assert.Equal(SecureDesktopInputClient.PacketMagic, BinaryPrimitives.ReadInt32LittleEndian(answer));
            // The answer holds the magic and then five little-endian Int32 values at offsets 4 to
            // 20. The name and the last field are not encoded, so the decoder supplies them.
            int[] values = Enumerable.Range(1, 5).Select(i => BinaryPrimitives.ReadInt32LittleEndian(answer.AsSpan(i * 4))).ToArray();
            return new(values[0], values[1], values[2], values[3], values[4], "Winlogon", 0);
        }
        var result = new DesktopValidationResult(1, 10, 20, 30, 40, "Winlogon", 0);

        Assert.Equal(result, Decode(SecureDesktopInputAgent.EncodeValidation(result)));
        // A failed validation encodes its session id as -2.
        Assert.Equal(-2, Decode(SecureDesktopInputAgent.EncodeValidation(DesktopValidationResult.Failed(1, "Default", 5))).SessionId);
    }
}
