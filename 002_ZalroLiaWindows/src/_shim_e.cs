// Temporary stand-ins (helper e) for types that issues 3 and 8 own; deleted on merge.
namespace ZalroLia.Windows.SystemIntegration
{
    internal static class PrivilegedCodePathSecurity
    {
        internal static void RequireImage(string image) => throw new InvalidOperationException("shim");
        internal static void ValidateInstallationDirectory(string directory, bool create) => throw new InvalidOperationException("shim");
    }
}
