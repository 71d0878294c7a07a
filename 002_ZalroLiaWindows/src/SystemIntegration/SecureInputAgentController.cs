using ZalroLia.Core.Logging;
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
