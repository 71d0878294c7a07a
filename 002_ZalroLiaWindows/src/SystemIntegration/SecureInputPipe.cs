using System.Buffers.Binary;
using ZalroLia.Core.Protocol;
using ZalroLia.Windows.Interop;

namespace ZalroLia.Windows.SystemIntegration;

/// <summary>
/// The named pipe between this program and the lock-screen agent of one console session. On
/// connecting, the agent first writes a 12-byte admission: magic "LMSA" (0x4C4D5341), the session
/// id and a status (0 admitted), each a little-endian int32. Only then does the client write its
/// 36-byte input packets.
/// </summary>
internal static class SecureInputPipe
{
    internal const int AdmissionMagic = 0x4C4D5341;

    internal enum AdmissionVerdict
    {
        Admitted,
        Invalid,
        Timeout
    }

    /// <summary>The session attached to the physical console, or -1 when there is none.</summary>
    internal static int ActiveConsoleSessionId => unchecked((int)NativeMethods.WTSGetActiveConsoleSessionId());

    internal static string Name(int sessionId) => $"ZalroLia.SecureInput.{sessionId}";

    /// <summary>A zero relative move: as real input it wakes the display and the lock screen.</summary>
    internal static InputMessage WakeCommand() => InputMessage.MouseMove(0, 0, 0);

    /// <summary>An admission for another session, or one refused by the agent, is Invalid.</summary>
    internal static AdmissionVerdict DecodeAdmission(byte[] admission, int sessionId) =>
        admission.Length == 12 &&
        BinaryPrimitives.ReadInt32LittleEndian(admission) == AdmissionMagic &&
        BinaryPrimitives.ReadInt32LittleEndian(admission.AsSpan(4)) == sessionId &&
        BinaryPrimitives.ReadInt32LittleEndian(admission.AsSpan(8)) == 0
            ? AdmissionVerdict.Admitted
            : AdmissionVerdict.Invalid;
}
