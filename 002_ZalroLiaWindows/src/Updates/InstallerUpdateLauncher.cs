/*
 * Starts a verified installer update with elevation. LaunchAsync refuses any manifest version that
 * is not newer than the running assembly's major.minor.build. On a worker thread it copies the
 * cached installer into a new GUID-named folder under common application data, checking the
 * manifest before and after the copy and the size in between. It keeps a read handle on the copy
 * while starting it through the shell with the runas verb. An unawaited task deletes the copy and
 * its folder after the installer exits.
 */
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows;
using ZalroLia.Core.Updates;
using ZalroLia.Windows.SystemIntegration;
using ZalroLia.Windows.Updates;

namespace ZalroLia.Windows.Updates;

internal static class InstallerUpdateLauncher
{
	internal static ProcessStartInfo CreateStartInfo(string protectedImage)
	{
		return new ProcessStartInfo(protectedImage)
		{
			UseShellExecute = true,
			Verb = "runas",
			WorkingDirectory = Path.GetDirectoryName(protectedImage)!
		};
	}

	internal static async Task LaunchAsync(VerifiedInstallerUpdateManifest manifest, string cachedImage, CancellationToken token)
	{
		var current = typeof(InstallerUpdateLauncher).Assembly.GetName().Version;
		if (manifest.Version <= new Version(current!.Major, current.Minor, current.Build))
		{
			throw new InvalidDataException("不能通过在线更新降级或重装当前版本。");
		}

		var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
			"ZalroLia-Update-" + Guid.NewGuid().ToString("N"));
		var protectedImage = Path.Combine(directory, "ZalroLia-update.exe");
		await Task.Run(async () =>
		{
			token.ThrowIfCancellationRequested();
			PrivilegedCodePathSecurity.ValidateInstallationDirectory(directory, true);
			await InstallerUpdateClient.ReverifyAsync(manifest, cachedImage, token);
			using var source = new FileStream(cachedImage, FileMode.Open, FileAccess.Read,
				FileShare.Read, 64 * 1024, FileOptions.Asynchronous | FileOptions.SequentialScan);
			// The size is checked on the same open handle that is copied from, so the copied bytes
			// come from the file whose length matched.
			if (source.Length != manifest.SizeBytes)
			{
				throw new InvalidDataException("更新缓存大小已变化。");
			}
			// CreateNew fails rather than overwrite an existing file, and FileShare.None keeps
			// others from opening it during the copy.
			await using (var protectedTarget = new FileStream(protectedImage, FileMode.CreateNew, FileAccess.Write,
				FileShare.None, 64 * 1024, FileOptions.Asynchronous | FileOptions.WriteThrough))
			{
				await source.CopyToAsync(protectedTarget, token);
				await protectedTarget.FlushAsync(token);
			}

			PrivilegedCodePathSecurity.RequireImage(protectedImage);
			// Verified again because the launch below runs this copy, not the cache.
			await InstallerUpdateClient.ReverifyAsync(manifest, protectedImage, token);
		}, token);

		// Open with FileShare.Read until LaunchAsync returns, so the image cannot be opened for
		// writing or deleted while the process starts.
		using var executionImage = new FileStream(protectedImage, FileMode.Open,
			FileAccess.Read, FileShare.Read);
		token.ThrowIfCancellationRequested();
		var process = Process.Start(CreateStartInfo(protectedImage))
			?? throw new IOException("未启动安装向导。");
		// Not awaited. Cleanup errors are swallowed inside, and the Process is disposed in every
		// case.
		_ = CleanOwnCopyAfterExitAsync(process, directory, protectedImage);
	}

	private static async Task CleanOwnCopyAfterExitAsync(Process process, string directory, string image)
	{
		try
		{
			await process.WaitForExitAsync();
			PrivilegedCodePathSecurity.RequireImage(image);
			File.Delete(image);
			// The non-recursive delete succeeds only if the folder is empty once the image is
			// gone.
			Directory.Delete(directory, false);
		}
		catch (Exception)
		{
		}
		finally
		{
			process.Dispose();
		}
	}
}
