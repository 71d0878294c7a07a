namespace ZalroLia.Windows.SystemIntegration;

internal static class UserDataStorage
{
    /// <summary>
    /// The current user's folder, Data\Users\&lt;sid&gt; under the program directory, created and
    /// filled from older layouts on first use. A failure is not cached, so a later access retries,
    /// for example once another instance has finished migrating.
    /// </summary>
    internal static string DirectoryPath => Root.Value;

    private static readonly Lazy<string> Root = new(() => ConfigurationMigration.InitializeUser(
        ApplicationDataPaths.UserProgramDirectory,
        ApplicationDataPaths.CurrentSid,
        ApplicationDataPaths.LegacyUsers,
        ApplicationDataPaths.LegacyLocal), LazyThreadSafetyMode.PublicationOnly);
}
