using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using Microsoft.Win32.SafeHandles;
using ZalroLia.Windows.Interop;

namespace ZalroLia.Windows.SystemIntegration;

/// <summary>
/// The session queries against Windows. Querying another session's user token needs SYSTEM, which
/// the service and its agent run as.
/// </summary>
internal sealed class WindowsSecureSessionQueries : ISecureSessionQueries
{
    private byte[]? ownHash;

    public int LastError { get; private set; }

    public string OwnImagePath { get; } = Environment.ProcessPath ?? throw new InvalidOperationException("无法确定程序路径。");

    /// <summary>
    /// Hashed on first use and kept after that. Two callers racing here may both hash the file, and
    /// the later result overwrites the earlier one.
    /// </summary>
    public byte[] OwnExecutableHash => ownHash ??= HashFile(OwnImagePath);

    public bool TryGetActiveConsoleSessionId(out int sessionId)
    {
        sessionId = SecureInputPipe.ActiveConsoleSessionId;
        // A negative id counts as no active console session.
        return sessionId >= 0;
    }

    public bool TryCaptureClient(int processId, out SecureInputClientIdentity identity)
    {
        identity = default;
        using var process = NativeMethods.OpenProcess(NativeMethods.PROCESS_QUERY_LIMITED_INFORMATION, false, processId);
        // 32768 characters holds the longest extended-length Windows path, so a deep image path is
        // not cut off.
        var image = new StringBuilder(32768);
        // Passed in as the buffer capacity and returned as the number of characters written, which
        // the ToString below uses.
        var size = (uint)image.Capacity;
        // The calls run in order and stop at the first failure, so LastError comes from the call
        // that failed. The token is only opened when every earlier step succeeded.
        if (process.IsInvalid || !NativeMethods.QueryFullProcessImageName(process, 0, image, ref size) ||
            !NativeMethods.ProcessIdToSessionId((uint)processId, out var session) ||
            !NativeMethods.OpenProcessToken(process, NativeMethods.TokenQuery, out var token))
            return Fail();
        try
        {
            var path = image.ToString(0, (int)size);
            // HashFile and UserSid can both throw into the catch below. In that case identity
            // keeps its default, because it is only assigned once every part has been read.
            identity = new(processId, path, HashFile(path), (int)session, UserSid(token));
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // An IO HRESULT carries the Win32 error in its low word.
            LastError = exception.HResult & 0xFFFF;
            return false;
        }
        finally { token.Dispose(); }
    }

    public bool TryQuerySession(int sessionId, out WtsSessionSnapshot session)
    {
        session = default;
        // Handle 0 is the current server.
        if (!NativeMethods.WTSQuerySessionInformation(0, sessionId, NativeMethods.WtsConnectStateInfo, out var buffer, out _))
            return Fail();
        // The buffer holds a single 32-bit connect state, and it is freed even if reading it
        // throws.
        try { session = new(sessionId, (WtsConnectState)Marshal.ReadInt32(buffer)); }
        finally { NativeMethods.WTSFreeMemory(buffer); }
        return true;
    }

    public bool TryQuerySessionUserSid(int sessionId, out string userSid)
    {
        userSid = "";
        if (!NativeMethods.WTSQueryUserToken(sessionId, out var token)) return Fail();
        using (token) userSid = UserSid(token);
        return true;
    }

    private bool Fail()
    {
        // Read straight after the failing call, before any later P/Invoke can replace the error.
        LastError = Marshal.GetLastPInvokeError();
        return false;
    }

    private static string UserSid(SafeAccessTokenHandle token)
    {
        using var identity = new WindowsIdentity(token.DangerousGetHandle());
        return identity.User?.Value ?? throw new UnauthorizedAccessException("无法确定会话用户。");
    }

    private static byte[] HashFile(string path)
    {
        using var stream = File.OpenRead(path);
        return SHA256.HashData(stream);
    }
}
