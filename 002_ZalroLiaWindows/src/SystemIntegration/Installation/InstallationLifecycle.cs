/*
 * Runs installation actions for the Windows integration: the system service, the logon task, the
 * firewall rules, the registered install directory and user data. Execute checks the action
 * string, and Validate, Inspect and MigrateData finish before the shared administrator check.
 * Prepare records the current service, task and rules in a JSON snapshot and copies old payload
 * files into a sibling ".files" folder. It then stops everything and plans data transfers. Install
 * reloads that snapshot, checks nothing changed since, and reconfigures to the new ZalroLia.exe;
 * Commit finalises the data and discards the snapshot. A failure after the snapshot exists is
 * undone through Restore, which reads the same snapshot.
 */
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Text.Json;
using System.Xml.Linq;

namespace ZalroLia.Windows.SystemIntegration.Installation;

internal sealed class InstallationLifecycle(IInstallationSystem system, IConfigurationData data)
{
    /// <summary>
    /// File names from an earlier payload: BackupLegacy copies them, Prepare requires them
    /// replaceable, Install deletes backed-up ones, and ReadSnapshot accepts only these names (plus
    /// ZalroLia.exe) as backups.
    /// </summary>
    internal static readonly string[] LegacyFiles =
    [
        "LanMouse.exe",
        "LanMouse.release.json",
        "LanMouse.dll",
        "LanMouse.Core.dll",
        "System.ServiceProcess.ServiceController.dll",
        "LanMouse.deps.json",
        "LanMouse.runtimeconfig.json",
        "Manage-Installation.ps1",
        "Protected-InstallationDirectory.ps1",
        "Installation-Directory.ps1",
        "Installation-State.ps1",
        "SHA256SUMS.txt",
        "THIRD-PARTY-NOTICES.md",
        "dotnet-LICENSE.txt",
        "dotnet-THIRD-PARTY-NOTICES.txt",
        "System.ServiceProcess.ServiceController-THIRD-PARTY-NOTICES.txt",
        "LICENSE.txt",
        "THIRD-PARTY-NOTICES.txt",
    ];
    private IInstallationSystem system = system;
    private IConfigurationData data = data;

