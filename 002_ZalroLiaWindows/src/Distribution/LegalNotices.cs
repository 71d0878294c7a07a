/*
 * Collects the license and notice texts embedded in the assembly into one string, then either
 * prints it to the console or shows it in a read-only modal window. ReadAll reads each listed
 * resource in order under its own heading. It appends a separate consumer EULA only when the
 * commercial identity's distribution mode is production. Run covers both paths and turns any
 * failure into exit code 10.
 */
using System.IO;
using System.Text;

namespace ZalroLia.Windows.Distribution;

/// <summary>Single source of truth for the customer-visible software and artifact notices.</summary>
internal static class LegalNotices
{
    /// <summary>
    /// Resource is appended to "ZalroLia.Legal." to form the manifest resource name. Title labels
    /// the section and names the file in errors. Array order is output order.
    /// </summary>
    private static readonly (string Title, string Resource)[] Sources =
    [
        ("LICENSE.txt", "Project"),
        ("THIRD-PARTY-NOTICES.md", "ThirdParty"),
        ("licenses/dotnet-LICENSE.txt", "DotnetLicense"),
        ("licenses/dotnet-THIRD-PARTY-NOTICES.txt", "DotnetNotices"),
        ("licenses/System.ServiceProcess.ServiceController-THIRD-PARTY-NOTICES.txt", "ServiceControllerNotices")
    ];

    internal static string ReadAll()
    {
        var sb = new StringBuilder();
        foreach (var source in Sources)
        {
            // A missing resource aborts the whole read instead of producing partial text, and Run
            // reports its message.
            using var raw = typeof(LegalNotices).Assembly.GetManifestResourceStream("ZalroLia.Legal." + source.Resource)
                ?? throw new InvalidDataException("缺少内嵌许可：" + source.Title);
            // The true flag lets a byte-order mark in the resource override the UTF-8 default.
            using var reader = new StreamReader(raw, Encoding.UTF8, true);
            sb.AppendLine("===== " + source.Title + " =====").Append(reader.ReadToEnd()).AppendLine().AppendLine();
        }
        var identity = ZalroLia.Windows.Licensing.CommercialIdentity.Current;
        // Only the exact string production triggers the EULA, and in that mode a missing EULA
        // resource is an error.
        if (identity.DistributionMode == "production")
        {
            using var eulaStream = typeof(LegalNotices).Assembly.GetManifestResourceStream("ZalroLia.Legal.ConsumerEula")
                ?? throw new InvalidDataException("缺少独立消费者 EULA；源码许可不能代替购用协议。");
            using var reader = new StreamReader(eulaStream, Encoding.UTF8, true);
            sb.AppendLine("===== 消费者 EULA（与源码许可分离） =====").Append(reader.ReadToEnd()).AppendLine();
        }
        return sb.ToString();
    }

    internal static int Run(bool print, System.Windows.Window? owner = null)
    {
        try
        {
            // Console output is encoded as UTF-8 with no byte-order mark emitted before the text.
            if (print) Console.OutputEncoding = new UTF8Encoding(false);
            string text = ReadAll();
            if (print) Console.Write(text);
            else
            {
                // A modal window, centred on its owner when one is given.
                var window = new System.Windows.Window
                {
                    Title = "veltatro · ZalroLia — 许可与第三方声明",
                    Width = 820, Height = 640,
                    Owner = owner,
                    WindowStartupLocation = owner is null
                        ? System.Windows.WindowStartupLocation.CenterScreen
                        : System.Windows.WindowStartupLocation.CenterOwner
                };
                var box = new System.Windows.Controls.TextBox
                {
                    Text = text,
                    IsReadOnly = true,
                    TextWrapping = System.Windows.TextWrapping.Wrap,
                    VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto,
                    Margin = new System.Windows.Thickness(12)
                };
                window.Content = box;
                // ShowDialog blocks until the window closes, so Run returns only afterwards.
                window.ShowDialog();
            }
            // Zero means the text was produced and shown. Any exception, including a missing
            // resource, is written to standard error and yields 10.
            return 0;
        }
        catch (Exception ex) { Console.Error.WriteLine(ex.Message); return 10; }
    }
}
