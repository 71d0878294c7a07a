using System.Xml.Linq;
using ZalroLia.Windows.SystemIntegration;
using ZalroLia.Windows.SystemIntegration.Installation;

namespace ZalroLia.Windows.Tests;

public sealed class InstallationTests : IDisposable
{
    /// <summary>
    /// Each test gets its own root, holding the app folder and the state file.
    /// </summary>
    private readonly string root = Directory.CreateTempSubdirectory().FullName;
    private string Dir => Path.Combine(root, "app");
    private string Image => Path.Combine(Dir, "ZalroLia.exe");

    public InstallationTests()
    {
        Directory.CreateDirectory(Dir);
        // An image file must exist in Dir for Install to point the service and task at.
        File.WriteAllText(Image, "new");
    }

    public void Dispose() => Directory.Delete(root, true);

    [Fact]
    public void PrepareThenInstallRecordsServiceTaskAndRules()
    {
        var windows = new FakeWindows();
        Run(windows, "Prepare");
        Run(windows, "Install");
        // Install points the service at the image with --secure-input-service and automatic start,
        // as LocalSystem, running.
        Assert.Equal(new InstallationService($"\"{Image}\" --secure-input-service", "Auto", "LocalSystem", true), windows.Service);
        Assert.Equal((Image, true), (windows.Task!.Image, windows.TaskEnabled));
        Assert.Equal(InstallationFirewallPolicy.Create(Image), windows.Rules);
        Assert.Equal(Dir, windows.Directory);
    }

    [Fact]
    public void FailingInstallStepRestoresSnapshot()
    {
        // The old installation lives in another directory, so Prepare and Install change every
        // piece of it.
        var windows = OldInstallation();
        var before = windows.State;
        Run(windows, "Prepare");
        // Only the firewall step fails, after earlier steps have already changed state, so the
        // whole install must be undone.
        windows.FailNextRules = true;
        Assert.Throws<IOException>(() => Run(windows, "Install"));
        Assert.Equal(before, windows.State);
    }

    [Fact]
    public void RestoreBringsBackSavedState()
    {
        var windows = OldInstallation();
        var before = windows.State;
        Run(windows, "Prepare");
        // Prepare already changes state, so Restore has something to undo.
        Assert.NotEqual(before, windows.State);
        Run(windows, "Restore");
        Assert.Equal(before, windows.State);
    }

    [Fact]
    public void UninstallRemovesWhatInstallAdded()
    {
        var windows = new FakeWindows();
        var before = windows.State;
        Run(windows, "Prepare");
        Run(windows, "Install");
        Run(windows, "Uninstall");
        // Uninstall after Install leaves the fake exactly as it started.
        Assert.Equal(before, windows.State);
    }

    [Fact]
    public void CommandRejectsUnknownAction()
    {
        var previous = Console.Error;
        var error = new StringWriter();
        Console.SetError(error);
        // An unknown action exits with 10 and writes its message to standard error. The original
        // writer is restored so later output is unaffected.
        try { Assert.Equal(10, InstallationCommand.Run(["--installation-action", "Upgrade", "--directory", Dir])); }
        finally { Console.SetError(previous); }
        Assert.Contains("不支持的安装操作", error.ToString());
    }

    /// <summary>
    /// Each action runs in a new lifecycle, so only state.json in root carries what Prepare saved
    /// for later actions.
    /// </summary>
    private void Run(FakeWindows windows, string action) =>
        new InstallationLifecycle(windows, new FakeData()).Execute(new(action, Dir, Path.Combine(root, "state.json"), true, true));

    private FakeWindows OldInstallation()
    {
        var old = Path.Combine(root, "old", "ZalroLia.exe");
        return new FakeWindows
        {
            Service = new($"\"{old}\" --secure-input-service", "Auto", "LocalSystem", true),
            Task = new(old, "--background", TaskXml(old)),
            TaskEnabled = true,
            Rules = [.. InstallationFirewallPolicy.Create(old)],
            Directory = Path.GetDirectoryName(old),
        };
    }

