using System.Text.Json;
using System.Text.Json.Serialization;
using Serilog;

namespace Lanrera.Windows.EmailLogic;

// Reference token pointing back at an original message. Null properties are
// omitted when encoding; decode is tolerant of missing fields; a '{'-prefixed
// payload that fails to decode returns null, and any other plain string is read
// as a legacy anchor token.
public sealed class ReferenceToken
{
    [JsonPropertyName("anchorURI")] public string? AnchorURI { get; set; }
    [JsonPropertyName("rfcMessageID")] public string? RfcMessageID { get; set; }
    [JsonPropertyName("threadID")] public long? ThreadID { get; set; }
    [JsonPropertyName("accountHint")] public string? AccountHint { get; set; }
    [JsonPropertyName("sentDate")] public DateTime? SentDate { get; set; }
    [JsonPropertyName("hashKey")] public string? HashKey { get; set; }

    /// <summary>
    /// Shared options are used for decode too; without case-insensitive matching, property names
    /// must match the JsonPropertyName casing exactly.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new() { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };

    public string? EncodedString()
    {
        try { return JsonSerializer.Serialize(this, JsonOpts); }
        catch (Exception ex) { Log.Error(ex, "[ReferenceToken] Encoding failed"); return null; }
    }

    public static ReferenceToken? Decode(string? rawValue)
    {
        var raw = rawValue?.Trim();
        if (string.IsNullOrEmpty(raw)) return null;
        try
        {
            // Valid JSON that is not an object, such as a quoted string, throws here and then
            // becomes a legacy anchor token below.
            var model = JsonSerializer.Deserialize<ReferenceToken>(raw, JsonOpts);
            // The literal "null" deserialises to null and falls through, ending up as an anchor
            // token with AnchorURI "null".
            if (model != null) return model;
        }
        catch { /* fall through to structured-payload check */ }
        // Only a leading '{' marks a broken structured payload; a malformed JSON array is kept as
        // a legacy anchor string.
        if (raw.StartsWith("{", StringComparison.Ordinal))
        {
            Log.Error("[ReferenceToken] Failed to decode JSON token");
            return null;
        }
        return new ReferenceToken { AnchorURI = raw };        // plain-string legacy token
    }
}
