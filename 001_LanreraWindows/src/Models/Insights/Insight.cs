/*
 * Plain data classes that System.Text.Json fills from insight payloads; each property is bound to
 * a camelCase JSON key by JsonPropertyName, and none of the types holds logic. Lists start empty,
 * required strings start as string.Empty and some nested objects start as new instances, so a key
 * missing from the payload leaves a usable value rather than null; an explicit JSON null still
 * overwrites those initializers. Nullable int? and double? properties keep an absent or null key
 * as null, while plain int, double and DateTime fall back to 0 or DateTime.MinValue.
 * RecipientGroup, RecipientPair and GroupMember are shared by the inbound, outbound and forwarding
 * payloads.
 */
using System.Text.Json.Serialization;

namespace Lanrera.Windows.Models.Insights;

// ─ 新規コンタクト候補 ───────────────────────────────────────────────────────

public sealed class NewContactsData
{
    /// <summary>
    /// Received and Sent are separate lists of one item type; each starts empty, so callers can
    /// enumerate either without a null check when its key is absent.
    /// </summary>
    [JsonPropertyName("received")]
    public List<NewContactItem> Received { get; set; } = [];

    [JsonPropertyName("sent")]
    public List<NewContactItem> Sent { get; set; } = [];

    /// <summary>
    /// Nested, so outside code names it NewContactsData.NewContactItem; the other inner item
    /// classes below follow the same pattern.
    /// </summary>
    public sealed class NewContactItem
    {
        /// <summary>
        /// Email falls back to string.Empty when absent while Name stays null, so code that shows a
        /// label can test Name for null and fall back to Email.
        /// </summary>
        [JsonPropertyName("email")]
        public string Email { get; set; } = string.Empty;

        [JsonPropertyName("name")]
        public string? Name { get; set; }

        /// <summary>
        /// A non-nullable DateTime: an absent key leaves DateTime.MinValue and a JSON null makes
        /// deserialization throw, so the payload must send a date string here.
        /// </summary>
        [JsonPropertyName("firstSeenAt")]
        public DateTime FirstSeenAt { get; set; }

        [JsonPropertyName("firstSubject")]
        public string? FirstSubject { get; set; }
    }
}

// ─ メール返信速度 ────────────────────────────────────────────────────────────

public sealed class ResponseTimeData
{
    /// <summary>
    /// The averages are double? so that a missing or null value stays null instead of reading as 0
    /// minutes; a display must check HasValue before formatting.
    /// </summary>
    [JsonPropertyName("avgMinutes")]
    public double? AvgMinutes { get; set; }

    [JsonPropertyName("afterReadAvgMinutes")]
    public double? AfterReadAvgMinutes { get; set; }

    /// <summary>
    /// Unlike Distribution, this bucket set is nullable with no initializer, so it is null when the
    /// key is absent and must be null-checked before its buckets are read.
    /// </summary>
    [JsonPropertyName("afterReadDistribution")]
    public DistributionBuckets? AfterReadDistribution { get; set; }

    /// <summary>
    /// Initialized with new(), so an absent key yields four zero buckets rather than null; an
    /// explicit JSON null still replaces it with null.
    /// </summary>
    [JsonPropertyName("distribution")]
    public DistributionBuckets Distribution { get; set; } = new();

    [JsonPropertyName("replyAvgMinutes")]
    public double? ReplyAvgMinutes { get; set; }

    [JsonPropertyName("forwardAvgMinutes")]
    public double? ForwardAvgMinutes { get; set; }

    [JsonPropertyName("newMailAvgMinutes")]
    public double? NewMailAvgMinutes { get; set; }

    /// <summary>
    /// Counts are int? like the averages, so a missing count can be told apart from a real zero.
    /// </summary>
    [JsonPropertyName("replyCount")]
    public int? ReplyCount { get; set; }

    [JsonPropertyName("forwardCount")]
    public int? ForwardCount { get; set; }

    [JsonPropertyName("newMailCount")]
    public int? NewMailCount { get; set; }

    /// <summary>
    /// Four double buckets with no initializers, each 0 when its key is absent; nothing here
    /// requires them to sum to any total.
    /// </summary>
    public sealed class DistributionBuckets
    {
        [JsonPropertyName("within1h")]
        public double Within1h { get; set; }

        [JsonPropertyName("within4h")]
        public double Within4h { get; set; }

