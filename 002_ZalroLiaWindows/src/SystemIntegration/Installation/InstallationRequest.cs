/*
 * Input to InstallationLifecycle.Execute: Action picks the operation, and each flag matters only
 * for some actions.
 */
namespace ZalroLia.Windows.SystemIntegration.Installation;

internal sealed record InstallationRequest(
    string Action,
    string Directory,
    string? StatePath = null,
    bool EnableStartup = false,
    bool EnableSecureInput = false,
    bool DeleteUserData = false,
    bool DeferServiceStart = false);
