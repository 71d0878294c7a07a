/*
 * Main checks the command-line switches one by one and returns at the first that matches. Each
 * switch runs a one-shot diagnostic, service, agent, licence or installation task and returns its
 * process exit code. Only when no switch matches does it build the WPF App and run its message
 * loop. App then shows the main window, minimized and not activated when --background is present.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using ZalroLia.Core;
using ZalroLia.Core.Protocol;
using ZalroLia.Windows.Distribution;
using ZalroLia.Windows.Input;
using ZalroLia.Windows.Interop;
using ZalroLia.Windows.Licensing;
using ZalroLia.Windows.SystemIntegration;
using ZalroLia.Windows.SystemIntegration.Installation;
using Microsoft.Win32;

namespace ZalroLia.Windows;

internal static class Program
{
	[STAThread]
	internal static int Main(string[] args)
	{
		// --verify-release is checked first, so it takes precedence over every other switch given
		// with it.
		if (args.Contains("--verify-release", StringComparer.OrdinalIgnoreCase))
		{
			return ReleaseIntegrityGuard.RunReadOnlyCheck();
		}
		var showLicenses = args.Contains("--print-licenses", StringComparer.OrdinalIgnoreCase);
		// Both licence switches go to LegalNotices.Run. The flag tells it which form was asked
		// for, and --print-licenses wins if both are present.
		if (showLicenses || args.Contains("--show-licenses", StringComparer.OrdinalIgnoreCase))
		{
			return LegalNotices.Run(showLicenses, null);
		}
		if (args.Contains("--installation-action", StringComparer.OrdinalIgnoreCase))
		{
			return InstallationCommand.Run(args);
		}
		if (args.Contains("--validate-user-storage", StringComparer.OrdinalIgnoreCase))
		{
			try
			{
				var directory = UserDataStorage.DirectoryPath;
				// Prints the storage directory and, only when identity.dpapi exists in it, the
				// persisted fingerprint; otherwise that field serializes as null. Any exception is
				// written to stderr and yields 10.
				Console.WriteLine(JsonSerializer.Serialize(new
				{
					directory,
					bootstrapFingerprint = File.Exists(Path.Combine(directory, "identity.dpapi"))
						? SecureIdentityStore.ReadPersistentFingerprint(null)
						: null
				}));
				return 0;
			}
			catch (Exception exception)
			{
				Console.Error.WriteLine(exception.Message);
				return 10;
			}
		}
		if (args.Contains("--validate-explorer-drag-source", StringComparer.OrdinalIgnoreCase))
		{
			var paths = FileTransfer.ExplorerFileDragResolver.GetSelectedPaths(IntPtr.Zero);
			var diagnosticsDirectory = ApplicationDataPaths.DiagnosticsDirectory;
			Directory.CreateDirectory(diagnosticsDirectory);
			File.WriteAllLines(Path.Combine(diagnosticsDirectory, "explorer-drag-validation.txt"), paths);
			// The file is written even when no Explorer paths were resolved, in which case it is
			// empty and the exit code is 6.
			return paths.Count == 0 ? 6 : 0;
		}
		if (args.Contains("--secure-input-service", StringComparer.OrdinalIgnoreCase))
		{
			SecureInputWindowsService.Run();
			return 0;
		}
		// Requires the switch to be followed by an integer session id. If the next argument is
		// missing or not a number, this branch is skipped and later checks, and finally the normal
		// UI, still run.
		if (Array.FindIndex(args, value => string.Equals(value, "--secure-input-agent", StringComparison.OrdinalIgnoreCase)) is var index
			&& index >= 0 && index + 1 < args.Length && int.TryParse(args[index + 1], out var agentSessionId))
		{
			return SecureDesktopInputAgent.Run(agentSessionId);
		}
		if (args.Contains("--validate-secure-input-pipe", StringComparer.OrdinalIgnoreCase))
		{
			using var client = new SecureDesktopInputClient();
			// Short-circuits: the agent check runs only if the zero mouse move was applied, and
			// either failure yields 3.
			return client.TryApply(InputMessage.MouseMove(0, 0, 0)) && client.TryValidateAgent() ? 0 : 3;
		}
		if (args.Contains("--validate-secure-input-route", StringComparer.OrdinalIgnoreCase))
		{
			try
			{
				if (!DesktopContext.IsSecureInputDesktop())
				{
					// Returns 4 before any injector or client is created. Later failures,
					// including thrown exceptions, yield 5.
					return 4;
				}
				using var injector = new InputInjector(recordFailuresForSupervisor: true);
				using var client = new SecureDesktopInputClient();
				return injector.IsSecureDesktop && client.TryValidateAgent() ? 0 : 5;
			}
			catch
			{
				return 5;
			}
		}
		if (args.Contains("--validate-startup-disabled", StringComparer.OrdinalIgnoreCase))
		{
			try
			{
				// The second call disables a registration that is already disabled, so both cases
				// must succeed. Any exception yields 7.
				StartupRegistration.SetEnabled(false);
				StartupRegistration.SetEnabled(false);
				return 0;
			}
			catch
			{
				return 7;
			}
		}

		// Run blocks until the application shuts down, and the process then exits with 0.
		var app = new App();
		app.InitializeComponent();
		app.Run();
		return 0;
	}
}

/// <summary>
/// Shows the main window, which starts its own services once loaded. With --background it opens
/// minimized and unactivated, and hides itself to the tray when loaded.
/// </summary>
public partial class App : Application
{
	protected override void OnStartup(StartupEventArgs e)
	{
		base.OnStartup(e);
		var window = new MainWindow();
		if (e.Args.Contains("--background", StringComparer.OrdinalIgnoreCase))
		{
			window.ShowActivated = false;
			window.WindowState = WindowState.Minimized;
		}
		window.Show();
	}
}
