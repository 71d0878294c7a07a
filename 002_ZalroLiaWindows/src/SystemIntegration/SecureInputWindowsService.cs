using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Text;
using Microsoft.Win32.SafeHandles;
using ZalroLia.Windows.Interop;
using ZalroLia.Windows.SystemIntegration.Installation;

namespace ZalroLia.Windows.SystemIntegration;

/// <summary>
/// The LocalSystem service behind lock-screen input (--secure-input-service). It keeps one agent
/// running as SYSTEM in the active console session, and replaces it when the console moves to
/// another session or the agent exits.
/// </summary>
internal sealed class SecureInputWindowsService : ServiceBase
{
    private const int CheckMilliseconds = 5_000;
    private readonly SecureInputAgentController controller = new(new WindowsSecureSessionQueries());
    private readonly object sync = new();
    private Timer? timer;
    private SafeProcessHandle? agent;
    private int agentSession = -1;
    private bool stopped;

    private SecureInputWindowsService()
    {
        ServiceName = WindowsInstallationServiceApi.ServiceName;
        CanHandleSessionChangeEvent = true;
    }

    internal static void Run() => ServiceBase.Run(new SecureInputWindowsService());

    /// <summary>Session events switch the agent at once; the timer restarts one that exited.</summary>
    protected override void OnStart(string[] args) => timer = new Timer(_ => Reconcile(), null, 0, CheckMilliseconds);

    protected override void OnSessionChange(SessionChangeDescription changeDescription) => Reconcile();

    protected override void OnStop()
    {
        timer?.Dispose();
        lock (sync)
        {
            stopped = true;
            StopAgent();
        }
    }

    private void Reconcile()
    {
        lock (sync)
        {
            if (stopped) return;
            var session = controller.TryGetAgentSession(out var active) ? active : -1;
            if (agent is not null && session == agentSession && NativeMethods.WaitForSingleObject(agent, 0) == NativeMethods.WaitTimeout)
                return;
            StopAgent();
            if (session < 0) return;
            // A failed start is tried again on the next check.
            try { agent = StartAgent(session); }
            catch (Win32Exception) { return; }
            agentSession = session;
        }
    }

    /// <summary>
    /// The service's own SYSTEM token, moved into the session: only SYSTEM may open and inject on
    /// that session's Winlogon desktop.
    /// </summary>
    private SafeProcessHandle StartAgent(int sessionId)
    {
        using var self = Process.GetCurrentProcess();
        if (!NativeMethods.OpenProcessToken(self.SafeHandle, NativeMethods.TokenDuplicate | NativeMethods.TokenQuery, out var own))
            throw new Win32Exception(Marshal.GetLastPInvokeError());
        using (own)
        {
            if (!NativeMethods.DuplicateTokenEx(own, NativeMethods.TokenAllAccess, 0, NativeMethods.SecurityImpersonation, NativeMethods.TokenPrimary, out var token))
                throw new Win32Exception(Marshal.GetLastPInvokeError());
            using (token)
            {
                if (!NativeMethods.SetTokenInformation(token, NativeMethods.TokenSessionId, ref sessionId, sizeof(int)))
                    throw new Win32Exception(Marshal.GetLastPInvokeError());
                var startup = new NativeMethods.STARTUPINFO { cb = Marshal.SizeOf<NativeMethods.STARTUPINFO>(), lpDesktop = @"winsta0\default" };
                if (!NativeMethods.CreateProcessAsUser(token, null, new StringBuilder(controller.AgentCommandLine(sessionId)), 0, 0, false,
                        NativeMethods.CreateNoWindow, 0, null, ref startup, out var information))
                    throw new Win32Exception(Marshal.GetLastPInvokeError());
                NativeMethods.CloseHandle(information.hThread);
                return new SafeProcessHandle(information.hProcess, ownsHandle: true);
            }
        }
    }

    private void StopAgent()
    {
        if (agent is null) return;
        NativeMethods.TerminateProcess(agent, 0);
        agent.Dispose();
        agent = null;
        agentSession = -1;
    }
}
