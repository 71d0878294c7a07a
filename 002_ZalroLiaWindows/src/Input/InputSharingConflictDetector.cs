using System.Diagnostics;

namespace ZalroLia.Windows.Input;

/// <summary>
/// Finds Mouse Without Borders (standalone or in PowerToys) in this session, where its own hooks
/// would capture the same keyboard and mouse.
/// </summary>
internal static class InputSharingConflictDetector
{
    private static readonly string[] ProcessNames =
    [
        "MouseWithoutBorders",
        "PowerToys.MouseWithoutBorders",
        "PowerToys.MouseWithoutBordersHelper"
    ];

    internal static bool HasConflict()
    {
        using Process current = Process.GetCurrentProcess();
        int session = current.SessionId;
        bool found = false;
        foreach (string name in ProcessNames)
        {
            foreach (Process process in Process.GetProcessesByName(name))
            {
                using (process)
                {
                    found |= process.SessionId == session;
                }
            }
        }
        return found;
    }
}
