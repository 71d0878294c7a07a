using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using Microsoft.Win32;
using ZalroLia.Windows.Interop;

namespace ZalroLia.Windows.SystemIntegration.Installation;

/// <summary>
/// The installation steps against Windows itself: the service manager, the logon task, the
/// firewall, the registry and running processes.
/// </summary>
internal sealed class WindowsInstallationSystem(IInstallationServiceApi services) : IInstallationSystem
{
    /// <summary>
    /// HKLM key holding the install directory. ReadDirectory refuses a value that is not a string.
    /// </summary>
    private const string DirectoryKey = @"SOFTWARE\LanMouse", DirectoryValue = "InstallDirectory";
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    /// <summary>
    /// Every service open includes these rights, because OpenExpected reads the configuration
    /// before acting.
    /// </summary>
    private const uint ReadAccess = NativeMethods.SERVICE_QUERY_CONFIG | NativeMethods.SERVICE_QUERY_STATUS;

    public void RequireAdministrator()
    {
        // Tests the current token, so an administrator running unelevated is refused.
        using var identity = WindowsIdentity.GetCurrent();
        if (!new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator))
            throw new UnauthorizedAccessException("安装操作需要管理员权限。");
    }

    /// <summary>
    /// Prepare asks for the complete payload: it may create the protected directory, and whatever
    /// files it already holds are checked. Other steps only validate the directory.
    /// </summary>
    public void ValidateCodeDirectory(string directory, bool requireCompletePayload)
    {
        PrivilegedCodePathSecurity.ValidateInstallationDirectory(directory, requireCompletePayload);
        // Done after the directory check, so file attributes are only read in a directory that
        // passed it.
        if (requireCompletePayload) InstallationPaths.CheckPayload(directory);
    }

    public void RequireCodeImage(string image) => PrivilegedCodePathSecurity.RequireImage(image);

    public string? ReadDirectory()
    {
        using var key = Registry.LocalMachine.OpenSubKey(DirectoryKey);
        return key?.GetValue(DirectoryValue) switch
        {
            null => null,
            string directory => directory,
            _ => throw new InvalidDataException("安装目录登记类型无效。"),
        };
    }

    public void WriteDirectory(string? directory)
    {
        // Clearing still creates the key when absent. Only the value is removed, and an absent
        // value is not an error.
        using var key = Registry.LocalMachine.CreateSubKey(DirectoryKey, writable: true);
        if (directory is null) key.DeleteValue(DirectoryValue, throwOnMissingValue: false);
        else key.SetValue(DirectoryValue, directory, RegistryValueKind.String);
    }

    public InstallationService? ReadService()
    {
        // Only a nonexistent service reads as null. Access denial and other errors propagate.
        try
        {
            using var handle = services.Open(ReadAccess);
            return handle.Read();
        }
        catch (Win32Exception exception) when (exception.NativeErrorCode == NativeMethods.ERROR_SERVICE_DOES_NOT_EXIST) { return null; }
    }

    public void StopService(InstallationService expected)
    {
        using var handle = OpenExpected(expected, NativeMethods.SERVICE_STOP);
        handle.Stop();
    }

    public void DisableService(InstallationService expected)
    {
        using var handle = OpenExpected(expected, NativeMethods.SERVICE_CHANGE_CONFIG);
        handle.Disable();
    }

    public void ConfigureService(InstallationService service, InstallationService? expected)
    {
        // No expected service means none may exist yet; creating over one fails in the service
        // manager itself.
        if (expected is null) { services.Create(service); return; }
        // The handle passed the configuration check, so the change applies only to the instance
        // that was seen.
        using var handle = OpenExpected(expected, NativeMethods.SERVICE_CHANGE_CONFIG);
        handle.Configure(service);
    }

    public void StartService(InstallationService expected)
    {
        using var handle = OpenExpected(expected, NativeMethods.SERVICE_START);
        handle.Start();
    }

    public void DeleteService(InstallationService expected)
    {
        using var handle = OpenExpected(expected, NativeMethods.SERVICE_DELETE);
        handle.Delete();
    }

    /// <summary>
    /// Running is state, not registration, so it is not compared.
    /// </summary>
    private IInstallationServiceHandle OpenExpected(InstallationService expected, uint access)
    {
        // The action uses the same handle that was read, so the check and the change refer to one
        // service. The caller disposes the returned handle.
        var handle = services.Open(ReadAccess | access);
        var actual = handle.Read();
        // Command and start mode must match exactly. The account compares case-insensitively.
        if (actual.Command == expected.Command && actual.StartMode == expected.StartMode &&
            actual.Account.Equals(expected.Account, StringComparison.OrdinalIgnoreCase))
            return handle;
        // On mismatch the handle is released here, because the caller never receives it.
        handle.Dispose();
        throw new IOException("系统服务归属/配置在事务中发生变化，未修改未知实例。");
    }

    public InstallationTask? ReadTask() => WindowsInstallationTasks.Read();
    public void PauseTask(InstallationTask expected) => WindowsInstallationTasks.Pause(expected);
    public void WriteTask(string xml, InstallationTask? expected) => WindowsInstallationTasks.Write(xml, expected);
    public void CreateTask(string image) => WindowsInstallationTasks.Create(image);
    public void DeleteTask(InstallationTask expected) => WindowsInstallationTasks.Delete(expected);

    /// <summary>
    /// Only rules carrying this program's rule names are read; their image decides whose they are.
    /// </summary>
    public List<InstallationFirewallRule> ReadRules()
    {
        dynamic policy = CreateCom("HNetCfg.FwPolicy2");
        dynamic? rules = null;
        try
        {
            rules = policy.Rules;
            var found = new List<InstallationFirewallRule>();
            // Each rule's COM object is released after its iteration, whether it matched or not.
            foreach (dynamic rule in rules)
            {
                try
                {
                    // An absent ApplicationName reads as "" and absent LocalPorts as "*", so
                    // snapshot rules compare equal as records.
                    string name = rule.Name;
                    if (InstallationFirewallPolicy.Names.Contains(name, StringComparer.Ordinal))
                        found.Add(new(name, (string?)rule.ApplicationName ?? "", (int)rule.Protocol,
                            (string?)rule.LocalPorts ?? "*", (int)rule.Direction, (int)rule.Profiles));
                }
                finally { Release(rule); }
            }
            return found;
        }
        finally { Release(rules); Release(policy); }
    }

    public void ReplaceRules(IReadOnlyList<InstallationFirewallRule> rules)
    {
        // Read first, so removal targets only rules with this program's names, whoever's image
        // they carry.
        var existing = ReadRules();
        dynamic policy = CreateCom("HNetCfg.FwPolicy2");
        dynamic? collection = null;
        try
        {
            collection = policy.Rules;
            // Remove takes a name, so it is called once for every rule carrying that name.
            foreach (var rule in existing) collection.Remove(rule.Name);
            foreach (var rule in rules)
            {
                // Each rule is a fresh COM object, released after Add whether or not Add
                // succeeded.
                dynamic added = CreateCom("HNetCfg.FWRule");
                try
                {
                    added.Name = rule.Name;
                    added.ApplicationName = rule.Image;
                    added.Protocol = rule.Protocol;
                    added.LocalPorts = rule.LocalPorts;
                    added.Direction = rule.Direction;
                    added.Profiles = rule.Profiles;
                    // 1 allows the traffic.
                    added.Action = 1;
                    added.Enabled = true;
                    collection.Add(added);
                }
                finally { Release(added); }
            }
        }
        finally { Release(collection); Release(policy); }
    }

    /// <summary>
    /// Ends every other process running one of the images and waits for it to exit.
    /// </summary>
    public void StopImages(IReadOnlyCollection<string> images)
    {
        // GetProcessesByName takes the name without extension, e.g. "C:\Apps\ZalroLia.exe" becomes
        // "ZalroLia". Distinct queries each name once even when two directories share it.
        foreach (var name in images.Select(image => Path.GetFileNameWithoutExtension(image)).Distinct(StringComparer.OrdinalIgnoreCase))
            foreach (var process in Process.GetProcessesByName(name))
                using (process)
                {
                    // Skips this process and any process whose image is unreadable. The full-path
                    // test spares same-named programs in other directories.
                    if (process.Id == Environment.ProcessId || ImagePath(process) is not { } path ||
                        !images.Any(image => InstallationPaths.Same(image, path)))
                        continue;
                    try { process.Kill(); }
                    catch (InvalidOperationException) { continue; }
                    // A process still alive after 15 seconds stops the step, so files are never
                    // replaced under it.
                    if (!process.WaitForExit(TimeSpan.FromSeconds(15)))
                        throw new IOException("无法结束正在运行的程序：" + path);
                }
    }

    public void RemoveLegacyRunEntry(string image)
    {
        // Both hives are searched. A hive without a Run key is skipped.
        foreach (var hive in new[] { Registry.CurrentUser, Registry.LocalMachine })
        {
            using var run = hive.OpenSubKey(RunKeyPath, writable: true);
            if (run is null) continue;
            foreach (var name in run.GetValueNames())
            {
                // The command starts with the image, quoted or not.
                if (run.GetValue(name) is not string command) continue;
                // For "\"C:\Apps\ZalroLia.exe\" -m", text becomes "C:\Apps\ZalroLia.exe\" -m". The
                // prefix matches and the next character is '"'. This boundary test keeps a path
                // such as "C:\Apps\ZalroLia.exe2" from matching.
                var text = command.TrimStart().TrimStart('"');
                if (text.StartsWith(image, StringComparison.OrdinalIgnoreCase) &&
                    (text.Length == image.Length || text[image.Length] is '"' or ' '))
                    run.DeleteValue(name, throwOnMissingValue: false);
            }
        }
    }

    /// <summary>
    /// Null when the process is gone or its image cannot be read.
    /// </summary>
    private static string? ImagePath(Process process)
    {
        using var handle = NativeMethods.OpenProcess(NativeMethods.PROCESS_QUERY_LIMITED_INFORMATION, false, process.Id);
        if (handle.IsInvalid) return null;
        // 32768 characters allows long paths. On success, size holds the written length without
        // the terminator.
        var buffer = new StringBuilder(32768);
        var size = (uint)buffer.Capacity;
        return NativeMethods.QueryFullProcessImageName(handle, 0, buffer, ref size) ? buffer.ToString(0, (int)size) : null;
    }

    private static object CreateCom(string progId) =>
        Activator.CreateInstance(Type.GetTypeFromProgID(progId) ?? throw new InvalidOperationException("当前系统不支持 Windows 防火墙。"))
        ?? throw new InvalidOperationException("无法打开 Windows 防火墙。");

    private static void Release(object? value)
    {
        // Drops every runtime reference, so the COM object is freed at once rather than at
        // finalization. Null is ignored.
        if (value is not null && Marshal.IsComObject(value)) Marshal.FinalReleaseComObject(value);
    }
}

