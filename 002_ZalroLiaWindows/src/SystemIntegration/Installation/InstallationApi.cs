/*
 * Declares the Windows operations an installer drives: an administrator check, code directory and
 * image checks, a stored install directory, a service, a scheduled task, firewall rules, stopping
 * running images and a legacy run entry. Read methods return current state, and most changing
 * calls take that read state back as expected.
 */
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using Microsoft.Win32;

namespace ZalroLia.Windows.SystemIntegration.Installation;

internal interface IInstallationSystem
{
    void RequireAdministrator();
    void ValidateCodeDirectory(string directory, bool requireCompletePayload);
    void RequireCodeImage(string image);
    string? ReadDirectory();
    void WriteDirectory(string? directory);

    InstallationService? ReadService();
    void StopService(InstallationService expected);
    void DisableService(InstallationService expected);
    /// <summary>
    /// Here and in WriteTask, expected is nullable, matching the nullable ReadService and ReadTask
    /// results.
    /// </summary>
    void ConfigureService(InstallationService service, InstallationService? expected);
    void StartService(InstallationService expected);
    void DeleteService(InstallationService expected);

    InstallationTask? ReadTask();
    void PauseTask(InstallationTask expected);
    void WriteTask(string xml, InstallationTask? expected);
    void CreateTask(string image);
    void DeleteTask(InstallationTask expected);

    List<InstallationFirewallRule> ReadRules();
    void ReplaceRules(IReadOnlyList<InstallationFirewallRule> rules);
    void StopImages(IReadOnlyCollection<string> images);
    void RemoveLegacyRunEntry(string image);
}

internal interface IInstallationServiceApi
{
    /// <summary>
    /// Open takes an access mask and returns a handle that callers must dispose after using it.
    /// </summary>
    IInstallationServiceHandle Open(uint access);
    void Create(InstallationService service);
}

internal interface IInstallationServiceHandle : IDisposable
{
    InstallationService Read();
    void Configure(InstallationService service);
    void Disable();
    void Delete();
    void Stop();
    void Start();
}
