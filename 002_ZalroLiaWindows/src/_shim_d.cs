using System.IO;

namespace ZalroLia.Windows.SystemIntegration;

// Temporary stand-in for issue 8's UserDataStorage, shaped as SettingsStore uses it.
internal static class UserDataStorage
{
    internal static string DirectoryPath => Path.Combine(AppContext.BaseDirectory, "Data");
}