        [JsonPropertyName("within24h")]
        public double Within24h { get; set; }

        [JsonPropertyName("over24h")]
        public double Over24h { get; set; }
    }
}

// ─ 受信メール時間帯 ─────────────────────────────────────────────────────────

public sealed class TimePatternData
{
    /// <summary>
    /// Starts empty and no length is enforced, so code that indexes it by position must check Count
    /// first.
    /// </summary>
    [JsonPropertyName("hourDistribution")]
    public List<int> HourDistribution { get; set; } = [];

    /// <summary>
    /// Plain int, so an absent key reads as 0 and cannot be told apart from a sent value of 0.
    /// </summary>
    [JsonPropertyName("topReceivedHour")]
    public int TopReceivedHour { get; set; }

    /// <summary>
    /// TopReceivedDay and WeekdayCount.Day are both free strings; nothing ties them to a fixed set,
    /// so matching one against the other relies on the payload using the same spelling.
    /// </summary>
    [JsonPropertyName("topReceivedDay")]
    public string TopReceivedDay { get; set; } = string.Empty;

    [JsonPropertyName("weekdayDistribution")]
    public List<WeekdayCount> WeekdayDistribution { get; set; } = [];

    public sealed class WeekdayCount
    {
        [JsonPropertyName("day")]
        public string Day { get; set; } = string.Empty;

        [JsonPropertyName("count")]
        public int Count { get; set; }
    }
}

// ─ 深夜帯メール比率 ─────────────────────────────────────────────────────────

public sealed class AfterHoursData
{
    /// <summary>
    /// Totals, counts and their received and sent splits are plain ints, so each absent key becomes
    /// 0 and nothing checks that the parts add up to the totals.
    /// </summary>
    [JsonPropertyName("total")]
    public int Total { get; set; }

    [JsonPropertyName("totalReceived")]
    public int TotalReceived { get; set; }

    [JsonPropertyName("totalSent")]
    public int TotalSent { get; set; }

    [JsonPropertyName("count")]
    public int Count { get; set; }

    [JsonPropertyName("countReceived")]
    public int CountReceived { get; set; }

    [JsonPropertyName("countSent")]
    public int CountSent { get; set; }

    /// <summary>
    /// Ratio arrives ready-made rather than being computed from Count and Total, so a Total of 0
    /// never causes a division in this class.
    /// </summary>
    [JsonPropertyName("ratio")]
    public double Ratio { get; set; }

    /// <summary>
    /// The app-read fields are nullable, so when the payload leaves them out they stay null and can
    /// be shown as missing rather than as 0.
    /// </summary>
    [JsonPropertyName("appReadAfterHours")]
    public int? AppReadAfterHours { get; set; }

    [JsonPropertyName("appReadRatio")]
    public double? AppReadRatio { get; set; }
}

// ─ 月単位メール利用量トレンド ───────────────────────────────────────────────

public sealed class MailActivityTrendData
{
    /// <summary>
    /// This class mixes plain int counts, which read 0 when absent, with int? counts such as
    /// ForwardCount, which stay null; callers must handle the two kinds differently.
    /// </summary>
    [JsonPropertyName("totalSent")]
    public int TotalSent { get; set; }

    [JsonPropertyName("replyCount")]
    public int ReplyCount { get; set; }

    [JsonPropertyName("newMailCount")]
    public int NewMailCount { get; set; }

    [JsonPropertyName("forwardCount")]
    public int? ForwardCount { get; set; }

    /// <summary>
    /// PrevTotalSent sits beside TotalSent but no change is computed here; a caller deriving it
    /// would get, for example, 12 now and 8 before as +4.
    /// </summary>
    [JsonPropertyName("prevTotalSent")]
    public int PrevTotalSent { get; set; }

    [JsonPropertyName("toExistingCount")]
    public int ToExistingCount { get; set; }

    [JsonPropertyName("toNewContactCount")]
    public int ToNewContactCount { get; set; }

    [JsonPropertyName("communicationCount")]
    public int? CommunicationCount { get; set; }

    [JsonPropertyName("selfSendCount")]
    public int? SelfSendCount { get; set; }

    [JsonPropertyName("selfSendAccountCount")]
    public int? SelfSendAccountCount { get; set; }

    [JsonPropertyName("commReplyCount")]
    public int? CommReplyCount { get; set; }