/// <summary>
/// The secure input service in the service control manager. Stop and start go through
/// ServiceController, which waits for the state change; the rest is advapi32.
/// </summary>
internal sealed class WindowsInstallationServiceApi : IInstallationServiceApi
{
    internal const string ServiceName = "LanMouseSecureInput";
    internal const string DisplayName = "桌跃 · ZalroLia 锁屏输入服务";

    public IInstallationServiceHandle Open(uint access)
    {
        // The manager handle is needed only to open the service. The service handle outlives it.
        using var manager = OpenManager(NativeMethods.SC_MANAGER_CONNECT);
        var service = NativeMethods.OpenService(manager, ServiceName, access);
        if (service.IsInvalid) throw new Win32Exception(Marshal.GetLastPInvokeError());
        return new Handle(service);
    }

    public void Create(InstallationService service)
    {
        using var manager = OpenManager(NativeMethods.SC_MANAGER_CONNECT | NativeMethods.SC_MANAGER_CREATE_SERVICE);
        // Opened with query access only and closed at once, because creation is all that is
        // needed. The service manager fails the call when the service already exists.
        using var created = NativeMethods.CreateService(manager, ServiceName, DisplayName, NativeMethods.SERVICE_QUERY_CONFIG,
            NativeMethods.SERVICE_WIN32_OWN_PROCESS, StartType(service.StartMode), NativeMethods.SERVICE_ERROR_NORMAL,
            service.Command, null, IntPtr.Zero, null, service.Account, null);
        if (created.IsInvalid) throw new Win32Exception(Marshal.GetLastPInvokeError());
    }

