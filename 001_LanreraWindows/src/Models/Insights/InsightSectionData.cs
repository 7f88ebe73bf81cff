/*
 * Plain data classes that System.Text.Json turns into and out of the DataJson text of a section.
 * Each property has an explicit JsonPropertyName, so renaming a C# property does not change the
 * stored JSON, but changing a wire name means older stored sections no longer fill that property.
 * Nested item classes hold the rows of each list. List properties start as empty lists, so a key
 * missing from the JSON leaves an empty list rather than null.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Lanrera.Windows.Models.Insights;

// Section data classes (InsightSection.DataJson) the calculators fill and the cards, drilldowns
// and HTML renderer read. Wire names are camelCase like the other classes in Insight.cs.

public sealed class VolumeData
{
    /// <summary>
    /// Current-period counts are plain ints, so a period with no mail serializes as 0, unlike the
    /// nullable previous-period values below.
    /// </summary>
    [JsonPropertyName("received")] public int Received { get; set; }
    [JsonPropertyName("sent")] public int Sent { get; set; }
    /// <summary>Null when there was no baseline, so "none" is not read as zero mail.</summary>
    [JsonPropertyName("prevReceived")] public int? PrevReceived { get; set; }
    [JsonPropertyName("prevSent")] public int? PrevSent { get; set; }
    /// <summary>Change against the previous period (0.1 = +10%); null when the previous period had none.</summary>
    [JsonPropertyName("deltaReceived")] public double? DeltaReceived { get; set; }
    /// <summary>
    /// Same scale as DeltaReceived: for example, -0.25 reads as 25% less sent mail than in the
    /// previous period.
    /// </summary>
    [JsonPropertyName("deltaSent")] public double? DeltaSent { get; set; }
    /// <summary>
    /// Per-account split of the same figures; the list is empty when no breakdown was written.
    /// </summary>
    [JsonPropertyName("accountBreakdown")] public List<AccountVolume> AccountBreakdown { get; set; } = [];

    /// <summary>
    /// Mirrors the top-level volume fields for one account address, including the nullable baseline
    /// and delta values.
    /// </summary>
    public sealed class AccountVolume
    {
        [JsonPropertyName("email")] public string Email { get; set; } = string.Empty;
        [JsonPropertyName("received")] public int Received { get; set; }
        [JsonPropertyName("sent")] public int Sent { get; set; }
        [JsonPropertyName("prevReceived")] public int? PrevReceived { get; set; }
        [JsonPropertyName("prevSent")] public int? PrevSent { get; set; }
        [JsonPropertyName("deltaReceived")] public double? DeltaReceived { get; set; }
        [JsonPropertyName("deltaSent")] public double? DeltaSent { get; set; }
    }
}

/// <summary>
/// Holds three rate and denominator pairs: Rate with TotalReceived, ActualRate with ActualTotal,
/// and CommRate with CommTotal. ReplyCount, AutomatedCount and SelfReceivedCount are stored beside
/// them; no property here computes one value from another.
/// </summary>
public sealed class ReplyRateData
{
    [JsonPropertyName("rate")] public double Rate { get; set; }
    [JsonPropertyName("replyCount")] public int ReplyCount { get; set; }
    [JsonPropertyName("totalReceived")] public int TotalReceived { get; set; }
    /// <summary>Rate over received mail minus automated senders.</summary>
    [JsonPropertyName("actualRate")] public double ActualRate { get; set; }
    [JsonPropertyName("actualTotal")] public int ActualTotal { get; set; }
    [JsonPropertyName("automatedCount")] public int AutomatedCount { get; set; }
    /// <summary>Rate over person-to-person mail (automated and self-sent left out).</summary>
    [JsonPropertyName("commRate")] public double CommRate { get; set; }
    [JsonPropertyName("commTotal")] public int CommTotal { get; set; }
    [JsonPropertyName("selfReceivedCount")] public int SelfReceivedCount { get; set; }
}

/// <summary>
/// Count is stored on its own, and nothing in this class ties it to the combined length of the
/// three lists.
/// </summary>
public sealed class UnansweredData
{
    [JsonPropertyName("count")] public int Count { get; set; }
    [JsonPropertyName("aiSuggested")] public List<UnansweredItem> AiSuggested { get; set; } = [];
    [JsonPropertyName("burning")] public List<UnansweredItem> Burning { get; set; } = [];
    [JsonPropertyName("others")] public List<UnansweredItem> Others { get; set; } = [];

    public sealed class UnansweredItem
    {
        [JsonPropertyName("subject")] public string Subject { get; set; } = string.Empty;
        [JsonPropertyName("from")] public string From { get; set; } = string.Empty;
        /// <summary>
        /// A whole-day number stored when the section is written; it does not change as time passes
        /// after that.
        /// </summary>
        [JsonPropertyName("daysAgo")] public int DaysAgo { get; set; }
    }
}

public sealed class AwaitingReplyData
{
    [JsonPropertyName("count")] public int Count { get; set; }
    [JsonPropertyName("items")] public List<AwaitingItem> Items { get; set; } = [];

    public sealed class AwaitingItem
    {
        [JsonPropertyName("subject")] public string Subject { get; set; } = string.Empty;
        [JsonPropertyName("to")] public string To { get; set; } = string.Empty;
        /// <summary>
        /// SentAt is a DateTime, which System.Text.Json writes as an ISO 8601 string; DaysAgo is
        /// kept alongside it as a separate stored number.
        /// </summary>
        [JsonPropertyName("sentAt")] public DateTime SentAt { get; set; }
        [JsonPropertyName("daysAgo")] public int DaysAgo { get; set; }
    }
}

public sealed class ContactListData
{
    [JsonPropertyName("contacts")] public List<ContactItem> Contacts { get; set; } = [];

    public sealed class ContactItem
    {
        [JsonPropertyName("name")] public string? Name { get; set; }
        [JsonPropertyName("email")] public string Email { get; set; } = string.Empty;
        [JsonPropertyName("count")] public int Count { get; set; }
    }
}

/// <summary>
/// Per contact, Inbound, Outbound and Total are separate stored values; Total is not derived from
/// the other two here.
/// </summary>
public sealed class CollaboratorData
{
    [JsonPropertyName("contacts")] public List<CollaboratorItem> Contacts { get; set; } = [];

    public sealed class CollaboratorItem
    {
        [JsonPropertyName("name")] public string? Name { get; set; }
        [JsonPropertyName("email")] public string Email { get; set; } = string.Empty;
        [JsonPropertyName("inbound")] public int Inbound { get; set; }
        [JsonPropertyName("outbound")] public int Outbound { get; set; }
        [JsonPropertyName("total")] public int Total { get; set; }
    }
}

/// <summary>
/// Two lists of contacts with the same item shape, one for each direction.
/// </summary>
public sealed class OneWayRelationshipData
{
    /// <summary>Contacts who write to the account and never get mail back.</summary>
    [JsonPropertyName("receiveOnly")] public List<ContactSummary> ReceiveOnly { get; set; } = [];
    /// <summary>Contacts the account writes to and never hears from.</summary>
    [JsonPropertyName("sendOnly")] public List<ContactSummary> SendOnly { get; set; } = [];

    public sealed class ContactSummary
    {
        [JsonPropertyName("name")] public string? Name { get; set; }
        [JsonPropertyName("email")] public string Email { get; set; } = string.Empty;
        [JsonPropertyName("count")] public int Count { get; set; }
    }
}

/// <summary>
/// Left unsealed so ReplyIntensityData can inherit this exact shape and the same wire names.
/// </summary>
public class RelationshipTrendData
{
    [JsonPropertyName("contacts")] public List<TrendItem> Contacts { get; set; } = [];

    public sealed class TrendItem
    {
        [JsonPropertyName("name")] public string? Name { get; set; }
        [JsonPropertyName("email")] public string Email { get; set; } = string.Empty;
        [JsonPropertyName("currentCount")] public int CurrentCount { get; set; }
        [JsonPropertyName("prevCount")] public int PrevCount { get; set; }
        /// <summary>"increasing", "decreasing" or "stable".</summary>
        [JsonPropertyName("trend")] public string Trend { get; set; } = "stable";
    }
}

/// <summary>The older reply-intensity payload: the per-contact trend only (see MailActivityTrendData), in the
/// relationship-trend shape.</summary>
public sealed class ReplyIntensityData : RelationshipTrendData;

/// <summary>
/// Each entry gives the traffic for one domain in each direction, its total, and a contact count.
/// </summary>
public sealed class DomainAnalysisData
{
    [JsonPropertyName("domains")] public List<DomainItem> Domains { get; set; } = [];

    public sealed class DomainItem
    {
        [JsonPropertyName("domain")] public string Domain { get; set; } = string.Empty;
        [JsonPropertyName("inbound")] public int Inbound { get; set; }
        [JsonPropertyName("outbound")] public int Outbound { get; set; }
        [JsonPropertyName("total")] public int Total { get; set; }
        [JsonPropertyName("contactCount")] public int ContactCount { get; set; }
    }
}

/// <summary>
/// One entry per account with its received and sent counts; it does not hold the previous-period or
/// delta fields that VolumeData has.
/// </summary>
public sealed class AccountStatsData
{
    [JsonPropertyName("accounts")] public List<AccountItem> Accounts { get; set; } = [];

    public sealed class AccountItem
    {
        [JsonPropertyName("email")] public string Email { get; set; } = string.Empty;
        [JsonPropertyName("received")] public int Received { get; set; }
        [JsonPropertyName("sent")] public int Sent { get; set; }
    }
}

public sealed class ThreadDepthData
{
    /// <summary>
    /// Avg is a double so a fractional mean is kept, while Max is a whole count. LongestSubject is
    /// nullable and may be absent.
    /// </summary>
    [JsonPropertyName("avg")] public double Avg { get; set; }
    [JsonPropertyName("max")] public int Max { get; set; }
    [JsonPropertyName("longestSubject")] public string? LongestSubject { get; set; }
}

/// <summary>
/// An overall count plus a list of named per-category counts.
/// </summary>
public sealed class FlagStatsData
{
    [JsonPropertyName("count")] public int Count { get; set; }
    [JsonPropertyName("byCategory")] public List<CategoryCount> ByCategory { get; set; } = [];

    public sealed class CategoryCount
    {
        [JsonPropertyName("name")] public string Name { get; set; } = string.Empty;
        [JsonPropertyName("count")] public int Count { get; set; }
    }
}

/// <summary>
/// Two plain counters for forwarded mail, one for each direction.
/// </summary>
public sealed class ForwardStatsData
{
    [JsonPropertyName("sent")] public int Sent { get; set; }
    [JsonPropertyName("received")] public int Received { get; set; }
}

/// <summary>
/// Each recommendation carries a member list, a reason text, an optional related subject and a
/// count.
/// </summary>
public sealed class NetworkGroupRecommendationData
{
    [JsonPropertyName("recommendations")] public List<GroupRecommendation> Recommendations { get; set; } = [];

    public sealed class GroupRecommendation
    {
        [JsonPropertyName("members")] public List<GroupMember> Members { get; set; } = [];
        [JsonPropertyName("reason")] public string Reason { get; set; } = string.Empty;
        [JsonPropertyName("relatedSubject")] public string? RelatedSubject { get; set; }
        [JsonPropertyName("count")] public int Count { get; set; }
    }
}

/// <summary>
/// Items give category names with their shares of the period's mail.
/// </summary>
public sealed class CategoryBreakdownData
{
    [JsonPropertyName("items")] public List<CategoryItem> Items { get; set; } = [];

    public sealed class CategoryItem
    {
        [JsonPropertyName("name")] public string Name { get; set; } = string.Empty;
        /// <summary>Share of the period's mail (0..1).</summary>
        [JsonPropertyName("ratio")] public double Ratio { get; set; }
    }
}