    [JsonPropertyName("commForwardCount")]
    public int? CommForwardCount { get; set; }

    /// <summary>
    /// Per-contact rows; each row's IsNewContact reads false when its key is absent.
    /// </summary>
    [JsonPropertyName("contacts")]
    public List<ContactTrend> Contacts { get; set; } = [];

    [JsonPropertyName("totalReceived")]
    public int? TotalReceived { get; set; }

    [JsonPropertyName("automatedCount")]
    public int? AutomatedCount { get; set; }

    [JsonPropertyName("humanCount")]
    public int? HumanCount { get; set; }

    public sealed class ContactTrend
    {
        [JsonPropertyName("email")]
        public string Email { get; set; } = string.Empty;

        [JsonPropertyName("name")]
        public string? Name { get; set; }

        [JsonPropertyName("replyCount")]
        public int ReplyCount { get; set; }

        [JsonPropertyName("newMailCount")]
        public int NewMailCount { get; set; }

        [JsonPropertyName("isNewContact")]
        public bool IsNewContact { get; set; }
    }
}

// ─ リマインダー件数 ──────────────────────────────────────────────────────────

public sealed class ReminderStatsData
{
    /// <summary>
    /// The only property is a nullable CalendarAnalysisData, so a payload without a calendar key
    /// still deserializes and leaves Calendar null.
    /// </summary>
    [JsonPropertyName("calendar")]
    public CalendarAnalysisData? Calendar { get; set; }
}

// ─ カレンダー分析 ────────────────────────────────────────────────────────────

public sealed class CalendarAnalysisData
{
    /// <summary>
    /// Every count in this class is a plain int that reads 0 when absent; only ByCalendar is a
    /// reference, starting as an empty list.
    /// </summary>
    [JsonPropertyName("totalAll")]
    public int TotalAll { get; set; }

    [JsonPropertyName("totalAuto")]
    public int TotalAuto { get; set; }

    [JsonPropertyName("totalRegistered")]
    public int TotalRegistered { get; set; }

    [JsonPropertyName("periodAll")]
    public int PeriodAll { get; set; }

    [JsonPropertyName("periodAuto")]
    public int PeriodAuto { get; set; }

    [JsonPropertyName("periodRegistered")]
    public int PeriodRegistered { get; set; }

    /// <summary>
    /// The three created/start combinations are separate counts from the payload; this class does
    /// not derive them from the period or total fields.
    /// </summary>
    [JsonPropertyName("createdInStartIn")]
    public int CreatedInStartIn { get; set; }

    [JsonPropertyName("createdInStartOut")]
    public int CreatedInStartOut { get; set; }

    [JsonPropertyName("createdOutStartIn")]
    public int CreatedOutStartIn { get; set; }

    [JsonPropertyName("aiSuggestedCount")]
    public int AiSuggestedCount { get; set; }

    [JsonPropertyName("aiCompletedCount")]
    public int AiCompletedCount { get; set; }

    [JsonPropertyName("byCalendar")]
    public List<CalendarCount> ByCalendar { get; set; } = [];

    /// <summary>
    /// Name and Account default to string.Empty, so a row with missing keys still has non-null
    /// strings, and IsAuto reads false when absent.
    /// </summary>
    public sealed class CalendarCount
    {
        [JsonPropertyName("name")]
        public string Name { get; set; } = string.Empty;

        [JsonPropertyName("account")]
        public string Account { get; set; } = string.Empty;

        [JsonPropertyName("count")]
        public int Count { get; set; }

        [JsonPropertyName("isAuto")]
        public bool IsAuto { get; set; }
    }
}

// ─ 月次比較データ ────────────────────────────────────────────────────────────

public sealed class MonthOverMonthData
{
    /// <summary>
    /// Both sides start as new PeriodComparison instances, so Current and Prev read 0 when a side
    /// is missing.
    /// </summary>
    [JsonPropertyName("received")]
    public PeriodComparison Received { get; set; } = new();

    [JsonPropertyName("sent")]
    public PeriodComparison Sent { get; set; } = new();

    public sealed class PeriodComparison
    {
        [JsonPropertyName("current")]
        public int Current { get; set; }

        [JsonPropertyName("prev")]
        public int Prev { get; set; }

        /// <summary>
        /// Delta is not computed from Current and Prev here; being double?, it stays null when
        /// omitted or sent as null, letting a display show no change figure instead of 0.
        /// </summary>
        [JsonPropertyName("delta")]
        public double? Delta { get; set; }
    }
}

