// Temporary stand-ins (helper f) for types that other in-flight issues own; deleted on merge.
namespace ZalroLia.Windows
{
    // Issue 13 (src/App.xaml.cs). The licensing files compare against its assembly.
    internal static class Program
    {
    }
}

namespace ZalroLia.Windows.SystemIntegration
{
    // Issue 9. ConfigurationMigration implements it for InstallationLifecycle.
    internal interface IConfigurationData
    {
        List<ProfileTransfer> Plan(string directory, IReadOnlyList<string> previousDirectories);
        void Validate(string directory, IReadOnlyList<string> previousDirectories, IReadOnlyList<ProfileTransfer> transfers);
        void Publish(string directory, IReadOnlyList<ProfileTransfer> transfers);
        void Rollback(IReadOnlyList<ProfileTransfer> transfers);
        void Commit(IReadOnlyList<ProfileTransfer> transfers);
        void Delete(string directory);
    }
}

namespace ZalroLia.Windows.FileTransfer
{
    // Issue 12. Members DiagnosticsRecorder uses.
    internal enum FileTransferPhase
    {
        Completed,
        Failed,
        Cancelled
    }

    internal sealed record FileTransferStatus(Guid TransferId, Guid PeerId, FileTransferPhase Phase, long TransferredBytes, long TotalBytes);
}