    internal void Execute(InstallationRequest request)
    {
        // Only Install may defer the service start; this is checked before any other work, so no
        // action with a bad flag touches the system.
        if (request.DeferServiceStart && request.Action is not "Install")
            throw new ArgumentException("延迟系统服务启动仅适用于 Install 操作。");
        var directory = InstallationPaths.Normalize(request.Directory);
        var image = Path.Combine(directory, "ZalroLia.exe");
        switch (request.Action)
        {
            case "Validate":
                system.ValidateCodeDirectory(directory, requireCompletePayload: false);
                return;
            case "Inspect":
                // Each read is wrapped separately so the message says whether the service, task or
                // firewall check failed; nothing is changed.
                try { system.ReadService(); }
                catch (Exception exception) { throw new InvalidOperationException($"服务只读核对失败：{exception.Message}", exception); }
                try { system.ReadTask(); }
                catch (Exception exception) { throw new InvalidOperationException($"开机任务只读核对失败：{exception.Message}", exception); }
                try { system.ReadRules(); }
                catch (Exception exception) { throw new InvalidOperationException($"防火墙只读核对失败：{exception.Message}", exception); }
                return;
            case "MigrateData":
                // Running copies are stopped before user configuration is initialised from the
                // legacy locations.
                system.RequireAdministrator();
                system.StopImages(InstallationPaths.Images(directory));
                ConfigurationMigration.InitializeUser(directory, ApplicationDataPaths.CurrentSid,
                    ApplicationDataPaths.LegacyUsers, ApplicationDataPaths.LegacyLocal);
                return;
        }
        // Every action below needs administrator rights, while Validate and Inspect above do not.
        system.RequireAdministrator();
        switch (request.Action)
        {
            case "Restore": Restore(request.StatePath, image); return;
            case "Commit":
                {
                    // The snapshot is revalidated before committing data transfers, and only then
                    // are the backups and state file deleted.
                    var state = ReadSnapshot(RequireStatePath(request.StatePath), image);
                    data.Commit(state.DataTransfers);
                    Discard(request.StatePath, image);
                    return;
                }
            case "Uninstall":
                Uninstall(directory, image);
                if (request.DeleteUserData) data.Delete(directory);
                return;
            case "Prepare" or "Install": break;
            default: throw new ArgumentException("不支持的安装操作。");
        }
        if (request.Action is "Prepare")
            system.ValidateCodeDirectory(directory, requireCompletePayload: true);
        // Install rolls back on any failure. Prepare only sets this after its snapshot is safely
        // written, since before that Restore has nothing to return to.
        var rollbackOnFailure = request.Action is "Install";
        try
        {
            var existingService = system.ReadService();
            var serviceImage = InstallationPaths.ServiceImage(existingService);
            // A service that exists but whose command cannot be parsed into an image path is not
            // claimed, so the install stops rather than overwrite it.
            if (existingService is not null && serviceImage is null)
                throw new InvalidOperationException($"已有服务不能识别为桌跃 · ZalroLia 系统服务：{existingService.Command}");
            var previousDirectory = system.ReadDirectory();
            // Candidate executable paths from the target directory, the current service's
            // directory and the registered directory, compared without case. Task and rule
            // ownership is judged against this set, and these processes are stopped.
            var images = new HashSet<string>(InstallationPaths.Images(directory), StringComparer.OrdinalIgnoreCase);
            if (serviceImage is not null) images.UnionWith(InstallationPaths.Images(Path.GetDirectoryName(serviceImage)));
            if (previousDirectory is not null) images.UnionWith(InstallationPaths.Images(InstallationPaths.Normalize(previousDirectory)));
            var existingTask = system.ReadTask();
            if (existingTask is not null && !OwnTask(existingTask, images))
                throw new InvalidOperationException("已有开机任务不属于本次桌跃 · ZalroLia 安装，未修改原登记。");
            var existingRules = system.ReadRules();
            // A single rule pointing at any other executable aborts, leaving all rules as they
            // were.
            if (existingRules.Any(rule => !images.Contains(rule.Image)))
                throw new InvalidOperationException("同名防火墙规则不属于本次安装，未修改原规则。");
            if (request.Action is "Prepare")
            {
                var statePath = RequireStatePath(request.StatePath);
                // An existing state file is only revalidated, not rewritten, so a repeated Prepare
                // keeps the snapshot of the system as it was before the first attempt.
                if (File.Exists(statePath)) ReadSnapshot(statePath, image);
                else
                {
                    var originalState = new InstallationSnapshot
                    {
                        Image = image,
                        PreviousDirectory = previousDirectory,
                        Service = existingService,
                        Task = existingTask,
                        Rules = existingRules,
                    };
                    try
                    {
                        // Old files are backed up only for an in-place upgrade, where the target
                        // equals the registered directory or the current service's directory.
                        if (InstallationPaths.Same(previousDirectory, directory) || InstallationPaths.Same(Path.GetDirectoryName(serviceImage), directory)) BackupLegacy(directory, statePath, originalState);
                        WriteSnapshot(statePath, originalState);
                    }
                    catch
                    {
                        // Partial backups from a failed snapshot are removed; the non-recursive
                        // delete of the folder succeeds only once it is empty.
                        foreach (var backup in originalState.Backups) File.Delete(backup.BackupFile);
                        if (Directory.Exists(statePath + ".files")) Directory.Delete(statePath + ".files", recursive: false);
                        throw;
                    }
                }
                // From here the snapshot exists, so any failure restores the earlier integration.
                rollbackOnFailure = true;
                system.ValidateCodeDirectory(directory, requireCompletePayload: false);
                if (existingTask is not null) system.PauseTask(existingTask);
                if (existingService is not null)
                {
                    system.DisableService(existingService);
                    // The service is passed on as Disabled, matching the state DisableService just
                    // set.
                    system.StopService(existingService with { StartMode = "Disabled" });
                }
                system.StopImages(images);
                InstallationPayloadRecovery.RequireReplaceable(directory, ["ZalroLia.exe", .. LegacyFiles]);
                var currentState = ReadSnapshot(statePath, image);
                // DataPlanned stops a repeated Prepare from planning again; the plan is saved to
                // the snapshot at once so Install and Restore see the same transfers.
                if (!currentState.DataPlanned)
                {
                    currentState.DataTransfers = data.Plan(directory, PreviousDirectories(currentState));
                    currentState.DataPlanned = true;
                    WriteSnapshot(statePath, currentState);
                }
                return;
            }
            // Install requires a snapshot from Prepare for this same image, and fails without one.
            var state = ReadSnapshot(RequireStatePath(request.StatePath), image);
            var service = state.Service is null ? null : state.Service with { StartMode = "Disabled" };
            // The service must match the snapshot in command and account (account without case).
            // Its start mode may differ only by being Disabled, which Prepare set; any other
            // change means someone altered it mid-transaction.
            if (state.Service is not null &&
                (existingService is null || existingService.Command != state.Service.Command ||
                 !existingService.Account.Equals(state.Service.Account, StringComparison.OrdinalIgnoreCase) ||
                 (existingService.StartMode != state.Service.StartMode && existingService.StartMode != "Disabled")))
                throw new IOException("旧服务在安装事务期间被替换或重配，未继续安装。");
            if (state.Service is not null)
            {
                system.DisableService(existingService!);
                system.StopService(service!);
            }
            // The task must be present or absent as in the snapshot, and if present have the same
            // definition.
            if ((existingTask is null) != (state.Task is null) ||
                (existingTask is not null && !WindowsInstallationTasks.SameDefinition(existingTask.Xml, state.Task!.Xml)))
                throw new IOException("开机任务在安装事务期间被替换或重配，未继续安装。");
            if (existingTask is not null) system.PauseTask(existingTask);
            system.StopImages(images);
            // The new main program must exist and pass the code image check before any old files
            // are removed.
            if (!File.Exists(image)) throw new IOException("安装目录缺少主程序。");
            system.RequireCodeImage(image);
            InstallationPaths.CheckPayload(directory);
            // Only legacy names are deleted. A backed-up ZalroLia.exe stays, since it is the new
            // main program.
            foreach (var backup in state.Backups.Where(backup => LegacyFiles.Contains(backup.Name, StringComparer.Ordinal)))
                File.Delete(Path.Combine(directory, backup.Name));
            // Data is published before the directory is registered, so the registered directory
            // does not point to the new directory before its data has been published.
            data.Publish(directory, state.DataTransfers);
            system.WriteDirectory(directory);
            // A service is set up when secure input is asked for or an old service existed,
            // replacing the old one (passed in its disabled form). Deferring gives Manual instead
            // of Auto and skips the start.
            if (request.EnableSecureInput || state.Service is not null)
            {
                // The image is rechecked before each step that points the system at it, since a
                // check made earlier could be outdated by then.
                system.RequireCodeImage(image);
                var appService = new InstallationService(
                    $"\"{image}\" --secure-input-service",
                    request.DeferServiceStart ? "Manual" : "Auto",
                    "LocalSystem", false);
                system.ConfigureService(appService, service);
                if (!request.DeferServiceStart)
                {
                    system.RequireCodeImage(image);
                    system.StartService(appService);
                }
            }
            // A previous task keeps its definition but is pointed at the new image and directory.
            // A new task is created only when there was none and startup is requested.
            if (state.Task is not null)
            {
                system.RequireCodeImage(image);
                system.WriteTask(RetargetTask(state.Task.Xml, image, directory), existingTask);
            }
            else if (request.EnableStartup)
            {
                system.RequireCodeImage(image);
                system.CreateTask(image);
            }
            system.ReplaceRules(InstallationFirewallPolicy.Create(image));
        }
        catch (Exception exception) when (rollbackOnFailure)
        {
            // If rollback also fails, both messages are joined into one exception. Otherwise the
            // original exception is rethrown unchanged.
            try { Restore(request.StatePath, image); }
            catch (Exception recovery) { throw new InvalidOperationException($"{exception.Message}；恢复既有集成失败：{recovery.Message}", exception); }
            throw;
        }
    }

