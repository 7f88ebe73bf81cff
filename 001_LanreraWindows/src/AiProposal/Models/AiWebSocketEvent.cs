/*
 * Decodes text frames from the AI WebSocket into an envelope holding a type string and a list of
 * email records, and tolerates loosely shaped JSON. Decode parses the text, reads type, and hands
 * data to DecodeData, which accepts either an array or a single object. DecodeData passes each
 * entry to AiWebSocketEmail.FromElement and drops entries that are not objects. FromElement reads
 * every field by hand, so a value of the wrong JSON kind becomes null instead of an error. It also
 * supplies a missing id, flattens action and inboxType into strings, and derives a folder name and
 * a UTC timestamp.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Lanrera.Windows.AiProposal.Models;

/// <summary>Envelope pushed over the AI WebSocket.</summary>
public sealed class AiWebSocketEnvelope
{
    [JsonPropertyName("type")] public string Type { get; init; } = string.Empty;
    [JsonPropertyName("data")] public List<AiWebSocketEmail> Data { get; init; } = new();

    public static AiWebSocketEnvelope Decode(string text)
    {
        // Null, empty or whitespace text returns null without attempting a parse.
        if (string.IsNullOrWhiteSpace(text)) return null;
        try
        {
            // The document is disposed on return, so everything kept is first copied out into
            // strings and new objects.
            using var doc = JsonDocument.Parse(text);
            var root = doc.RootElement;
            // A missing type, or one that is not a JSON string, becomes an empty string rather
            // than null.
            var type = root.TryGetProperty("type", out var t) && t.ValueKind == JsonValueKind.String
                ? t.GetString() ?? string.Empty
                : string.Empty;
            // A missing data key gives an empty list. A null or scalar data value also ends up
            // empty, through DecodeData.
            var data = root.TryGetProperty("data", out var d)
                ? DecodeData(d)
                : new List<AiWebSocketEmail>();
            return new AiWebSocketEnvelope { Type = type, Data = data };
        }
        catch { return null; }
    }

    /// <summary>
    /// An array yields one record per object entry, and a lone object yields a one-item list. Any
    /// other kind returns an empty list, never null.
    /// </summary>
    public static List<AiWebSocketEmail> DecodeData(JsonElement dataEl)
    {
        var out_ = new List<AiWebSocketEmail>();
        if (dataEl.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in dataEl.EnumerateArray())
            {
                var e = AiWebSocketEmail.FromElement(item);
                if (e is not null) out_.Add(e);
            }
        }
        else if (dataEl.ValueKind == JsonValueKind.Object)
        {
            var e = AiWebSocketEmail.FromElement(dataEl);
            if (e is not null) out_.Add(e);
        }
        return out_;
    }
}

/// <summary>One of the emails inside an AI WebSocket <c>data</c> array, decoded from the wire.</summary>
public sealed class AiWebSocketEmail
{
    /// <summary>
    /// Parsed with the invariant culture, so day and month names must be English abbreviations. A
    /// timestamp in any other layout leaves Timestamp null.
    /// </summary>
    private const string WsDateFormat = "ddd, dd MMM yyyy HH:mm:ss zzz";

    public string Id { get; init; } = string.Empty;
    public long? ThreadId { get; init; }
    public string RfcMessageId { get; init; }
    public string Email { get; init; }
    public string Sender { get; init; }
    public string AccountEmail { get; init; }
    public string Subject { get; init; }
    public DateTime? Timestamp { get; init; }
    public string AiSummary { get; init; }
    public string Action { get; init; }
    public string Inbox { get; init; }
    public string InboxType { get; init; }
    public string Status { get; init; }
    public string SummaryStatus { get; init; }
    public string HistoryLine { get; init; }
    public bool SummaryRedacted { get; init; }

    /// <summary>
    /// Returns null for anything that is not a JSON object, which is what lets DecodeData skip
    /// stray array entries.
    /// </summary>
    internal static AiWebSocketEmail FromElement(JsonElement el)
    {
        if (el.ValueKind != JsonValueKind.Object) return null;

        // A string id is kept, and an integer id such as 42 becomes "42". A fractional number, any
        // other kind, or no id at all gets a fresh 32-hex-digit GUID, so the same email decoded
        // twice without an id gets two different ids.
        var id = el.TryGetProperty("id", out var idEl)
            ? idEl.ValueKind switch
            {
                JsonValueKind.String => idEl.GetString() ?? Guid.NewGuid().ToString("N"),
                JsonValueKind.Number => idEl.TryGetInt64(out var l) ? l.ToString(CultureInfo.InvariantCulture) : Guid.NewGuid().ToString("N"),
                _ => Guid.NewGuid().ToString("N"),
            }
            : Guid.NewGuid().ToString("N");

        // "action" on the wire is either an object or a plain string; keep it as-is.
        string action = null;
        // An object is kept as its raw JSON text. An array, number, boolean or null becomes null.
        if (el.TryGetProperty("action", out var actionEl))
        {
            action = actionEl.ValueKind switch
            {
                JsonValueKind.Object => actionEl.GetRawText(),
                JsonValueKind.String => actionEl.GetString(),
                _ => null,
            };
        }

        string inboxType = null;
        if (el.TryGetProperty("inboxType", out var itEl))
        {
            // A string array is joined with commas and non-string entries are skipped, so
            // ["INBOX", 5, "CATEGORY_SOCIAL"] becomes "INBOX,CATEGORY_SOCIAL".
            inboxType = itEl.ValueKind switch
            {
                JsonValueKind.Array => string.Join(",", itEl.EnumerateArray()
                        .Where(x => x.ValueKind == JsonValueKind.String)
                        .Select(x => x.GetString())),
                JsonValueKind.String => itEl.GetString(),
                _ => null,
            };
        }

        var inboxStr = Str(el, "inbox");
        // A non-empty inbox value wins. Otherwise the folder is inferred from inboxType, and an
        // empty array there yields "", which infers to null.
        var inbox = !string.IsNullOrEmpty(inboxStr) ? inboxStr :
            (inboxType is not null ? InferCategoryFromInboxType(inboxType) : null);

        DateTime? ts = null;
        var tsStr = Str(el, "timestamp");
        if (!string.IsNullOrEmpty(tsStr) &&
            DateTimeOffset.TryParseExact(tsStr, WsDateFormat, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal, out var parsedTs))
        {
            // The parsed offset is applied, so 14:03 at +01:00 is stored as 13:03 UTC.
            ts = parsedTs.UtcDateTime;
        }

        return new AiWebSocketEmail
        {
            Id = id,
            ThreadId = LongOrNull(el, "thread_id"),
            RfcMessageId = Str(el, "rfcMessageID"),
            Email = Str(el, "email"),
            Sender = Str(el, "sender"),
            AccountEmail = Str(el, "accountEmail"),
            Subject = Str(el, "subject"),
            Timestamp = ts,
            AiSummary = Str(el, "aiSummary"),
            Action = action,
            Inbox = inbox,
            InboxType = inboxType,
            Status = Str(el, "status"),
            SummaryStatus = Str(el, "summaryStatus"),
            HistoryLine = Str(el, "historyLine"),
            SummaryRedacted = el.TryGetProperty("summaryRedacted", out var redEl)
                              && redEl.ValueKind == JsonValueKind.True,
        };
    }

    /// <summary>
    /// Keys that are missing or hold a non-string kind both read as null.
    /// </summary>
    private static string Str(JsonElement el, string key) =>
        el.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    private static long? LongOrNull(JsonElement el, string key) =>
        el.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var l) ? l : null;

    /// <summary>
    /// Maps the first recognised label in a comma-separated list to a folder name and returns null
    /// if none match. The list order decides, so "SENT,SPAM" gives "Sent".
    /// </summary>
    private static string InferCategoryFromInboxType(string typeString)
    {
        Dictionary<string, string> map = new()
        {
            ["CATEGORY_PERSONAL"] = "Personal", ["CATEGORY_SOCIAL"] = "Social",
            ["CATEGORY_PROMOTIONS"] = "Promotions", ["CATEGORY_UPDATES"] = "Updates",
            ["CATEGORY_FORUMS"] = "Forums", ["SENT"] = "Sent", ["DRAFT"] = "Drafts",
            ["SPAM"] = "Spam", ["TRASH"] = "Trash",
        };

        // Upper-casing and trimming each part make matching case- and space-insensitive, so
        // "inbox, category_social" gives "Social".
        foreach (var part in typeString.ToUpperInvariant().Split(','))
        {
            var cat = part.Trim();
            if (map.TryGetValue(cat, out var folder)) return folder;
        }
        return null;
    }
}
