/*
 * Holds the deserialized JSON payload for automated-sender statistics: totals and ratios at the
 * top level, a per-inbox list, and a list of top senders. Each property is bound to its camelCase
 * key through JsonPropertyName.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Lanrera.Windows.Models.Insights;

public sealed class AutomatedSenderData
{
    [JsonPropertyName("totalReceived")]
    public int TotalReceived { get; set; }

    [JsonPropertyName("automatedCount")]
    public int AutomatedCount { get; set; }

    [JsonPropertyName("ratio")]
    public double Ratio { get; set; }

    [JsonPropertyName("humanCount")]
    public int HumanCount { get; set; }

    [JsonPropertyName("totalSent")]
    public int TotalSent { get; set; }

    [JsonPropertyName("humanReplyRate")]
    public double HumanReplyRate { get; set; }

    /// <summary>
    /// This has no initializer, so it stays null when the payload omits byInbox. TopAutoSenders, by
    /// contrast, starts as an empty list, so callers must check ByInbox before enumerating it.
    /// </summary>
    [JsonPropertyName("byInbox")]
    public List<InboxAutoRatio> ByInbox { get; set; }

    [JsonPropertyName("topAutoSenders")]
    public List<SenderItem> TopAutoSenders { get; set; } = [];

    public sealed class SenderItem
    {
        /// <summary>
        /// Name has no initializer and is null when its key is absent, while Email falls back to an
        /// empty string.
        /// </summary>
        [JsonPropertyName("name")]
        public string Name { get; set; }

        [JsonPropertyName("email")]
        public string Email { get; set; } = string.Empty;

        [JsonPropertyName("count")]
        public int Count { get; set; }
    }

    public sealed class InboxAutoRatio
    {
        [JsonPropertyName("inbox")]
        public string Inbox { get; set; } = string.Empty;

        [JsonPropertyName("total")]
        public int Total { get; set; }

        [JsonPropertyName("autoCount")]
        public int AutoCount { get; set; }

        [JsonPropertyName("ratio")]
        public double Ratio { get; set; }
    }
}
