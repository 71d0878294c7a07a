namespace ZalroLia.Core.Updates;

/// <summary>
/// 厂商网站（更新说明、安装包、撤销列表）的基础地址，以 / 结尾。环境变量 ZALROLIA_WEBSITE
/// 可把它指向本机的替身站点；未设置或无效时使用 http://localhost:8080/。
/// </summary>
public static class UpdateEndpoints
{
    private const string WebsiteVariable = "ZALROLIA_WEBSITE";

    public static Uri Website { get; } = Load(Environment.GetEnvironmentVariable(WebsiteVariable));

    private static Uri Load(string? value)
    {
        var text = value?.Trim() ?? string.Empty;
        // Relative endpoints such as "api/v1/client-policy.json" resolve under the base only when
        // it ends in a slash.
        if (!text.EndsWith('/')) text += "/";
        return Uri.TryCreate(text, UriKind.Absolute, out var uri) && uri.Scheme is "http" or "https"
            ? uri
            : new Uri("http://localhost:8080/");
    }
}