    private static string TaskXml(string image) =>
        $"<Task xmlns=\"http://schemas.microsoft.com/windows/2004/02/mit/task\"><Actions><Exec><Command>{image}</Command><Arguments>--background</Arguments></Exec></Actions></Task>";

    /// <summary>Windows as the installation sees it: one service, one task, rules and the directory record.</summary>
    private sealed class FakeWindows : IInstallationSystem
    {
        public InstallationService? Service;
        public InstallationTask? Task;
        public bool TaskEnabled, FailNextRules;
        public List<InstallationFirewallRule> Rules = [];
        public string? Directory;
        /// <summary>
        /// State compares by value as a tuple. The rules are joined into a string because List
        /// equality is by reference.
        /// </summary>
        public object State => (Service, Task, TaskEnabled, Directory, string.Join("|", Rules));

        public void RequireAdministrator() { }
        public void ValidateCodeDirectory(string directory, bool requireCompletePayload) { }
        public void RequireCodeImage(string image) { }
        public string? ReadDirectory() => Directory;
        public void WriteDirectory(string? directory) => Directory = directory;
        public InstallationService? ReadService() => Service;
        public void StopService(InstallationService expected) => Service = Expect(expected) with { Running = false };
        public void DisableService(InstallationService expected) => Service = Expect(expected) with { StartMode = "Disabled" };
        /// <summary>
        /// The service keeps running only if an expected service existed and was running.
        /// </summary>
        public void ConfigureService(InstallationService service, InstallationService? expected) =>
            Service = service with { Running = expected is not null && Expect(expected).Running };
        public void StartService(InstallationService expected) => Service = Expect(expected) with { Running = true };
        public void DeleteService(InstallationService expected) { Expect(expected); Service = null; }
        /// <summary>
        /// This throws IOException when the service no longer has the expected command and start
        /// mode, so any step against a changed service fails.
        /// </summary>
        private InstallationService Expect(InstallationService expected) =>
            Service is { } actual && actual.Command == expected.Command && actual.StartMode == expected.StartMode ? actual : throw new IOException("服务已变化");
        public InstallationTask? ReadTask() => Task;
        public void PauseTask(InstallationTask expected) => TaskEnabled = false;
        public void WriteTask(string xml, InstallationTask? expected) =>
            (Task, TaskEnabled) = (new(XElement.Parse(xml).Descendants().First(e => e.Name.LocalName == "Command").Value, "--background", xml), true);
        public void CreateTask(string image) => (Task, TaskEnabled) = (new(image, "--background", TaskXml(image)), true);
        public void DeleteTask(InstallationTask expected) => Task = null;
        public List<InstallationFirewallRule> ReadRules() => [.. Rules];
        public void ReplaceRules(IReadOnlyList<InstallationFirewallRule> rules)
        {
            // The flag clears before the throw, so restoring the rules afterwards succeeds.
            if (FailNextRules) { FailNextRules = false; throw new IOException("防火墙失败"); }
            Rules = [.. rules];
        }
        public void StopImages(IReadOnlyCollection<string> images) { }
        public void RemoveLegacyRunEntry(string image) { }
    }

    /// <summary>
    /// Configuration data plays no part here: nothing is planned, moved or deleted.
    /// </summary>
    private sealed class FakeData : IConfigurationData
    {
        public List<ProfileTransfer> Plan(string directory, IReadOnlyList<string> previousDirectories) => [];
        public void Validate(string directory, IReadOnlyList<string> previousDirectories, IReadOnlyList<ProfileTransfer> transfers) { }
        public void Publish(string directory, IReadOnlyList<ProfileTransfer> transfers) { }
        public void Rollback(IReadOnlyList<ProfileTransfer> transfers) { }
        public void Commit(IReadOnlyList<ProfileTransfer> transfers) { }
        public void Delete(string directory) { }
    }
}
