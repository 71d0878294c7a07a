using System.Buffers.Binary;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using ZalroLia.Core.Protocol;
using ZalroLia.Windows.Interop;
using ZalroLia.Windows.SystemIntegration;

namespace ZalroLia.Windows.Input;

/// <summary>
/// The lock-screen agent (--secure-input-agent), started by the service as SYSTEM in one console
/// session. It serves SecureInputPipe.Name(session) to this program's own clients there and injects
/// their packets on the desktop that has the input, the secure Winlogon desktop included.
/// </summary>
internal static class SecureDesktopInputAgent
{
    private const int SessionCheckMilliseconds = 5_000;

    /// <summary>Returns 0 once the console has moved to another session; the service starts a new agent there.</summary>
    internal static int Run(int sessionId)
    {
        var controller = new SecureInputAgentController(new WindowsSecureSessionQueries());
        var security = new PipeSecurity();
        security.AddAccessRule(new(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
        // Admission, not the pipe's ACL, decides which client is served.
        security.AddAccessRule(new(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null), PipeAccessRights.ReadWrite, AccessControlType.Allow));
        while (true)
        {
            var pipe = NamedPipeServerStreamAcl.Create(SecureInputPipe.Name(sessionId), PipeDirection.InOut,
                NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte,
                PipeOptions.Asynchronous | PipeOptions.WriteThrough, 0, 0, security);
            var connected = pipe.WaitForConnectionAsync();
            try
            {
                while (!connected.Wait(SessionCheckMilliseconds))
                {
                    if (controller.TryGetAgentSession(out var active) && active == sessionId) continue;
                    pipe.Dispose();
                    return 0;
                }
            }
            catch (AggregateException)
            {
                // The client left before the connection completed.
                pipe.Dispose();
                continue;
            }
            new Thread(() => Serve(pipe, controller, sessionId)) { IsBackground = true }.Start();
        }
    }

    /// <summary>One client: the admission, then its packets until it disconnects or sends a bad one.</summary>
    private static void Serve(NamedPipeServerStream pipe, SecureInputAgentController controller, int sessionId)
    {
        var original = NativeMethods.GetThreadDesktop(NativeMethods.GetCurrentThreadId());
        nint desktop = 0;
        try
        {
            using (pipe)
            using (var injector = new InputInjector(recordFailuresForSupervisor: true))
            {
                var status = NativeMethods.GetNamedPipeClientProcessId(pipe.SafePipeHandle, out var processId)
                    ? controller.Admit((int)processId, sessionId)
                    : Marshal.GetLastPInvokeError();
                pipe.Write(EncodeAdmission(sessionId, status));
                if (status != 0) return;
                var packet = new byte[36];
                while (true)
                {
                    pipe.ReadExactly(packet);
                    if (!TryReadPacket(packet, out var message, out var clientMarker)) return;
                    var error = AttachInputDesktop(ref desktop);
                    if (clientMarker != int.MinValue)
                    {
                        injector.Apply(message);
                        continue;
                    }
                    var result = Validate(sessionId, injector, message, desktop, error);
                    WriteValidationEvidence(result);
                    pipe.Write(EncodeValidation(result));
                }
            }
        }
        catch (IOException)
        {
        }
        finally
        {
            if (desktop != 0 && NativeMethods.SetThreadDesktop(original)) NativeMethods.CloseDesktop(desktop);
        }
    }

    /// <summary>
    /// SendInput reaches only the calling thread's desktop, so the thread follows the input desktop
    /// (Default or Winlogon) before every packet. Returns 0 or the Win32 error.
    /// </summary>
    private static int AttachInputDesktop(ref nint current)
    {
        var desktop = NativeMethods.OpenInputDesktop(0, false, NativeMethods.GenericAll);
        if (desktop == 0) return Marshal.GetLastPInvokeError();
        if (!NativeMethods.SetThreadDesktop(desktop))
        {
            var error = Marshal.GetLastPInvokeError();
            NativeMethods.CloseDesktop(desktop);
            return error;
        }
        if (current != 0) NativeMethods.CloseDesktop(current);
        current = desktop;
        return 0;
    }

    /// <summary>The cursor is read on the input desktop around the probe; it fails off that desktop.</summary>
    private static DesktopValidationResult Validate(int sessionId, InputInjector injector, InputMessage probe, nint desktop, int error)
    {
        var buffer = new char[64];
        var name = desktop != 0 && NativeMethods.GetUserObjectInformation(desktop, NativeMethods.UoiName, buffer, buffer.Length * 2, out _)
            ? new string(buffer).TrimEnd('\0')
            : "";
        if (error != 0) return DesktopValidationResult.Failed(sessionId, name, error);
        if (!NativeMethods.GetCursorPos(out var before)) return DesktopValidationResult.Failed(sessionId, name, Marshal.GetLastSystemError());
        injector.Apply(probe);
        if (!NativeMethods.GetCursorPos(out var after)) return DesktopValidationResult.Failed(sessionId, name, Marshal.GetLastSystemError());
        return new(sessionId, before.X, before.Y, after.X, after.Y, name, 0);
    }

    /// <summary>The agent's side of the validation, beside the client's own evidence; failures are swallowed.</summary>
    private static void WriteValidationEvidence(DesktopValidationResult result)
    {
        try
        {
            var directory = ApplicationDataPaths.DiagnosticsDirectory;
            Directory.CreateDirectory(directory);
            File.WriteAllText(Path.Combine(directory, "secure-input-agent.txt"), $"Utc={DateTime.UtcNow:O};{result}");
        }
        catch
        {
        }
    }

    /// <summary>Magic, session and status (0 admitted), each a little-endian int32.</summary>
    internal static byte[] EncodeAdmission(int sessionId, int status)
    {
        var admission = new byte[12];
        BinaryPrimitives.WriteInt32LittleEndian(admission, SecureInputPipe.AdmissionMagic);
        BinaryPrimitives.WriteInt32LittleEndian(admission.AsSpan(4), sessionId);
        BinaryPrimitives.WriteInt32LittleEndian(admission.AsSpan(8), status);
        return admission;
    }

    /// <summary>Reads the 36-byte layout of SecureDesktopInputClient.EncodePacket; a wrong magic is refused.</summary>
    internal static bool TryReadPacket(ReadOnlySpan<byte> packet, out InputMessage message, out int clientMarker)
    {
        message = new(
            (MessageKind)BinaryPrimitives.ReadInt32LittleEndian(packet[4..]),
            BinaryPrimitives.ReadInt64LittleEndian(packet[8..]),
            BinaryPrimitives.ReadInt32LittleEndian(packet[16..]),
            BinaryPrimitives.ReadInt32LittleEndian(packet[20..]),
            BinaryPrimitives.ReadInt32LittleEndian(packet[24..]),
            BinaryPrimitives.ReadInt32LittleEndian(packet[28..]));
        clientMarker = BinaryPrimitives.ReadInt32LittleEndian(packet[32..]);
        return BinaryPrimitives.ReadInt32LittleEndian(packet) == SecureDesktopInputClient.PacketMagic;
    }

    /// <summary>The 24-byte answer the client reads: magic, session, then before and after X/Y.</summary>
    internal static byte[] EncodeValidation(DesktopValidationResult result)
    {
        var answer = new byte[24];
        BinaryPrimitives.WriteInt32LittleEndian(answer, SecureDesktopInputClient.PacketMagic);
        BinaryPrimitives.WriteInt32LittleEndian(answer.AsSpan(4), result.SessionId);
        BinaryPrimitives.WriteInt32LittleEndian(answer.AsSpan(8), result.BeforeX);
        BinaryPrimitives.WriteInt32LittleEndian(answer.AsSpan(12), result.BeforeY);
        BinaryPrimitives.WriteInt32LittleEndian(answer.AsSpan(16), result.AfterX);
        BinaryPrimitives.WriteInt32LittleEndian(answer.AsSpan(20), result.AfterY);
        return answer;
    }
}
