using ZalroLia.Windows.Distribution;

namespace ZalroLia.Windows.Tests;

public sealed class DistributionTests
{
    [Fact]
    public void LegalNoticesListEveryNoticeInOrder()
    {
        string text = LegalNotices.ReadAll();
        string[] titles = ["LICENSE.txt", "THIRD-PARTY-NOTICES.md", "licenses/dotnet-LICENSE.txt",
            "licenses/dotnet-THIRD-PARTY-NOTICES.txt", "licenses/System.ServiceProcess.ServiceController-THIRD-PARTY-NOTICES.txt"];
        // Each notice is expected under a "===== title =====" header, and -1 marks one that is
        // missing.
        int[] positions = titles.Select(title => text.IndexOf($"===== {title} =====", StringComparison.Ordinal)).ToArray();
        Assert.DoesNotContain(-1, positions);
        // The positions equal their sorted order only if the notices appear in the listed order.
        Assert.Equal(positions.Order(), positions);
        // The development identity ships no consumer EULA.
        Assert.DoesNotContain("EULA", text);
    }
}