// ─ 送信レシピエントグループ分析 ──────────────────────────────────────────────

public sealed class RecipientGroupOutboundData
{
    [JsonPropertyName("totalSent")]
    public int TotalSent { get; set; }

    /// <summary>
    /// The ratio and average are delivered as doubles; nothing here recalculates
    /// MultiRecipientRatio from MultiRecipientCount and TotalSent.
    /// </summary>
    [JsonPropertyName("multiRecipientCount")]
    public int MultiRecipientCount { get; set; }

    [JsonPropertyName("multiRecipientRatio")]
    public double MultiRecipientRatio { get; set; }

    [JsonPropertyName("avgRecipients")]
    public double AvgRecipients { get; set; }

    [JsonPropertyName("ccUsageCount")]
    public int CcUsageCount { get; set; }

    [JsonPropertyName("bccUsageCount")]
    public int BccUsageCount { get; set; }

    /// <summary>
    /// TopGroups and TopPairs use the shared RecipientGroup and RecipientPair types, which the
    /// inbound class below also uses.
    /// </summary>
    [JsonPropertyName("topGroups")]
    public List<RecipientGroup> TopGroups { get; set; } = [];

    [JsonPropertyName("topPairs")]
    public List<RecipientPair> TopPairs { get; set; } = [];
}

// ─ 受信送信元グループ分析 ────────────────────────────────────────────────────

public sealed class RecipientGroupInboundData
{
    /// <summary>
    /// Shaped like the outbound class but without the average or CC and BCC counts, and with an
    /// added KnownContactGroups list.
    /// </summary>
    [JsonPropertyName("totalReceived")]
    public int TotalReceived { get; set; }

    [JsonPropertyName("multiRecipientCount")]
    public int MultiRecipientCount { get; set; }

    [JsonPropertyName("multiRecipientRatio")]
    public double MultiRecipientRatio { get; set; }

    [JsonPropertyName("topGroups")]
    public List<RecipientGroup> TopGroups { get; set; } = [];

    [JsonPropertyName("topPairs")]
    public List<RecipientPair> TopPairs { get; set; } = [];

    /// <summary>
    /// Same element type as TopGroups; each RecipientGroup also carries its own IsKnownGroup flag,
    /// and this class does not check that the two agree.
    /// </summary>
    [JsonPropertyName("knownContactGroups")]
    public List<RecipientGroup> KnownContactGroups { get; set; } = [];
}

// ─ 送信者集合 ────────────────────────────────────────────────────────────────

public sealed class RecipientGroup
{
    /// <summary>
    /// Members starts empty and no minimum size is enforced, so a group with zero members
    /// deserializes without error.
    /// </summary>
    [JsonPropertyName("members")]
    public List<GroupMember> Members { get; set; } = [];

    [JsonPropertyName("emailCount")]
    public int EmailCount { get; set; }

    [JsonPropertyName("isKnownGroup")]
    public bool IsKnownGroup { get; set; }
}

// ─ ペア ──────────────────────────────────────────────────────────────────────

public sealed class RecipientPair
{
    /// <summary>
    /// Both members start as new GroupMember instances, so a pair missing one side still gives a
    /// non-null member whose Email is string.Empty.
    /// </summary>
    [JsonPropertyName("member1")]
    public GroupMember Member1 { get; set; } = new();

    [JsonPropertyName("member2")]
    public GroupMember Member2 { get; set; } = new();

    [JsonPropertyName("emailCount")]
    public int EmailCount { get; set; }
}

// ─ 送信転送の共有宛先 ────────────────────────────────────────────────────────

public sealed class RecipientGroupSharedData
{
    /// <summary>
    /// Totals are plain ints while the four lists start empty, so a payload with none of these keys
    /// gives zero totals and empty lists.
    /// </summary>
    [JsonPropertyName("totalForwardedSent")]
    public int TotalForwardedSent { get; set; }

    [JsonPropertyName("totalForwardedReceived")]
    public int TotalForwardedReceived { get; set; }

    [JsonPropertyName("topForwarders")]
    public List<ForwardContactSummary> TopForwarders { get; set; } = [];

    [JsonPropertyName("topForwardTargets")]
    public List<ForwardContactSummary> TopForwardTargets { get; set; } = [];