    private static NativeMethods.SafeServiceHandle OpenManager(uint access)
    {
        var manager = NativeMethods.OpenSCManager(null, null, access);
        return manager.IsInvalid ? throw new Win32Exception(Marshal.GetLastPInvokeError()) : manager;
    }

    private static uint StartType(string mode) => mode switch
    {
        "Auto" => NativeMethods.SERVICE_AUTO_START,
        "Manual" => NativeMethods.SERVICE_DEMAND_START,
        "Disabled" => NativeMethods.SERVICE_DISABLED,
        _ => throw new ArgumentException("不支持的服务启动方式：" + mode),
    };

    private sealed class Handle(NativeMethods.SafeServiceHandle service) : IInstallationServiceHandle
    {
        /// <summary>
        /// Stop and Start throw System.ServiceProcess.TimeoutException when the state is not
        /// reached within this time.
        /// </summary>
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);

        public InstallationService Read()
        {
            // Called with no buffer only to learn the size needed. Its failure is expected, so the
            // result is ignored.
            NativeMethods.QueryServiceConfig(service, IntPtr.Zero, 0, out var needed);
            var buffer = Marshal.AllocHGlobal((int)needed);
            try
            {
                if (!NativeMethods.QueryServiceConfig(service, buffer, needed, out _))
                    throw new Win32Exception(Marshal.GetLastPInvokeError());
                var config = Marshal.PtrToStructure<NativeMethods.QUERY_SERVICE_CONFIG>(buffer);
                if (!NativeMethods.QueryServiceStatus(service, out var status))
                    throw new Win32Exception(Marshal.GetLastPInvokeError());
                // Other start types become their number, e.g. "2". Such a mode never equals
                // "Auto", "Manual" or "Disabled", and StartType refuses it.
                var mode = config.dwStartType switch
                {
                    NativeMethods.SERVICE_AUTO_START => "Auto",
                    NativeMethods.SERVICE_DEMAND_START => "Manual",
                    NativeMethods.SERVICE_DISABLED => "Disabled",
                    var other => other.ToString(System.Globalization.CultureInfo.InvariantCulture),
                };
                // Missing path or account become "", so comparisons never meet null.
                return new(config.lpBinaryPathName ?? "", mode, config.lpServiceStartName ?? "",
                    status.dwCurrentState == NativeMethods.SERVICE_RUNNING);
            }
            finally { Marshal.FreeHGlobal(buffer); }
        }

