/*
 * Models the approval data attached to an email action, read from and written to JSON with
 * snake_case keys. The flat approval_* properties describe a single run, while the approvals list
 * can carry several. ApprovalRecords exposes whichever applies as one list, which
 * IsApprovalPending and the run-specific MarkApprovalCompleted both walk. A flat run is marked
 * completed by prefixing its id with a slash, and listed records through their own MarkCompleted.
 * FromJson and ToJson round-trip the object, and FromDictionary builds one from a loosely typed
 * dictionary by coercing each value to text.
 */
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Lanrera.Windows.AiProposal.Models;

public sealed class EmailAction
{
    /// <summary>
    /// One shared options instance is reused for every ToJson call. It omits null properties from
    /// the output instead of writing them as null.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    [JsonPropertyName("approval_run_id")] public string ApprovalRunId { get; set; }
    [JsonPropertyName("approval_mode")] public string ApprovalMode { get; set; }
    [JsonPropertyName("approval_question")] public string ApprovalQuestion { get; set; }
    [JsonPropertyName("approval_process_summary")] public string ApprovalProcessSummary { get; set; }
    [JsonPropertyName("approval_draft_id")] public string ApprovalDraftId { get; set; }
    [JsonPropertyName("approval_button_name")] public string ApprovalButtonName { get; set; }
    [JsonPropertyName("approval_button_color")] public string ApprovalButtonColor { get; set; }
    [JsonPropertyName("approval_draft_subject")] public string ApprovalDraftSubject { get; set; }
    [JsonPropertyName("approval_draft_body")] public string ApprovalDraftBody { get; set; }
    [JsonPropertyName("approval_draft_recipients")] public IReadOnlyList<string> ApprovalDraftRecipients { get; set; }
    [JsonPropertyName("approval_schedule_title")] public string ApprovalScheduleTitle { get; set; }
    [JsonPropertyName("approval_schedule_date")] public string ApprovalScheduleDate { get; set; }
    [JsonPropertyName("approval_schedule_calendar")] public string ApprovalScheduleCalendar { get; set; }
    [JsonPropertyName("approval_action_type")] public string ApprovalActionType { get; set; }
    // Aggregated emails may carry several approval runs; keep them all so we can
    // act on each one individually instead of only the first.
    [JsonPropertyName("approvals")] public List<ApprovalRecord> Approvals { get; set; }

    /// <summary>
    /// Keys that match no property are captured here on read and written back by ToJson, so unknown
    /// fields survive a round trip.
    /// </summary>
    [JsonExtensionData] public Dictionary<string, JsonElement> Extra { get; set; }

    /// <summary>All approval runs on this action (the aggregated list if present, else the legacy flat one).</summary>
    [JsonIgnore]
    public IReadOnlyList<ApprovalRecord> ApprovalRecords =>
        Approvals is { Count: > 0 } ? Approvals :
        string.IsNullOrEmpty(ApprovalRunId) ? Array.Empty<ApprovalRecord>() : new[] { ApprovalRecord.FromFlat(this) };

    /// <summary>
    /// A non-empty approvals list takes precedence, and then the flat run id is not consulted. With
    /// neither present the list is empty and this is false.
    /// </summary>
    [JsonIgnore]
    public bool IsApprovalPending => ApprovalRecords.Any(r => r.IsPending);

    /// <summary>Path-style mark: store "/runId".</summary>
    public void MarkApprovalCompleted()
    {
        // The change is idempotent: "abc" becomes "/abc", "/abc" is left alone, and a null or
        // empty id stays untouched.
        if (string.IsNullOrEmpty(ApprovalRunId) || ApprovalRunId.StartsWith('/')) return;
        ApprovalRunId = "/" + ApprovalRunId;
    }

    /// <summary>Mark a specific run completed; with no runId, mark them all (legacy callers).</summary>
    public void MarkApprovalCompleted(string runId)
    {
        // With no run id, every listed record is completed along with the flat id.
        if (string.IsNullOrEmpty(runId))
        {
            if (Approvals is not null)
                foreach (var r in Approvals) r.MarkCompleted();
            MarkApprovalCompleted();
            return;
        }
        // One leading slash is stripped, so "/abc" and "abc" both target run "abc".
        var key = runId.StartsWith('/') ? runId[1..] : runId;
        if (Approvals is not null)
            foreach (var r in Approvals)
                if (string.Equals(r.RunId, key, StringComparison.Ordinal)) r.MarkCompleted();
        // The flat id is compared with the unprefixed key. An id already stored as "/abc" does not
        // equal "abc" and so is never prefixed twice.
        if (string.Equals(ApprovalRunId, key, StringComparison.Ordinal))
            ApprovalRunId = "/" + key;
    }

