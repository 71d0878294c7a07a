// Temporary stand-ins (helper f) for types that other in-flight issues own; deleted on merge.
namespace ZalroLia.Windows
{
    // Issue 13 (src/App.xaml.cs). The licensing files compare against its assembly.
    internal static class Program
    {
    }
}