    /// <summary>
    /// Removes only what points into this directory's images: an owned task, a matching service,
    /// and matching firewall rules; other entries are left alone.
    /// </summary>
    private void Uninstall(string directory, string image)
    {
        var images = InstallationPaths.Images(directory);
        var task = system.ReadTask();
        if (task is not null && OwnTask(task, images))
        {
            system.PauseTask(task);
            system.DeleteTask(task);
        }
        var service = system.ReadService();
        if (service is not null && images.Any(candidate => InstallationPaths.Same(InstallationPaths.ServiceImage(service), candidate)))
        {
            system.StopService(service);
            system.DeleteService(service);
        }
        system.StopImages(images);
        var rules = system.ReadRules();
        if (rules.Any(rule => images.Any(candidate => InstallationPaths.Same(rule.Image, candidate))))
            system.ReplaceRules([.. rules.Where(rule => !images.Any(candidate => InstallationPaths.Same(rule.Image, candidate)))]);
        // The registered directory is cleared only if it still names this directory.
        if (InstallationPaths.Same(system.ReadDirectory(), directory)) system.WriteDirectory(null);
        foreach (var legacyImage in images) system.RemoveLegacyRunEntry(legacyImage);
    }

    /// <summary>
    /// Undoes Prepare and Install from the snapshot; without a state file it does nothing. Each
    /// failed part is collected, and the rest still runs.
    /// </summary>
    private void Restore(string? statePath, string image)
    {
        if (statePath is null || !File.Exists(statePath)) return;
        var state = ReadSnapshot(statePath, image);
        var candidateImages = InstallationPaths.Images(Path.GetDirectoryName(image));
        var currentService = system.ReadService();
        var currentImage = InstallationPaths.ServiceImage(currentService);
        // The current service counts as ours if its image is among the target's images or its
        // command equals the snapshot's old command.
        var ownsService = candidateImages.Any(candidate => InstallationPaths.Same(currentImage, candidate)) ||
                          (state.Service is not null && currentService?.Command == state.Service.Command);
        if (ownsService)
        {
            system.DisableService(currentService!);
            currentService = currentService! with { StartMode = "Disabled" };
            system.StopService(currentService);
        }
        var currentTask = system.ReadTask();
        // With an old task in the snapshot, its image also counts, so the restored old task is
        // still recognised as ours.
        var ownsTask = currentTask is not null && OwnTask(currentTask, state.Task is null ? candidateImages : [.. candidateImages, state.Task.Image]);
        if (ownsTask) system.PauseTask(currentTask!);
        system.StopImages(candidateImages);
        var restoreFailures = new List<string>();
        var payloadSafe = true;
        // If the target directory fails validation, payload and data are not restored and later
        // steps treat the state as unsafe.
        try { system.ValidateCodeDirectory(Path.GetDirectoryName(image)!, requireCompletePayload: false); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException)
        {
            payloadSafe = false;
            restoreFailures.Add($"目标代码目录已不安全，未恢复载荷/配置：{exception.Message}");
        }
        if (payloadSafe)
        {
            try { InstallationPayloadRecovery.Restore(Path.GetDirectoryName(image)!, state.Backups); }
            catch (Exception exception) when (exception is IOException or InvalidDataException or UnauthorizedAccessException)
            { payloadSafe = false; restoreFailures.Add($"旧载荷恢复失败：{exception.Message}"); }
            try { data.Rollback(state.DataTransfers); }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException)
            { payloadSafe = false; restoreFailures.Add($"旧配置恢复失败：{exception.Message}"); }
        }
        // With no old service there is nothing to check, so it counts as safe.
        var serviceSafe = state.Service is null;
        if (state.Service is not null)
        {
            try
            {
                system.RequireCodeImage(InstallationPaths.ServiceImage(state.Service) ?? throw new InvalidDataException("旧服务命令无法识别。"));
                serviceSafe = true;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException)
            { restoreFailures.Add($"旧服务代码不安全，保留停止/禁用：{exception.Message}"); }
        }
        // An owned service stays disabled if anything is unsafe. Otherwise it is reset to the old
        // configuration, or deleted when no old service existed.
        if (ownsService)
        {
            if (!serviceSafe || !payloadSafe) system.DisableService(currentService!);
            else if (state.Service is not null) system.ConfigureService(state.Service, currentService);
            else system.DeleteService(currentService!);
        }
        currentService = system.ReadService();
        // The old service is restarted only if it was running before and its command is in place
        // now.
        if (serviceSafe && payloadSafe && state.Service?.Running is true && currentService?.Command == state.Service.Command)
        {
            system.RequireCodeImage(InstallationPaths.ServiceImage(state.Service));
            system.StartService(state.Service);
        }
        // Parsed as (currentTask is null) != ownsTask: true when no task exists or the existing
        // task is ours. A foreign task is therefore never overwritten or deleted.
        if (currentTask is null != ownsTask)
        {
            if (state.Task is not null)
            {
                try
                {
                    system.RequireCodeImage(state.Task.Image);
                    if (!payloadSafe) throw new UnauthorizedAccessException("目标代码目录已不安全。");
                    system.WriteTask(state.Task.Xml, currentTask);
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException)
                { restoreFailures.Add($"旧开机任务代码不安全，未重新启用：{exception.Message}"); }
            }
            else if (currentTask is not null) system.DeleteTask(currentTask);
        }
        // The registered directory goes back only if it still names the target directory.
        if (InstallationPaths.Same(system.ReadDirectory(), Path.GetDirectoryName(image))) system.WriteDirectory(state.PreviousDirectory);
        // Old rules come back only if every current rule targets the new image or was already in
        // the snapshot; any foreign rule leaves them as they are.
        if (system.ReadRules().All(rule => InstallationPaths.Same(rule.Image, image) || state.Rules.Contains(rule)))
            system.ReplaceRules(state.Rules);
        // The snapshot and backups stay on disk so the restore can be finished by hand.
        if (restoreFailures.Count is not 0)
            throw new InvalidOperationException(string.Join("；", restoreFailures) + "；安装快照及备份已保留，需人工选择受保护目录恢复。");
    }

    /// <summary>
    /// A task is ours only if its arguments, trimmed and ignoring case, are exactly "--background"
    /// and its image is one of the candidates.
    /// </summary>
    private static bool OwnTask(InstallationTask task, IEnumerable<string> images)
    {
        return task.Arguments.Trim().Equals("--background", StringComparison.OrdinalIgnoreCase) &&
               images.Any(image => InstallationPaths.Same(task.Image, image));
    }

    /// <summary>
    /// Copies each existing main or legacy file into statePath + ".files" and records its hash. A
    /// reparse point aborts, and overwrite is off, so a leftover backup with the same name throws.
    /// </summary>
    private static void BackupLegacy(string directory, string statePath, InstallationSnapshot state)
    {
        var backups = statePath + ".files";
        foreach (var name in new[] { "ZalroLia.exe" }.Concat(LegacyFiles))
        {
            var path = Path.Combine(directory, name);
            if (!File.Exists(path)) continue;
            if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) is not 0) throw new IOException("旧载荷存在链接：" + path);
            Directory.CreateDirectory(backups);
            var backup = Path.Combine(backups, name);
            File.Copy(path, backup, overwrite: false);
            state.Backups.Add(new(name, backup, InstallationPayloadRecovery.Hash(backup)));
        }
    }

    /// <summary>
    /// Sets Command and WorkingDirectory of the Exec action using the root's XML namespace, so the
    /// task's other settings are kept; the result is written without formatting.
    /// </summary>
    internal static string RetargetTask(string xml, string image, string directory)
    {
        var document = XDocument.Parse(xml);
        var ns = document.Root!.Name.Namespace;
        var exec = document.Root.Element(ns + "Actions")?.Element(ns + "Exec")
                   ?? throw new InvalidDataException("旧开机任务缺少执行动作。");
        exec.SetElementValue(ns + "Command", image);
        exec.SetElementValue(ns + "WorkingDirectory", directory);
        return document.ToString(SaveOptions.DisableFormatting);
    }

    /// <summary>
    /// Resolving to a full path lets ReadSnapshot compare backup paths against this path +
    /// ".files".
    /// </summary>
    private static string RequireStatePath(string? path) => path is null ? throw new ArgumentException("缺少安装状态路径。") : Path.GetFullPath(path);

    private static void WriteSnapshot(string path, InstallationSnapshot state)
    {
        // The snapshot is written to a ".writing" file and then moved over the real one, so a
        // crash mid-write leaves the previous snapshot in place.
        File.WriteAllText(path + ".writing", JsonSerializer.Serialize(state));
        File.Move(path + ".writing", path, overwrite: true);
    }

    private InstallationSnapshot ReadSnapshot(string path, string image)
    {
        var state = JsonSerializer.Deserialize<InstallationSnapshot>(File.ReadAllText(path))
                    ?? throw new InvalidDataException("安装状态为空。");
        // Schema 1 only, and the snapshot must belong to this image, so a state file from another
        // directory is rejected.
        if (state.Schema is not 1 || !InstallationPaths.Same(state.Image, image))
            throw new InvalidDataException("安装状态属于另一目录，请重新启动安装器。");
        foreach (var backup in state.Backups)
        {
            // Read as (name not allowed) || (path mismatch): each backup must have an allowed name
            // and sit exactly at <state path>.files\<name>, so deletions and restores stay inside
            // that folder.
            if (backup.Name is not "ZalroLia.exe" &&
                !LegacyFiles.Contains(backup.Name, StringComparer.Ordinal) ||
                !InstallationPaths.Same(backup.BackupFile, Path.Combine(Path.GetFullPath(path) + ".files", backup.Name)))
                throw new InvalidDataException("旧载荷备份路径不合法。");
        }
        // Duplicate names (compared by case) would restore one file twice, so they are rejected.
        if (state.Backups.Select(backup => backup.Name).Distinct(StringComparer.Ordinal).Count() != state.Backups.Count)
            throw new InvalidDataException("旧载荷备份存在重复项。");
        data.Validate(Path.GetDirectoryName(image)!, PreviousDirectories(state), state.DataTransfers);
        return state;
    }

    /// <summary>
    /// Deletes the backups, then the now-empty ".files" folder, then the state file last, so a
    /// failure part-way still leaves a readable snapshot.
    /// </summary>
    private void Discard(string? statePath, string image)
    {
        if (statePath is null || !File.Exists(statePath)) return;
        var state = ReadSnapshot(statePath, image);
        foreach (var backup in state.Backups) File.Delete(backup.BackupFile);
        var backupDirectory = Path.GetFullPath(statePath) + ".files";
        if (Directory.Exists(backupDirectory)) Directory.Delete(backupDirectory);
        File.Delete(statePath);
    }

    /// <summary>
    /// Returns the registered directory and the old service's directory, without nulls and without
    /// case-only duplicates; "C:\A" and "c:\a" give one entry.
    /// </summary>
    private static List<string> PreviousDirectories(InstallationSnapshot state) =>
        new[] { state.PreviousDirectory, Path.GetDirectoryName(InstallationPaths.ServiceImage(state.Service)) }
            .OfType<string>().Distinct(StringComparer.OrdinalIgnoreCase).ToList();
}