    public string ToJson() => JsonSerializer.Serialize(this, SerializerOptions);

    public static EmailAction FromJson(string json)
    {
        // Malformed JSON or a type mismatch is swallowed and returns null, just like blank input.
        if (string.IsNullOrWhiteSpace(json)) return null;
        try { return JsonSerializer.Deserialize<EmailAction>(json); }
        catch { return null; }
    }

    /// <summary>Normalise a heterogeneous action dictionary.</summary>
    public static EmailAction FromDictionary(IReadOnlyDictionary<string, object> dict)
    {
        // If the run id is missing, or its value cannot be coerced to text, the whole dictionary
        // yields null. The approvals list is never filled from a dictionary.
        var runId = NormalizedString(Get(dict, "approval_run_id"));
        if (runId is null) return null;

        return new EmailAction
        {
            ApprovalRunId = runId,
            ApprovalMode = NormalizedString(Get(dict, "approval_mode")),
            ApprovalQuestion = NormalizedString(Get(dict, "approval_question")),
            ApprovalProcessSummary = NormalizedString(Get(dict, "approval_process_summary")),
            ApprovalDraftId = NormalizedString(Get(dict, "approval_draft_id")),
            ApprovalButtonName = NormalizedString(Get(dict, "approval_button_name")),
            ApprovalButtonColor = NormalizedString(Get(dict, "approval_button_color")),
            ApprovalDraftSubject = NormalizedString(Get(dict, "approval_draft_subject")),
            ApprovalDraftBody = NormalizedString(Get(dict, "approval_draft_body")),
            ApprovalDraftRecipients = NormalizedStringArray(Get(dict, "approval_draft_recipients")),
            ApprovalScheduleTitle = NormalizedString(Get(dict, "approval_schedule_title")),
            ApprovalScheduleDate = NormalizedString(Get(dict, "approval_schedule_date")),
            ApprovalScheduleCalendar = NormalizedString(Get(dict, "approval_schedule_calendar")),
            ApprovalActionType = NormalizedString(Get(dict, "approval_action_type")),
        };
    }

    /// <summary>
    /// An absent key and a key mapped to null both come back as null.
    /// </summary>
    private static object Get(IReadOnlyDictionary<string, object> dict, string key)
    {
        if (!dict.TryGetValue(key, out var v)) return null;
        return v;
    }

    private static string NormalizedString(object value)
    {
        // Scalars become invariant-culture text, so true gives "true", 42 gives "42" and 1.5 gives
        // "1.5" rather than "1,5". A JSON number keeps its raw text, so 1.50 stays "1.50".
        // Objects, arrays and unlisted types become null.
        return value switch
        {
            null => null,
            string s => s,
            bool b => b ? "true" : "false",
            JsonElement je => je.ValueKind switch
            {
                JsonValueKind.String => je.GetString(),
                JsonValueKind.True => "true",
                JsonValueKind.False => "false",
                JsonValueKind.Number => je.GetRawText(),
                _ => null,
            },
            sbyte or byte or short or ushort or int or uint or long or ulong =>
                Convert.ToString(value, CultureInfo.InvariantCulture),
            float f => f.ToString(CultureInfo.InvariantCulture),
            double d => d.ToString(CultureInfo.InvariantCulture),
            decimal m => m.ToString(CultureInfo.InvariantCulture),
            _ => null,
        };
    }

    private static IReadOnlyList<string> NormalizedStringArray(object value)
    {
        // Accepts a JSON array or any non-string collection. A string is excluded because it would
        // otherwise enumerate as characters.
        var items = value switch
        {
            JsonElement je when je.ValueKind == JsonValueKind.Array =>
                je.EnumerateArray().Select(e => (object)e),
            System.Collections.IEnumerable enumerable when value is not string =>
                enumerable.Cast<object>(),
            _ => null,
        };
        if (items is null) return null;
        // Entries that coerce to null or empty are dropped, so ["a", 3, null, ""] gives ["a",
        // "3"], and a list with nothing left returns null.
        var strs = items.Select(NormalizedString).Where(s => !string.IsNullOrEmpty(s)).Select(s => s!).ToList();
        return strs.Count == 0 ? null : strs;
    }
}
