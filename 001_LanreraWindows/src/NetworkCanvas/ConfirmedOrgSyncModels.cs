/*
 * Holds the sync data shapes: two DTOs whose properties map to snake_case JSON names through
 * System.Text.Json attributes, and an immutable intent event. Each static factory on the event
 * sets its type string and builds a new dictionary with the detail keys for that type.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Lanrera.Windows.NetworkCanvas;

/// <summary>
/// 화면 표시 DTO — 컬럼명은 서버의 snake_case 그대로.
/// </summary>
public sealed class ConfirmedOrgDisplayDto
{
    [JsonPropertyName("domain")] public string Domain { get; set; }
    /// <summary>
    /// Position and size are nullable, so a missing or null JSON field reads as null rather than 0.
    /// </summary>
    [JsonPropertyName("position_x")] public double? PositionX { get; set; }
    [JsonPropertyName("position_y")] public double? PositionY { get; set; }
    [JsonPropertyName("width")] public double? Width { get; set; }
    [JsonPropertyName("height")] public double? Height { get; set; }
    /// <summary>`#RRGGBB` 또는 `null`.</summary>
    [JsonPropertyName("color_hex")] public string ColorHex { get; set; }
    [JsonPropertyName("categorization_reason")] public string CategorizationReason { get; set; }
    [JsonPropertyName("summary_member_hash")] public string SummaryMemberHash { get; set; }
}

/// <summary>
/// 삭제 표식 DTO — 삭제된 그룹의 id 와 삭제 시각.
/// </summary>
public sealed class ConfirmedOrgTombstoneDto
{
    [JsonPropertyName("org_id")] public string OrgId { get; set; }
    /// <summary>
    /// The deletion time stays a raw string; nothing here parses it as a date.
    /// </summary>
    [JsonPropertyName("deleted_at")] public string DeletedAt { get; set; }
}

/// <summary>
/// 확정 그룹 의도 이벤트 — 종류(`Type`)와 세부 키-값(`Detail`).
/// </summary>
public sealed class ConfirmedOrgIntentEvent
{
    public string Type { get; }
    public IReadOnlyDictionary<string, string> Detail { get; }
    /// <summary>
    /// The constructor is private, so the static factories below are the only way to make an event,
    /// and each one fixes its type and its detail keys.
    /// </summary>
    private ConfirmedOrgIntentEvent(string type, IReadOnlyDictionary<string, string> detail)
    { Type = type; Detail = detail; }

    public static ConfirmedOrgIntentEvent Created(string name, string description)
    {
        var d = new Dictionary<string, string> { ["name"] = name };
        if (!string.IsNullOrEmpty(description)) d["description"] = description; // 빈 설명은 키 생략
        return new("created", d);
    }
    public static ConfirmedOrgIntentEvent Deleted(string name) =>
        new("deleted", new Dictionary<string, string> { ["name"] = name });
    public static ConfirmedOrgIntentEvent Renamed(string old, string @new) =>
        new("renamed", new Dictionary<string, string> { ["old"] = old, ["new"] = @new });
    /// <summary>
    /// The email key holds only the first address and emails holds all of them joined with commas.
    /// For example, ["a@x","b@y"] gives email "a@x" and emails "a@x,b@y". An empty list gives an
    /// empty string for both.
    /// </summary>
    public static ConfirmedOrgIntentEvent MemberAdded(System.Collections.Generic.IReadOnlyList<string> emails) =>
        new("member_added",
            new Dictionary<string, string> { ["email"] = emails.Count > 0 ? emails[0] : string.Empty, ["emails"] = string.Join(",", emails) });
    public static ConfirmedOrgIntentEvent MemberRemoved(string email) =>
        new("member_removed", new Dictionary<string, string> { ["email"] = email });
    /// <summary>요약 완료 — 세부 없음.</summary>
    public static ConfirmedOrgIntentEvent Summarized() =>
        new("summarized", new Dictionary<string, string>());
    /// <summary>화면 표시 변경 — 세부 없음.</summary>
    public static ConfirmedOrgIntentEvent DisplayChanged() =>
        new("display_changed", new Dictionary<string, string>());
}
