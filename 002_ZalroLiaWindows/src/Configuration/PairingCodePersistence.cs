namespace ZalroLia.Windows.Configuration;

internal static class PairingCodePersistence
{
    /// <summary>
    /// Saves the code encrypted, then puts it in memory, then restarts discovery so the new code is
    /// used. A failed save throws before memory changes. Returns false only when the restart fails:
    /// the code is kept, and the caller asks for sharing to be restarted.
    /// </summary>
    internal static async Task<bool> SaveAsync(string code, Action<string> saveEncrypted, Action<string> applyInMemory, Func<Task> restartDiscovery)
    {
        saveEncrypted(code);
        applyInMemory(code);
        try
        {
            await restartDiscovery();
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }
}
