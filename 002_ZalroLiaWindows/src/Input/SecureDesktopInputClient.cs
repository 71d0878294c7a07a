/*
 * Sends fixed 36-byte little-endian input packets over a named pipe bound to the active console
 * session, so an agent in that session can apply them. Every pipe operation runs under `sync`.
 * `EnsureConnected` opens the pipe lazily, reads a 12-byte admission reply before anything is
 * written, and backs off 250 ms after a failed attempt. It drops and reopens the pipe whenever the
 * console session changes. Wake requests go through `wakeScheduler`, which calls back into
 * `SendWakeCommand`. `TryValidateAgent` is a request/response round trip whose 24-byte reply is
 * checked and also logged.
 */
using System.IO;
using System.Buffers.Binary;
using System.IO.Pipes;
using ZalroLia.Core.Protocol;
using ZalroLia.Windows.SystemIntegration;

namespace ZalroLia.Windows.Input;

internal sealed class SecureDesktopInputClient : IDisposable
{
    const int AdmissionTimeoutMilliseconds = 2000;
    private readonly WakeRetryScheduler wakeScheduler;
    const int ReconnectBackoffMilliseconds = 250;
    const long AdmissionEvidenceThrottleMilliseconds = 5_000;
    /// <summary>
    /// First int32 of every outgoing packet; `TryValidateAgent` also expects it as the first int32
    /// of the reply.
    /// </summary>
    internal const int PacketMagic = 0x4C4D5349;
    private readonly object sync = new();
    private NamedPipeClientStream? pipe;
    /// <summary>
    /// Session the current or next pipe belongs to; -1 until a session has been seen.
    /// </summary>
    private int pipeSessionId = -1;
    /// <summary>
    /// `Environment.TickCount64` deadline before which no reconnect is tried; 0 means no wait.
    /// </summary>
    private long retryAfter;
    private volatile bool disposed;
    /// <summary>
    /// Static, so the admission-log throttle is shared by every instance.
    /// </summary>
    private static long nextAdmissionEvidenceTick;

    internal SecureDesktopInputClient()
    {
        wakeScheduler = new(SendWakeCommand, [0]);
    }

    internal bool TryApply(InputMessage message)
    {
        return TryWrite(message);
    }

    internal void RequestWake()
    {
        if (!disposed) wakeScheduler.Request();
    }

    private void SendWakeCommand()
    {
        // Uses marker `int.MinValue + 1`, which differs from the `int.MinValue` used by validation
        // and from the process id used by ordinary writes.
        if (!disposed) TryWrite(SecureInputPipe.WakeCommand(), int.MinValue + 1);
    }

    internal bool TryValidateAgent()
    {
        lock (sync)
        {
            // The connect, the write and the read all happen inside one lock, so no other packet
            // can be written between this request and its reply.
            if (!EnsureConnected() || !WritePacket(InputMessage.ReleaseAll(0), int.MinValue))
                return false;
            try
            {
                var response = new byte[24];
                // A reply slower than 2 seconds raises `OperationCanceledException`, which the
                // catch turns into a disconnect and false.
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                var read = 0;
                while (read < response.Length)
                {
                    var bytes = pipe!.ReadAsync(response.AsMemory(read), timeout.Token).AsTask().GetAwaiter().GetResult();
                    // A zero-byte read means the peer closed the pipe before sending 24 bytes.
                    if (bytes == 0)
                        return false;
                    read += bytes;
                }
                var magic = BinaryPrimitives.ReadInt32LittleEndian(response);
                var returnedSession = BinaryPrimitives.ReadInt32LittleEndian(response.AsSpan(4));
                var beforeX = BinaryPrimitives.ReadInt32LittleEndian(response.AsSpan(8));
                var beforeY = BinaryPrimitives.ReadInt32LittleEndian(response.AsSpan(12));
                var afterX = BinaryPrimitives.ReadInt32LittleEndian(response.AsSpan(16));
                var afterY = BinaryPrimitives.ReadInt32LittleEndian(response.AsSpan(20));
                // Evidence is written before the reply is judged, so failed replies are logged
                // too.
                WriteValidationEvidence(magic, returnedSession, beforeX, beforeY, afterX, afterY);
                // Only the magic and a non-negative session decide success; the before/after
                // coordinates are only logged.
                return magic == PacketMagic && returnedSession >= 0;
            }
            catch (Exception exception) when (exception is IOException or OperationCanceledException)
            {
                Disconnect();
                return false;
            }
        }
    }

    private static void WriteValidationEvidence(int magic, int session, int beforeX, int beforeY, int afterX, int afterY)
    {
        // Each call overwrites the same file, and any I/O failure is swallowed so diagnostics
        // cannot fail validation.
        try
        {
            var directory = ApplicationDataPaths.DiagnosticsDirectory;
            Directory.CreateDirectory(directory);
            File.WriteAllText(Path.Combine(directory, "secure-input-validation.txt"), $"Utc={DateTime.UtcNow:O};Magic=0x{magic:X8};Session={session};Before={beforeX},{beforeY};After={afterX},{afterY}");
        }
        catch
        {
        }
    }

    internal void ReleaseAll()
    {
        _ = TryWrite(InputMessage.ReleaseAll(0));
    }

    private bool TryWrite(InputMessage message)
    {
        return TryWrite(message, Environment.ProcessId);
    }

    private bool TryWrite(InputMessage message, int clientMarker)
    {
        lock (sync)
        {
            if (disposed || !EnsureConnected()) return false;
            return WritePacket(message, clientMarker);
        }
    }

