namespace ZalroLia.Core.Licensing;

/// <summary>
/// Fetches the vendor's signed revocation list. It only carries the text: the caller verifies it
/// (LicenseRevocationProtocol.Verify) and applies it.
/// </summary>
public sealed class LicenseRevocationClient : IDisposable
{
    private readonly HttpClient http = new()
    {
        Timeout = TimeSpan.FromSeconds(30),
        MaxResponseContentBufferSize = LicenseSignature.MaximumEnvelopeBytes,
    };

    /// <summary>
    /// The body, or null when the site does not answer, publishes no list or sends more than
    /// 32 KiB.
    /// </summary>
    public async Task<string?> CheckAsync(CancellationToken token)
    {
        try
        {
            return await http.GetStringAsync(LicenseRevocationProtocol.Endpoint, token);
        }
        catch (HttpRequestException)
        {
            return null;
        }
    }

    public void Dispose() => http.Dispose();
}