    /// <summary>
    /// SentItems and ReceivedItems share ForwardShareItem, which has no direction field; an item's
    /// side is known only from the list holding it.
    /// </summary>
    [JsonPropertyName("sentItems")]
    public List<ForwardShareItem> SentItems { get; set; } = [];

    [JsonPropertyName("receivedItems")]
    public List<ForwardShareItem> ReceivedItems { get; set; } = [];
}

// ─ 共有事例 ──────────────────────────────────────────────────────────────────

public sealed class ForwardShareItem
{
    [JsonPropertyName("subject")]
    public string Subject { get; set; } = string.Empty;

    /// <summary>
    /// The sender, forwarder and account fields are nullable strings while Subject falls back to
    /// string.Empty, so a display must handle each of them being null.
    /// </summary>
    [JsonPropertyName("originalSenderName")]
    public string? OriginalSenderName { get; set; }

    [JsonPropertyName("originalSenderEmail")]
    public string? OriginalSenderEmail { get; set; }

    [JsonPropertyName("forwarderName")]
    public string? ForwarderName { get; set; }

    [JsonPropertyName("forwarderEmail")]
    public string? ForwarderEmail { get; set; }

    [JsonPropertyName("accountEmail")]
    public string? AccountEmail { get; set; }

    [JsonPropertyName("recipients")]
    public List<GroupMember> Recipients { get; set; } = [];

    /// <summary>
    /// Non-nullable DateTime, so an absent key gives DateTime.MinValue and a JSON null fails
    /// deserialization.
    /// </summary>
    [JsonPropertyName("timestamp")]
    public DateTime Timestamp { get; set; }
}

// ─ よく見るが読んでないメルマガ ────────────────────────────────────────────

public sealed class UnreadNewsletterData
{
    [JsonPropertyName("items")]
    public List<NewsletterItem> Items { get; set; } = [];

    public sealed class NewsletterItem
    {
        [JsonPropertyName("senderEmail")]
        public string SenderEmail { get; set; } = string.Empty;

        [JsonPropertyName("senderName")]
        public string? SenderName { get; set; }

        [JsonPropertyName("totalReceived")]
        public int TotalReceived { get; set; }

        [JsonPropertyName("totalUnread")]
        public int TotalUnread { get; set; }

        /// <summary>
        /// UnreadRatio is delivered as a double and not derived from TotalUnread and TotalReceived
        /// here, so nothing keeps the three consistent.
        /// </summary>
        [JsonPropertyName("unreadRatio")]
        public double UnreadRatio { get; set; }
    }
}

// ─ 最も長く続いてるスレッド ─────────────────────────────────────────────────

public sealed class LongestThreadsData
{
    [JsonPropertyName("threads")]
    public List<ThreadItem> Threads { get; set; } = [];

    public sealed class ThreadItem
    {
        [JsonPropertyName("subject")]
        public string Subject { get; set; } = string.Empty;

        [JsonPropertyName("messageCount")]
        public int MessageCount { get; set; }

        /// <summary>
        /// Participants are plain strings, unlike the GroupMember lists elsewhere, so no separate
        /// name and email exist per participant.
        /// </summary>
        [JsonPropertyName("participants")]
        public List<string> Participants { get; set; } = [];

        /// <summary>
        /// Same rules as Timestamp: an absent key reads as DateTime.MinValue and a JSON null
        /// throws.
        /// </summary>
        [JsonPropertyName("lastActivityAt")]
        public DateTime LastActivityAt { get; set; }
    }
}

// ─ 集合のメンバー・転送相手 ────────────────────────────────────────────────

public sealed class GroupMember
{
    /// <summary>
    /// A member with neither key present ends up with a null Name and an empty Email.
    /// </summary>
    [JsonPropertyName("name")]
    public string? Name { get; set; }

    [JsonPropertyName("email")]
    public string Email { get; set; } = string.Empty;
}

/// <summary>
/// Carries GroupMember's two fields plus Count, but does not derive from GroupMember, so neither
/// type can be passed where the other is expected; an absent Count reads as 0.
/// </summary>
public sealed class ForwardContactSummary
{
    [JsonPropertyName("name")]
    public string? Name { get; set; }

    [JsonPropertyName("email")]
    public string Email { get; set; } = string.Empty;

    [JsonPropertyName("count")]
    public int Count { get; set; }
}
