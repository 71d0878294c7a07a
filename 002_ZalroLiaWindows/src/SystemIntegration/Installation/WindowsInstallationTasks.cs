/*
 * Manages one fixed-name Windows Task Scheduler task through late-bound COM, opening a fresh
 * scheduler connection for each operation and disposing it afterwards. Read reports the task's
 * single exec action and its XML. Pause, Write and Delete first check that the live task's XML
 * still matches the InstallationTask the caller last read, and Create requires that no task exists
 * yet. Write accepts caller XML only after RequireSafeTask limits it to one exec action running a
 * vetted image with "--background". COM objects taken from the scheduler are released explicitly
 * with FinalReleaseComObject.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace ZalroLia.Windows.SystemIntegration.Installation;

sealed class WindowsInstallationTasks : IDisposable
{
    const string Name = "LanMouse Elevated Startup";
    readonly dynamic scheduler; // 延迟绑定防止 COM 库成为全局硬依赖
    readonly dynamic folder;

    /// <summary>
    /// Binds the root folder, where the task is looked up and registered; Dispose releases both
    /// objects.
    /// </summary>
    WindowsInstallationTasks()
    {
        scheduler = Activator.CreateInstance(Type.GetTypeFromProgID("Schedule.Service")!)!;
        scheduler.Connect();
        folder = scheduler.GetFolder("\\");
    }

    dynamic? GetTask()
    {
        // A missing task becomes null so callers can treat "absent" as a valid expected state;
        // other COM errors propagate.
        try { return folder.GetTask(Name); } catch (Exception e) when (ComError.IsMissing(e)) { return null; }
    }

    internal static InstallationTask? Read()
    {
        using var connection = new WindowsInstallationTasks();
        dynamic? task = connection.GetTask();
        if (task is null) return null;
        dynamic? definition = null;
        dynamic? actions = null;
        dynamic? action = null;
        try
        {
            definition = task.Definition;
            actions = definition.Actions;
            // Tasks with zero or several actions still return their XML, with empty path and
            // arguments, so callers can compare or delete them.
            if (actions.Count != 1) return new InstallationTask("", "", (string)task.Xml);
            // COM collections here are 1-based, so this is the single action; only type 0 (exec)
            // yields a path and arguments.
            action = actions[1];
            return action.Type == 0
                ? new InstallationTask((string)action.Path, (string)action.Arguments, (string)task.Xml)
                : new InstallationTask("", "", (string)task.Xml);
        }
        finally
        {
            // Released innermost first; any of them may still be null if an earlier step threw.
            Release(action); Release(actions); Release(definition); Release(task);
        }
    }

    internal static void Pause(InstallationTask expected)
    {
        using var connection = new WindowsInstallationTasks();
        dynamic? task = connection.GetTask();
        try
        {
            // A null task fails here because expected is non-null, so a vanished task counts as
            // changed.
            RequireExpected(task, expected);
            // A running task (state 4) is stopped first; the task is disabled whether or not it
            // was running, and is kept rather than deleted.
            if (task.State == 4) task.Stop(0); task.Enabled = false;
        }
        finally { Release(task); }
    }

    internal static void Write(string xml, InstallationTask? expected)
    {
        // Validation runs before any connection is opened, so rejected XML never reaches the
        // scheduler.
        RequireSafeTask(xml);
        using var connection = new WindowsInstallationTasks();
        dynamic? task = connection.GetTask();
        try { RequireExpected(task, expected); }
        finally { Release(task); }
        // Flag 6 creates or updates and logon type 3 uses the interactive token, so the given XML
        // replaces the definition registered under the same name.
        Release(InstallationTaskRegistration.Execute(() =>
            connection.folder.RegisterTask(Name, xml, 6, null, null, 3, null)));
    }

    internal static void Create(string image)
    {
        PrivilegedCodePathSecurity.RequireImage(image);
        using var connection = new WindowsInstallationTasks();
        dynamic? task = connection.GetTask();
        // Passing null demands that no task exists; an existing one throws instead of being
        // overwritten.
        try { RequireExpected(task, null); }
        finally { Release(task); }
        // 延迟启动会让临时提权窗口存活并留下高完整性后台进程
        using var identity = WindowsIdentity.GetCurrent();
        dynamic definition = connection.scheduler.NewTask(0);
        dynamic? trigger = null;
        dynamic? action = null;
        try
        {
            definition.RegistrationInfo.Description = "以高完整性启动桌跃 · ZalroLia，使其可控制管理员窗口。";
            // Runs as the current user, with logon type 3 (interactive token) and run level 1
            // (highest), so the started process is elevated.
            definition.Principal.UserId = identity.Name; definition.Principal.LogonType = 3; definition.Principal.RunLevel = 1;
            definition.Settings.Enabled = true; definition.Settings.DisallowStartIfOnBatteries = false; definition.Settings.StopIfGoingOnBatteries = false;
            // PT0S removes the execution time limit, so the scheduler never stops the background
            // process.
            definition.Settings.ExecutionTimeLimit = "PT0S";
            // Trigger type 9 fires when this user logs on.
            trigger = definition.Triggers.Create(9); trigger.UserId = identity.Name;
            action = definition.Actions.Create(0); action.Path = image; action.Arguments = "--background";
            action.WorkingDirectory = Path.GetDirectoryName(image);
            Release(InstallationTaskRegistration.Execute(() =>
                connection.folder.RegisterTaskDefinition(Name, definition, 6, null, null, 3, null)));
        }
        finally { Release(action); Release(trigger); Release(definition); }
    }

    internal static void Delete(InstallationTask expected)
    {
        using var connection = new WindowsInstallationTasks();
        dynamic? task = connection.GetTask();
        try { RequireExpected(task, expected); }
        finally { Release(task); }
        // The task may disappear between the check and the delete; that case is ignored.
        try { connection.folder.DeleteTask(Name, 0); }
        catch (Exception e) when (ComError.IsMissing(e)) { }
    }

    static void RequireExpected(dynamic? task, InstallationTask? expected)
    {
        // Both absent, or both present with equivalent XML, pass; any other combination throws,
        // including a task that appeared or vanished.
        if (task is null && expected is null) return;
        if (task is not null && expected is not null && SameDefinition((string)task.Xml, expected.Xml)) return;
        throw new IOException("开机任务归属/定义在事务中发生变化，未修改未知实例。");
    }

    internal static bool SameDefinition(string actual, string expected)
    {
        // Parsing drops insignificant whitespace, so definitions that differ only in indentation
        // or in Settings/Enabled compare equal; e.g. XML read with Enabled true still matches
        // after Pause sets it false.
        string Normalize(string xml)
        {
            var document = System.Xml.Linq.XDocument.Parse(xml);
            var ns = document.Root!.Name.Namespace;
            // Task Scheduler 会把 Enabled 归一化。
            document.Root.Element(ns + "Settings")?.Element(ns + "Enabled")?.Remove();
            return document.ToString(System.Xml.Linq.SaveOptions.DisableFormatting);
        }
        return Normalize(actual) == Normalize(expected);
    }

    static void Release(dynamic? value)
    {
        if (value is not null && Marshal.IsComObject(value)) Marshal.FinalReleaseComObject(value);
    }

    internal static void RequireSafeTask(string xml)
    {
        var document = System.Xml.Linq.XDocument.Parse(xml);
        var root = document.Root ?? throw new InvalidDataException("开机任务定义为空。");
        var ns = root.Name.Namespace;
        var actions = (root.Element(ns + "Actions") ?? throw new InvalidDataException("开机任务缺少动作。")).Elements().ToArray();
        // Actions must hold exactly one child and it must be Exec; e.g. Exec plus a second action
        // is rejected.
        if (actions.Length != 1 || actions[0].Name != ns + "Exec")
            throw new InvalidDataException("开机任务只能包含一个程序动作。");
        // Command and Arguments must appear exactly once, WorkingDirectory at most once, and no
        // other child element is allowed.
        if (actions[0].Elements(ns + "Command").Count() != 1 || actions[0].Elements(ns + "Arguments").Count() != 1
            || actions[0].Elements(ns + "WorkingDirectory").Count() > 1
            || actions[0].Elements().Any(element => element.Name != ns + "Command"
                && element.Name != ns + "Arguments" && element.Name != ns + "WorkingDirectory"))
            throw new InvalidDataException("开机任务存在重复或未知执行字段。");
        string command = actions[0].Element(ns + "Command")?.Value ?? "";
        // Surrounding whitespace is tolerated, but an empty value or any other text is rejected.
        if (actions[0].Element(ns + "Arguments")?.Value.Trim() != "--background")
            throw new InvalidDataException("开机任务参数无效。");
        string? working = actions[0].Element(ns + "WorkingDirectory")?.Value;
        // When present, the working directory must equal the command's own directory, as Create
        // sets it.
        if (working is not null && !InstallationPaths.Same(working, Path.GetDirectoryName(command)))
            throw new InvalidDataException("开机任务工作目录必须是受保护代码目录。");
        // Checked last, on the command path, which is empty if Command has no text.
        PrivilegedCodePathSecurity.RequireImage(command);
    }

    public void Dispose()
    {
        Release(folder);
        Release(scheduler);
    }
}
