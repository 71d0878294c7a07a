namespace ZalroLia.Windows.SystemIntegration;

/// <summary>
/// The per-user data move that an installation plans, publishes and then commits or rolls back.
/// </summary>
internal interface IConfigurationData
{
    List<ProfileTransfer> Plan(string directory, IReadOnlyList<string> previousDirectories);
    void Validate(string directory, IReadOnlyList<string> previousDirectories, IReadOnlyList<ProfileTransfer> transfers);
    void Publish(string directory, IReadOnlyList<ProfileTransfer> transfers);
    void Rollback(IReadOnlyList<ProfileTransfer> transfers);
    void Commit(IReadOnlyList<ProfileTransfer> transfers);
    void Delete(string directory);
}
