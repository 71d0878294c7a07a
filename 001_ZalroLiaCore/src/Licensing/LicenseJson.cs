using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZalroLia.Core.Licensing;

/// <summary>
/// The one JSON form for signed payloads, requests and stored state. Output must stay byte-stable,
/// since signatures are made over it: camelCase names, enums by name, no indentation.
/// </summary>
public static class LicenseJson
{
    public static JsonSerializerOptions Options { get; } = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new JsonStringEnumConverter() },
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        AllowDuplicateProperties = false,
    };

    /// <summary>
    /// Reads one value of at most maximumBytes. Unknown or repeated properties and malformed JSON
    /// throw JsonException; an empty, oversized or null document throws InvalidDataException.
    /// </summary>
    public static T Read<T>(ReadOnlySpan<byte> utf8, int maximumBytes)
    {
        if (utf8.Length < 1 || utf8.Length > maximumBytes)
        {
            throw new InvalidDataException("授权数据大小无效。");
        }

        return JsonSerializer.Deserialize<T>(utf8, Options)
            ?? throw new InvalidDataException("授权数据为空。");
    }
}
