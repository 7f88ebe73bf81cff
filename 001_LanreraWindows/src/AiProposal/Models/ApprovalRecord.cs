/*
 * Holds one approval request as a mutable object whose properties map to snake_case JSON keys.
 * Node outcomes are stored as a raw JsonElement, and a typed view converts them through
 * NodeOutcomeSerialization. Any keys not matched by a property are kept in Extra, so they survive
 * a read-then-write roundtrip. Pending or completed state is encoded in RunId with a leading
 * slash. Clone copies the list, JSON and dictionary containers. FromFlat fills the approval fields
 * from an EmailAction, maps a null run id to empty, and leaves node outcomes and Extra unset.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Lanrera.Windows;
using Lanrera.Windows.Views.Workflow.Model;

namespace Lanrera.Windows.AiProposal.Models;

/// <summary>
/// JSON-roundtrip representation of an approval request carried by an
/// <c>approval</c> outcome.
/// </summary>
public sealed class ApprovalRecord
{
    /// <summary>
    /// Defaults to empty rather than null, because IsPending and MarkCompleted call StartsWith on
    /// it without a null check.
    /// </summary>
    [JsonPropertyName("run_id")]
    public string RunId { get; set; } = string.Empty;

    [JsonPropertyName("mode")]
    public string? Mode { get; set; }

    [JsonPropertyName("question")]
    public string? Question { get; set; }

    [JsonPropertyName("process_summary")]
    public string? ProcessSummary { get; set; }

    [JsonPropertyName("draft_id")]
    public string? DraftId { get; set; }

    [JsonPropertyName("button_name")]
    public string? ButtonName { get; set; }

    [JsonPropertyName("button_color")]
    public string? ButtonColor { get; set; }

    [JsonPropertyName("draft_subject")]
    public string? DraftSubject { get; set; }

    [JsonPropertyName("draft_body")]
    public string? DraftBody { get; set; }

    [JsonPropertyName("draft_recipients")]
    public IReadOnlyList<string>? DraftRecipients { get; set; }

    [JsonPropertyName("schedule_title")]
    public string? ScheduleTitle { get; set; }

    [JsonPropertyName("schedule_date")]
    public string? ScheduleDate { get; set; }

    [JsonPropertyName("schedule_calendar")]
    public string? ScheduleCalendar { get; set; }

    /// <summary>
    /// Raw JSON array of node outcomes.
    /// </summary>
    [JsonPropertyName("node_outcomes")]
    public JsonElement? NodeOutcomesJson { get; set; }

    /// <summary>
    /// Nested action node type.
    /// </summary>
    [JsonPropertyName("action_type")]
    public string? ActionType { get; set; }

    /// <summary>
    /// System.Text.Json places every property without a matching name here and writes those
    /// properties back out on serialization.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Extra { get; set; }

    /// <summary>
    /// This property is not serialized. Each read decodes the stored JSON again, so the stored
    /// outcomes change only when this property is assigned.
    /// </summary>
    [JsonIgnore]
    public IReadOnlyList<NodeOutcome>? NodeOutcomes
    {
        // An absent value, a JSON null or an object (anything but an array) reads as null.
        get => NodeOutcomesJson is { ValueKind: JsonValueKind.Array } el
            ? NodeOutcomeSerialization.DecodeListFromJson(el.GetRawText())
            : null;
        // A null encoder result clears the stored JSON. Otherwise the element is cloned so it
        // stays usable independently of the parsed JsonDocument.
        set =>
            NodeOutcomesJson = NodeOutcomeSerialization.EncodeListToJson(value) is { } s
                ? JsonDocument.Parse(s).RootElement.Clone()
                : null;
    }

    /// <summary>
    /// Pending vs completed split. Completed records carry a leading-slash
    /// marker on the run id, so the record keeps a single <see cref="RunId"/>.
    /// </summary>
    [JsonIgnore]
    public bool IsPending => !RunId.StartsWith('/');

    /// <summary>
    /// Idempotent: "abc" becomes "/abc", and a second call leaves it unchanged. An empty RunId
    /// becomes "/".
    /// </summary>
    public void MarkCompleted()
    {
        if (!RunId.StartsWith('/'))
        {
            RunId = "/" + RunId;
        }
    }

    /// <summary>
    /// Strings are shared as-is, while the recipients get a new List. The outcomes element is
    /// cloned, and Extra gets a new dictionary with the same entries.
    /// </summary>
    public ApprovalRecord Clone() => new()
    {
        RunId = RunId,
        Mode = Mode,
        Question = Question,
        ProcessSummary = ProcessSummary,
        DraftId = DraftId,
        ButtonName = ButtonName,
        ButtonColor = ButtonColor,
        DraftSubject = DraftSubject,
        DraftBody = DraftBody,
        DraftRecipients = DraftRecipients?.ToList(),
        ScheduleTitle = ScheduleTitle,
        ScheduleDate = ScheduleDate,
        ScheduleCalendar = ScheduleCalendar,
        ActionType = ActionType,
        NodeOutcomesJson = NodeOutcomesJson?.Clone(),
        Extra = Extra is null ? null : new Dictionary<string, JsonElement>(Extra),
    };

    /// <summary>
    /// Materializes record fields from the flat
    /// <see cref="EmailAction" /> projection.
    /// </summary>
    public static ApprovalRecord FromFlat(EmailAction a) => new()
    {
        RunId = a.ApprovalRunId ?? string.Empty,
        Mode = a.ApprovalMode,
        Question = a.ApprovalQuestion,
        ProcessSummary = a.ApprovalProcessSummary,
        DraftId = a.ApprovalDraftId,
        ButtonName = a.ApprovalButtonName,
        ButtonColor = a.ApprovalButtonColor,
        DraftSubject = a.ApprovalDraftSubject,
        DraftBody = a.ApprovalDraftBody,
        DraftRecipients = a.ApprovalDraftRecipients,
        ScheduleTitle = a.ApprovalScheduleTitle,
        ScheduleDate = a.ApprovalScheduleDate,
        ScheduleCalendar = a.ApprovalScheduleCalendar,
        ActionType = a.ApprovalActionType,
    };
}