    private bool WritePacket(InputMessage message, int clientMarker)
    {
        // 36 bytes is exactly the layout written by `EncodePacket`.
        Span<byte> packet = stackalloc byte[36];
        EncodePacket(packet, message, clientMarker);
        try
        {
            pipe!.Write(packet);
            return true;
        }
        catch (IOException)
        {
            // Dropping the pipe after a failed write makes the next `EnsureConnected` open a new
            // pipe and read a fresh admission.
            Disconnect();
            return false;
        }
    }

    /// <summary>
    /// Layout: magic at 0, kind at 4, int64 sequence at 8, Data1–Data4 at 16, 20, 24 and 28, and
    /// the marker at 32, for 36 bytes in total.
    /// </summary>
    internal static void EncodePacket(Span<byte> packet, InputMessage message, int clientMarker)
    {
        BinaryPrimitives.WriteInt32LittleEndian(packet, PacketMagic);
        BinaryPrimitives.WriteInt32LittleEndian(packet[4..], (int)message.Kind);
        BinaryPrimitives.WriteInt64LittleEndian(packet[8..], message.Sequence);
        BinaryPrimitives.WriteInt32LittleEndian(packet[16..], message.Data1);
        BinaryPrimitives.WriteInt32LittleEndian(packet[20..], message.Data2);
        BinaryPrimitives.WriteInt32LittleEndian(packet[24..], message.Data3);
        BinaryPrimitives.WriteInt32LittleEndian(packet[28..], message.Data4);
        BinaryPrimitives.WriteInt32LittleEndian(packet[32..], clientMarker);
    }

    private bool EnsureConnected()
    {
        var session = SecureInputPipe.ActiveConsoleSessionId;
        // A negative id means there is no console session to connect to, so any open pipe is
        // dropped.
        if (session < 0)
        {
            Disconnect();
            return false;
        }
        if (pipeSessionId != session)
        {
            Disconnect();
            pipeSessionId = session;
            // A new session clears the backoff, so the first attempt against it is made at once.
            retryAfter = 0;
        }
        if (pipe?.IsConnected == true) return true;
        // Example: a failure at tick 10000 sets `retryAfter` to 10250; calls before then return
        // false without touching the pipe.
        if (Environment.TickCount64 < retryAfter) return false;
        Disconnect();
        try
        {
            pipe = new NamedPipeClientStream(".", SecureInputPipe.Name(pipeSessionId), PipeDirection.InOut, PipeOptions.WriteThrough | PipeOptions.Asynchronous);
            // Waits only 30 ms; a missing server surfaces as `TimeoutException`, which is caught
            // below and starts the backoff.
            pipe.Connect(30);
            // The admission reply must be consumed before any packet is written.
            var verdict = TryReadAdmission(pipe, pipeSessionId);
            if (verdict == SecureInputPipe.AdmissionVerdict.Admitted) return true;
            WriteAdmissionEvidence(verdict, pipeSessionId);
            retryAfter = Environment.TickCount64 + ReconnectBackoffMilliseconds;
            Disconnect();
            return false;
        }
        catch (Exception exception) when (exception is IOException or TimeoutException or UnauthorizedAccessException)
        {
            retryAfter = Environment.TickCount64 + ReconnectBackoffMilliseconds;
            Disconnect();
            return false;
        }
    }

    /// <summary>
    /// Reads exactly 12 bytes within 2000 ms. End of stream or a stream error yields `Invalid`, a
    /// timeout yields `Timeout`, and decoding is left to `SecureInputPipe.DecodeAdmission` with the
    /// expected session.
    /// </summary>
    internal static SecureInputPipe.AdmissionVerdict TryReadAdmission(Stream stream, int sessionId)
    {
        var admission = new byte[12];
        try
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromMilliseconds(AdmissionTimeoutMilliseconds));
            var read = 0;
            while (read < admission.Length)
            {
                var bytes = stream.ReadAsync(admission.AsMemory(read), timeout.Token).AsTask().GetAwaiter().GetResult();
                if (bytes == 0) return SecureInputPipe.AdmissionVerdict.Invalid;
                read += bytes;
            }
            return SecureInputPipe.DecodeAdmission(admission, sessionId);
        }
        catch (OperationCanceledException)
        {
            return SecureInputPipe.AdmissionVerdict.Timeout;
        }
        catch (Exception exception) when (exception is IOException or ObjectDisposedException or InvalidOperationException)
        {
            return SecureInputPipe.AdmissionVerdict.Invalid;
        }
    }

    private static void WriteAdmissionEvidence(SecureInputPipe.AdmissionVerdict verdict, int sessionId)
    {
        var now = Environment.TickCount64;
        // Throttles writes to roughly one per 5,000 ms across all instances.
        if (now < Interlocked.Read(ref nextAdmissionEvidenceTick)) return;
        Interlocked.Exchange(ref nextAdmissionEvidenceTick, now + AdmissionEvidenceThrottleMilliseconds);
        try
        {
            var directory = ApplicationDataPaths.DiagnosticsDirectory;
            Directory.CreateDirectory(directory);
            File.WriteAllText(Path.Combine(directory, "secure-input-admission.txt"), $"Utc={DateTime.UtcNow:O};Verdict={verdict};Session={sessionId}");
        }
        catch { }
    }

    private void Disconnect()
    {
        pipe?.Dispose();
        pipe = null;
    }

    /// <summary>
    /// Setting `disposed` under the lock means any `TryWrite` that runs later sees it and returns
    /// false instead of reconnecting.
    /// </summary>
    public void Dispose()
    {
        lock (sync)
        {
            disposed = true;
            Disconnect();
        }
    }
}
