/*
 * Sets the app's startup registration. It always removes the per-user Run registry value. Then,
 * through the Task Scheduler COM service, it either deletes a named task or creates or updates one
 * that starts the current executable with "--background" at the highest run level for the current
 * user. COM objects are late-bound through dynamic and released in finally blocks, innermost
 * first, and the executable path is checked by PrivilegedCodePathSecurity.RequireImage before it
 * is used.
 */
using System;
using System.IO;
using System.Security.Principal;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace ZalroLia.Windows.SystemIntegration;

internal static class StartupRegistration
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "LanMouse";
    private const string TaskName = "LanMouse Elevated Startup";

    /// <summary>
    /// When enabled is false, processPath stays null and never reaches RequireImage, because the
    /// method returns right after deleting the task.
    /// </summary>
    internal static void SetEnabled(bool enabled)
    {
        var processPath = enabled
            ? Environment.ProcessPath
            : null;
        if (enabled)
        {
            PrivilegedCodePathSecurity.RequireImage(processPath
                ?? throw new InvalidOperationException("无法确定 ZalroLia 可执行文件路径。"));
        }

        // The Run value is deleted in both modes, so afterwards the scheduled task is the only
        // startup route, or there is none; a missing value does not throw.
        using var run = Registry.CurrentUser.CreateSubKey(RunKeyPath, writable: true);
        run.DeleteValue(ValueName, throwOnMissingValue: false);

        dynamic? scheduler = null;
        dynamic? folder = null;
        try
        {
            var schedulerType = Type.GetTypeFromProgID("Schedule.Service")
                ?? throw new InvalidOperationException("当前系统不支持任务计划程序。");
            scheduler = Activator.CreateInstance(schedulerType)
                ?? throw new InvalidOperationException("无法启动任务计划程序。");
            // Connect with no arguments targets the local machine as the current user, and @"\" is
            // the root task folder.
            scheduler.Connect();
            folder = scheduler.GetFolder(@"\");
            if (!enabled)
            {
                DeleteTaskIfPresent(folder);
                return;
            }

            // The image check runs again here and once more just before registration, so the file
            // is validated close to when its path is written into the task.
            PrivilegedCodePathSecurity.RequireImage(processPath);
            using var identity = WindowsIdentity.GetCurrent();
            // The same account name is used as the task principal and as the trigger's UserId.
            var userId = identity.Name;

            const int TASK_CREATE_OR_UPDATE = 6;
            const int TASK_LOGON_INTERACTIVE_TOKEN = 3;
            const int TASK_RUNLEVEL_HIGHEST = 1;

            dynamic dynamicScheduler = scheduler;
            dynamic task = dynamicScheduler.NewTask(0);
            var trigger = task.Triggers.Create(9);
            var action = task.Actions.Create(0);
            try
            {
                task.RegistrationInfo.Description = "以高完整性启动 ZalroLia，使其可控制管理员窗口。";
                task.Principal.UserId = userId;
                task.Principal.LogonType = TASK_LOGON_INTERACTIVE_TOKEN;
                task.Principal.RunLevel = TASK_RUNLEVEL_HIGHEST;
                task.Settings.Enabled = true;
                task.Settings.DisallowStartIfOnBatteries = false;
                task.Settings.StopIfGoingOnBatteries = false;
                // "PT0S" is an ISO 8601 zero duration, which Task Scheduler reads as no execution
                // time limit.
                task.Settings.ExecutionTimeLimit = "PT0S";
                dynamic triggerValue = trigger;
                triggerValue.UserId = userId;
                dynamic actionValue = action;
                actionValue.Path = processPath;
                actionValue.Arguments = "--background";
                actionValue.WorkingDirectory = Path.GetDirectoryName(processPath);
                PrivilegedCodePathSecurity.RequireImage(processPath);
                // TASK_CREATE_OR_UPDATE lets a repeated enable overwrite the task of the same name
                // instead of failing, and the null credentials with an interactive-token logon run
                // it in the logged-on user's session.
                folder.RegisterTaskDefinition(
                    TaskName,
                    task,
                    TASK_CREATE_OR_UPDATE,
                    null,
                    null,
                    TASK_LOGON_INTERACTIVE_TOKEN,
                    null);
            }
            finally
            {
                // Released in reverse order of creation; ReleaseComObject skips nulls and non-COM
                // values.
                ReleaseComObject(action);
                ReleaseComObject(trigger);
                ReleaseComObject(task);
            }
        }
        finally
        {
            ReleaseComObject(folder);
            ReleaseComObject(scheduler);
        }
    }

    /// <summary>
    /// Only exceptions that ComError.IsMissing accepts are swallowed, so disabling with no task
    /// present succeeds while other errors propagate.
    /// </summary>
    private static void DeleteTaskIfPresent(object folder)
    {
        try
        {
            dynamic dynamicFolder = folder;
            const int TASK_DELETE_IGNORE_NONE = 0;
            dynamicFolder.DeleteTask(TaskName, TASK_DELETE_IGNORE_NONE);
        }
        catch (Exception exception) when (ComError.IsMissing(exception))
        {
        }
    }

    private static void ReleaseComObject(object? value)
    {
        if (value is not null && Marshal.IsComObject(value))
        {
            // FinalReleaseComObject drops every wrapper reference at once, so the object must not
            // be touched after this.
            Marshal.FinalReleaseComObject(value);
        }
    }
}