        public void Configure(InstallationService registration) => Change(StartType(registration.StartMode), registration.Command, registration.Account);

        /// <summary>
        /// A null command and account are left unchanged by ChangeServiceConfig, so only the start
        /// type changes.
        /// </summary>
        public void Disable() => Change(NativeMethods.SERVICE_DISABLED, null, null);

        public void Delete()
        {
            if (!NativeMethods.DeleteService(service)) throw new Win32Exception(Marshal.GetLastPInvokeError());
        }

        public void Stop()
        {
            // ServiceController opens the service by name with its own handle, not through the
            // checked one.
            using var controller = new System.ServiceProcess.ServiceController(ServiceName);
            if (controller.Status is System.ServiceProcess.ServiceControllerStatus.Stopped) return;
            // Already stopping: it only waits, because asking to stop again would fail.
            if (controller.Status is not System.ServiceProcess.ServiceControllerStatus.StopPending) controller.Stop();
            controller.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Stopped, Timeout);
        }

        public void Start()
        {
            using var controller = new System.ServiceProcess.ServiceController(ServiceName);
            if (controller.Status is System.ServiceProcess.ServiceControllerStatus.Running) return;
            if (controller.Status is not System.ServiceProcess.ServiceControllerStatus.StartPending) controller.Start();
            controller.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Running, Timeout);
        }

        private void Change(uint startType, string? command, string? account)
        {
            // The service type is set only together with a new command. Disable leaves it as it
            // is.
            var serviceType = command is null ? NativeMethods.SERVICE_NO_CHANGE : NativeMethods.SERVICE_WIN32_OWN_PROCESS;
            if (!NativeMethods.ChangeServiceConfig(service, serviceType, startType, NativeMethods.SERVICE_NO_CHANGE,
                    command, null, IntPtr.Zero, null, account, null, null))
                throw new Win32Exception(Marshal.GetLastPInvokeError());
        }

        public void Dispose() => service.Dispose();
    }
}
