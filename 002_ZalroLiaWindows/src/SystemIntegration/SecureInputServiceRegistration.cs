using System.ComponentModel;
using System.IO;
using System.ServiceProcess;
using ZalroLia.Windows.SystemIntegration.Installation;

namespace ZalroLia.Windows.SystemIntegration;

/// <summary>
/// The lock-screen input service of this program's own directory, through the installation's
/// service manager calls. A service registered for another directory is reported, never taken over.
/// </summary>
internal static class SecureInputServiceRegistration
{
    private const int ErrorAccessDenied = 5;

    /// <summary>At every start: registers the service only when it is missing, and starts it.</summary>
    internal static SecureInputServiceStatus EnsureInstalledAndRunning() => Apply(repair: false);

    /// <summary>Also rewrites a registration of this directory that differs from the installed one.</summary>
    internal static SecureInputServiceStatus RepairInstalledAndRunning() => Apply(repair: true);

    /// <summary>A standard user may not stop the LocalSystem service; it then keeps running for the next start.</summary>
    internal static void StopIfRunning()
    {
        var system = new WindowsInstallationSystem(new WindowsInstallationServiceApi());
        var service = system.ReadService();
        if (service is not { Running: true } || !IsOwn(service)) return;
        try { system.StopService(service); }
        catch (Win32Exception exception) when (exception.NativeErrorCode == ErrorAccessDenied) { }
    }

    private static SecureInputServiceStatus Apply(bool repair)
    {
        var system = new WindowsInstallationSystem(new WindowsInstallationServiceApi());
        var image = Path.Combine(ApplicationDataPaths.ImageDirectory, "ZalroLia.exe");
        var wanted = new InstallationService($"\"{image}\" --secure-input-service", "Auto", "LocalSystem", false);
        var service = system.ReadService();
        if (service is not null && !IsOwn(service))
            return new(State(service.Running), false, "登录界面输入服务已由其它安装目录注册，未接管");
        var sameCommand = service is not null && service.Command == wanted.Command &&
                          service.Account.Equals(wanted.Account, StringComparison.OrdinalIgnoreCase);
        var configure = !sameCommand || (repair ? service!.StartMode != wanted.StartMode : service!.StartMode == "Disabled");
        if (!configure && service!.Running) return Status(SecureInputReadiness.Ready, true);
        // LocalSystem must never run an image that a standard user could replace.
        if (!ProtectedServiceLocation.IsProtectedImage(image)) return Status(SecureInputReadiness.ProtectedBridgeRequired, service?.Running == true);
        try
        {
            if (configure)
            {
                system.RequireAdministrator();
                system.RequireCodeImage(image);
                system.ConfigureService(wanted, service);
                service = wanted;
            }
            system.StartService(service!);
        }
        catch (UnauthorizedAccessException)
        {
            return Status(SecureInputReadiness.AdministratorRequired, service?.Running == true);
        }
        catch (Win32Exception exception) when (exception.NativeErrorCode == ErrorAccessDenied)
        {
            return Status(SecureInputReadiness.AdministratorRequired, service?.Running == true);
        }
        return Status(SecureInputReadiness.Ready, true);
    }

    private static bool IsOwn(InstallationService service) =>
        InstallationPaths.Images(ApplicationDataPaths.ImageDirectory).Any(image => InstallationPaths.Same(image, InstallationPaths.ServiceImage(service)));

    private static ServiceControllerStatus State(bool running) => running ? ServiceControllerStatus.Running : ServiceControllerStatus.Stopped;

    private static SecureInputServiceStatus Status(SecureInputReadiness readiness, bool running) => readiness switch
    {
        SecureInputReadiness.Ready => new(State(running), true, "登录界面输入服务已就绪"),
        SecureInputReadiness.AdministratorRequired => new(State(running), false, "登录界面输入服务未就绪：请以管理员身份运行后修复"),
        _ => new(State(running), false, "登录界面输入服务未就绪：程序不在受保护的安装目录，请使用安装版"),
    };
}
