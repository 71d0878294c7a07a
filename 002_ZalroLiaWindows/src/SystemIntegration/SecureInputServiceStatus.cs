using System.ServiceProcess;

namespace ZalroLia.Windows.SystemIntegration;

/// <summary>
/// The lock-screen input service after an install, repair or check: its service state, whether it
/// is ready to serve the secure desktop, and the text shown to the user.
/// </summary>
internal sealed record SecureInputServiceStatus(ServiceControllerStatus State, bool Ready, string Description);
