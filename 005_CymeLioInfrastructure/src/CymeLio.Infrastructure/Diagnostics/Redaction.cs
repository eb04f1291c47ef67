/*
 * Plain text is masked by regex. JSON is masked by walking its tree and replacing the scalar
 * values of secret-named properties, and the result is then cut to maxLength. JSON that fails to
 * parse, or that parses to null, is treated as plain text.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace CymeLio.Infrastructure.Diagnostics;

/// <summary>Masks secrets in text and JSON bodies before they are logged, and caps their length.</summary>
public static partial class Redaction
{
    public const string Mask = "[ĐÃ ẨN]";
    private static readonly JsonSerializerOptions Readable = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    /// <summary>
    /// Group 1 keeps the label, such as "password=" or "Bearer ", so only the value after it is
    /// replaced. For example, "token: abc, x" becomes "token: [ĐÃ ẨN], x".
    /// </summary>
    [GeneratedRegex(@"(?i)\b((?:password|pwd|token|secret|key|authorization)\s*[=:]\s*(?:bearer\s+)?|bearer\s+)[^\s,;&""]+")]
    private static partial Regex SecretPattern();

    /// <summary>
    /// Any name ending in a capital-K "Key" counts, so apiKey matches but monkey does not, while
    /// "key" alone matches in any case.
    /// </summary>
    private static bool IsSecret(string name)
        => name.Contains("password", StringComparison.OrdinalIgnoreCase) || name.Contains("token", StringComparison.OrdinalIgnoreCase) ||
           name.Contains("secret", StringComparison.OrdinalIgnoreCase) || name.Contains("authorization", StringComparison.OrdinalIgnoreCase) ||
           name.Equals("key", StringComparison.OrdinalIgnoreCase) || name.EndsWith("Key", StringComparison.Ordinal);

    public static string? Text(string? value, int maxLength)
    {
        if (value is null) return null;
        var masked = SecretPattern().Replace(value, match => match.Groups[1].Value + Mask);
        return masked.Length <= maxLength ? masked : masked[..maxLength];
    }

    public static string? Sanitize(string? json, int maxLength)
    {
        if (json is null) return null;
        JsonNode? node;
        try { node = JsonNode.Parse(json); }
        catch (JsonException) { return Text(json, maxLength); }
        if (node is null) return Text(json, maxLength);
        Clean(node);
        return Text(node.ToJsonString(Readable), maxLength);
    }

    private static void Clean(JsonNode node)
    {
        // Looping over a ToArray snapshot lets item[name] be assigned during the loop. Only scalar
        // values are masked: a secret-named object or array is walked instead, so its non-secret
        // fields remain.
        if (node is JsonObject item)
            foreach (var (name, value) in item.ToArray())
            {
                if (IsSecret(name) && value is JsonValue) item[name] = Mask;
                else if (value is not null) Clean(value);
            }
        else if (node is JsonArray list)
            foreach (var value in list)
                if (value is not null) Clean(value);
    }
}
