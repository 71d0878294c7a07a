using System.Text;

namespace ZalroLia.Windows.SystemIntegration.Installation;

/// <summary>
/// Runs one installer action:
/// --installation-action &lt;Action&gt; --directory &lt;dir&gt; [--state &lt;file&gt;] [--enable-startup]
/// [--enable-secure-input] [--delete-user-data] [--defer-service-start].
/// Exit code 0 on success, 10 with the message on standard error.
/// </summary>
internal static class InstallationCommand
{
    /// <summary>
    /// Compared ordinally, so an action must match this casing exactly. Flag names are matched
    /// case-insensitively.
    /// </summary>
    private static readonly string[] Actions = ["Validate", "Inspect", "MigrateData", "Prepare", "Install", "Commit", "Restore", "Uninstall"];

    internal static int Run(string[] args)
    {
        try
        {
            // UTF-8 without a byte-order mark, so a caller reading the pipe gets the Chinese
            // messages with no leading BOM bytes.
            Console.OutputEncoding = new UTF8Encoding(false);
            var request = Parse(args);
            new InstallationLifecycle(new WindowsInstallationSystem(new WindowsInstallationServiceApi()), new ConfigurationMigration()).Execute(request);
            return 0;
        }
        catch (Exception exception)
        {
            // Every failure, parsing included, yields exit code 10 and only the message, with no
            // stack trace.
            Console.Error.WriteLine(exception.Message);
            return 10;
        }
    }

    private static InstallationRequest Parse(string[] args)
    {
        string? action = null, directory = null, statePath = null;
        bool startup = false, secureInput = false, deleteUserData = false, deferService = false;
        for (var i = 0; i < args.Length; i++)
        {
            // A repeated option keeps its last value.
            switch (args[i].ToLowerInvariant())
            {
                case "--installation-action": action = Value(args, ref i); break;
                case "--directory": directory = Value(args, ref i); break;
                case "--state": statePath = Value(args, ref i); break;
                case "--enable-startup": startup = true; break;
                case "--enable-secure-input": secureInput = true; break;
                case "--delete-user-data": deleteUserData = true; break;
                case "--defer-service-start": deferService = true; break;
                default: throw new ArgumentException("不支持的安装参数：" + args[i]);
            }
        }
        // Checked before anything touches the system, so a mistyped action changes nothing.
        if (action is null || !Actions.Contains(action, StringComparer.Ordinal))
            throw new ArgumentException("不支持的安装操作：" + action);
        return new InstallationRequest(action, directory ?? throw new ArgumentException("缺少安装目录（--directory）。"),
            statePath, startup, secureInput, deleteUserData, deferService);
    }

    /// <summary>
    /// Moves the index onto the flag's value. If the flag is the last argument, there is no value
    /// and the error names the flag.
    /// </summary>
    private static string Value(string[] args, ref int index) =>
        ++index < args.Length ? args[index] : throw new ArgumentException("安装参数缺少取值：" + args[index - 1]);
}
