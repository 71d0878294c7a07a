using System.Security.Cryptography;
namespace ZalroLia.Windows.SystemIntegration;
internal interface ISecureSessionQueries
{
    int LastError { get; }
    byte[] OwnExecutableHash { get; }
    string OwnImagePath { get; }
    bool TryGetActiveConsoleSessionId(out int sessionId);
    bool TryCaptureClient(int processId, out SecureInputClientIdentity identity);
    bool TryQuerySession(int sessionId, out WtsSessionSnapshot session);
    bool TryQuerySessionUserSid(int sessionId, out string userSid);
}
internal enum SecureInputReadiness { Ready, AdministratorRequired, ProtectedBridgeRequired }
/// <summary>
/// Values must stay equal to the Windows WTS_CONNECTSTATE_CLASS numbers, which is why 2 and 3 are
/// skipped.
/// </summary>
internal enum WtsConnectState { Active = 0, Connected = 1, Disconnected = 4 }
internal readonly record struct WtsSessionSnapshot(int SessionId, WtsConnectState State);
/// <summary>A pipe client as the agent sees it: its image, that image's SHA-256, its session and user.</summary>
internal readonly record struct SecureInputClientIdentity(int ProcessId, string ImagePath, byte[] Sha256, int SessionId, string UserSid);
/// <summary>
/// Decides for the service which session gets the agent, and for the agent which pipe clients it
/// serves: only this program's own image, in the agent's session, run by the user logged on there.
/// </summary>
internal sealed class SecureInputAgentController(ISecureSessionQueries queries)
{
    private const int ErrorAccessDenied = 5;
    /// <summary>The console session, while a user's session is attached to it.</summary>
    internal bool TryGetAgentSession(out int sessionId) =>
        queries.TryGetActiveConsoleSessionId(out sessionId) &&
        queries.TryQuerySession(sessionId, out var session) && session.State == WtsConnectState.Active;
    internal string AgentCommandLine(int sessionId) => $"\"{queries.OwnImagePath}\" --secure-input-agent {sessionId}";
    /// <summary>The admission status: 0 admits; otherwise the error of a failed query, or access denied.</summary>
    internal int Admit(int processId, int sessionId)
    {
        if (!queries.TryCaptureClient(processId, out var client) || !queries.TryQuerySessionUserSid(sessionId, out var userSid))
            return queries.LastError == 0 ? ErrorAccessDenied : queries.LastError;
        return client.SessionId == sessionId && string.Equals(client.UserSid, userSid, StringComparison.OrdinalIgnoreCase) &&
               CryptographicOperations.FixedTimeEquals(client.Sha256, queries.OwnExecutableHash)
            ? 0
            : ErrorAccessDenied;
    }
}
