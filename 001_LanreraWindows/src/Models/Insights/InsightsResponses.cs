/*
 * Declares the deserialization targets for several insight payloads, one top-level class per
 * payload with nested classes for its sub-objects. System.Text.Json maps each property through its
 * JsonPropertyName key, so renaming a C# property leaves the wire format unchanged, while editing
 * a key string stops that field from binding. A key missing from the JSON leaves the property at
 * its initializer: 0 for numbers, an empty string or list where one is assigned, and null for
 * objects and lists left uninitialized. WorkflowActivityData reuses the nested WorkflowSummary
 * from AgentChatActivityData, so both payloads share one workflow shape.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Lanrera.Windows.Models.Insights;

/// <summary>
/// Counts of received messages split by how they became read, plus overall rates and an optional
/// summary of best and worst read rates.
/// </summary>
public sealed class ReadStatusData
{
    [JsonPropertyName("appReadCount")]
    public int AppReadCount { get; set; }

    [JsonPropertyName("systemMarkedReadCount")]
    public int SystemMarkedReadCount { get; set; }

    [JsonPropertyName("externalReadCount")]
    public int ExternalReadCount { get; set; }

    [JsonPropertyName("unreadCount")]
    public int UnreadCount { get; set; }

    [JsonPropertyName("totalReceived")]
    public int TotalReceived { get; set; }

    [JsonPropertyName("systemMarkedReadRate")]
    public double SystemMarkedReadRate { get; set; }

    [JsonPropertyName("overallReadRate")]
    public double OverallReadRate { get; set; }

    /// <summary>
    /// Summary has no initializer and stays null when the key is absent, so code that reads its
    /// best and worst items must check it first.
    /// </summary>
    [JsonPropertyName("summary")]
    public ReadRateSummary Summary { get; set; }

    /// <summary>
    /// Each Best/Worst entry is an AxisItem that is left null if its key is missing, while the rate
    /// and count fields here default to 0.
    /// </summary>
    public sealed class ReadRateSummary
    {
        [JsonPropertyName("bestCategory")]
        public AxisItem BestCategory { get; set; }

        [JsonPropertyName("worstCategory")]
        public AxisItem WorstCategory { get; set; }

        [JsonPropertyName("bestWeekday")]
        public AxisItem BestWeekday { get; set; }

        [JsonPropertyName("worstWeekday")]
        public AxisItem WorstWeekday { get; set; }

        [JsonPropertyName("bestHourBlock")]
        public AxisItem BestHourBlock { get; set; }

        [JsonPropertyName("worstHourBlock")]
        public AxisItem WorstHourBlock { get; set; }

        [JsonPropertyName("autoReadRate")]
        public double AutoReadRate { get; set; }

        [JsonPropertyName("humanReadRate")]
        public double HumanReadRate { get; set; }

        [JsonPropertyName("autoCount")]
        public int AutoCount { get; set; }

        [JsonPropertyName("humanCount")]
        public int HumanCount { get; set; }
    }

    /// <summary>
    /// One labelled point on an axis; Label defaults to an empty string and ReadRate and Count to 0
    /// when absent.
    /// </summary>
    public sealed class AxisItem
    {
        [JsonPropertyName("label")]
        public string Label { get; set; } = string.Empty;

        [JsonPropertyName("readRate")]
        public double ReadRate { get; set; }

        [JsonPropertyName("count")]
        public int Count { get; set; }
    }
}

public sealed class AgentChatActivityData
{
    [JsonPropertyName("sessionCount")]
    public int SessionCount { get; set; }

    [JsonPropertyName("avgDurationMs")]
    public int AvgDurationMs { get; set; }

    [JsonPropertyName("avgMessageCount")]
    public int AvgMessageCount { get; set; }

    [JsonPropertyName("workflowsCreated")]
    public int WorkflowsCreated { get; set; }

    [JsonPropertyName("archivedCount")]
    public int ArchivedCount { get; set; }

    /// <summary>
    /// EnabledWorkflows has no initializer and is null when omitted, whereas TopTools below starts
    /// as an empty list.
    /// </summary>
    [JsonPropertyName("enabledWorkflows")]
    public List<WorkflowSummary> EnabledWorkflows { get; set; }

    /// <summary>
    /// The nullable counters from here on report null for a missing key or an explicit JSON null,
    /// so they can be told apart from a reported zero; the plain int fields above read 0 in both
    /// cases.
    /// </summary>
    [JsonPropertyName("chatsCreated")]
    public int? ChatsCreated { get; set; }

    [JsonPropertyName("chatsDeleted")]
    public int? ChatsDeleted { get; set; }

    [JsonPropertyName("avgSessionsPerChat")]
    public double? AvgSessionsPerChat { get; set; }

    [JsonPropertyName("topTools")]
    public List<ToolUsage> TopTools { get; set; } = [];

    public sealed class ToolUsage
    {
        [JsonPropertyName("name")]
        public string Name { get; set; } = string.Empty;

        [JsonPropertyName("count")]
        public int Count { get; set; }
    }

    public sealed class WorkflowSummary
    {
        [JsonPropertyName("id")]
        public string Id { get; set; } = string.Empty;

        [JsonPropertyName("name")]
        public string Name { get; set; } = string.Empty;

        /// <summary>
        /// Description and CreatedVia are the only nullable strings in this class; the other
        /// strings default to empty when absent.
        /// </summary>
        [JsonPropertyName("description")]
        public string? Description { get; set; }

        [JsonPropertyName("nodeCount")]
        public int NodeCount { get; set; }

        [JsonPropertyName("monitoredAccountCount")]
        public int MonitoredAccountCount { get; set; }

        [JsonPropertyName("automationLevel")]
        public string AutomationLevel { get; set; } = string.Empty;

        [JsonPropertyName("triggerKind")]
        public string TriggerKind { get; set; } = string.Empty;

        [JsonPropertyName("executionCount")]
        public int ExecutionCount { get; set; }

        [JsonPropertyName("successCount")]
        public int SuccessCount { get; set; }

        [JsonPropertyName("failureCount")]
        public int FailureCount { get; set; }

        /// <summary>
        /// CreatedAt and the three flags below are nullable, so null means the payload gave no
        /// value or an explicit null, not false or a default date.
        /// </summary>
        [JsonPropertyName("createdAt")]
        public DateTime? CreatedAt { get; set; }

        [JsonPropertyName("wasEnabledInPeriod")]
        public bool? WasEnabledInPeriod { get; set; }

        [JsonPropertyName("wasCreatedInPeriod")]
        public bool? WasCreatedInPeriod { get; set; }

        [JsonPropertyName("isCurrentlyEnabled")]
        public bool? IsCurrentlyEnabled { get; set; }

        [JsonPropertyName("createdVia")]
        public string? CreatedVia { get; set; }
    }
}

/// <summary>
/// Counts of created and active workflows, each also split into ByChat and ByManual figures. The
/// list is typed as AgentChatActivityData.WorkflowSummary, so any change to that nested class
/// alters this payload too.
/// </summary>
public sealed class WorkflowActivityData
{
    [JsonPropertyName("createdCount")]
    public int CreatedCount { get; set; }

    [JsonPropertyName("createdByChat")]
    public int CreatedByChat { get; set; }

    [JsonPropertyName("createdByManual")]
    public int CreatedByManual { get; set; }

    [JsonPropertyName("activeCount")]
    public int ActiveCount { get; set; }

    [JsonPropertyName("activeByChat")]
    public int ActiveByChat { get; set; }

    [JsonPropertyName("activeByManual")]
    public int ActiveByManual { get; set; }

    [JsonPropertyName("workflows")]
    public List<AgentChatActivityData.WorkflowSummary> Workflows { get; set; } = [];
}

public sealed class WorkflowDependencyData
{
    [JsonPropertyName("workflowOnlyCount")]
    public int WorkflowOnlyCount { get; set; }

    [JsonPropertyName("totalProcessed")]
    public int TotalProcessed { get; set; }

    [JsonPropertyName("ratio")]
    public double Ratio { get; set; }

    /// <summary>
    /// Breakdown and SendSummary have no initializers and stay null when their keys are absent.
    /// </summary>
    [JsonPropertyName("breakdown")]
    public List<ActionBreakdown> Breakdown { get; set; }

    [JsonPropertyName("sendSummary")]
    public SendSummaryData SendSummary { get; set; }

    /// <summary>
    /// Holds per-action-type counts split into user, workflow and unattributed figures. Total is
    /// read as sent and is not computed from the other three here.
    /// </summary>
    public sealed class ActionBreakdown
    {
        [JsonPropertyName("actionType")]
        public string ActionType { get; set; } = string.Empty;

        [JsonPropertyName("userCount")]
        public int UserCount { get; set; }

        [JsonPropertyName("workflowCount")]
        public int WorkflowCount { get; set; }

        [JsonPropertyName("unattributedCount")]
        public int UnattributedCount { get; set; }

        [JsonPropertyName("total")]
        public int Total { get; set; }
    }

    public sealed class SendSummaryData
    {
        [JsonPropertyName("userCount")]
        public int UserCount { get; set; }

        [JsonPropertyName("workflowCount")]
        public int WorkflowCount { get; set; }

        [JsonPropertyName("workflowRatio")]
        public double WorkflowRatio { get; set; }
    }
}

public sealed class ReadTimePatternData
{
    /// <summary>
    /// Both pattern objects start as new instances, so they are non-null unless the JSON carries an
    /// explicit null; Latency has no initializer and can be null.
    /// </summary>
    [JsonPropertyName("appReadPattern")]
    public TimePatternSummary AppReadPattern { get; set; } = new();

    [JsonPropertyName("systemMarkedPattern")]
    public TimePatternSummary SystemMarkedPattern { get; set; } = new();

    [JsonPropertyName("latency")]
    public LatencySummary Latency { get; set; }

    public sealed class TimePatternSummary
    {
        /// <summary>
        /// BusiestHour is a plain int and reads 0 when absent, which cannot be told apart from a
        /// reported value of 0.
        /// </summary>
        [JsonPropertyName("busiestHour")]
        public int BusiestHour { get; set; }

        [JsonPropertyName("busiestDay")]
        public string BusiestDay { get; set; } = string.Empty;

        [JsonPropertyName("count")]
        public int Count { get; set; }
    }

    /// <summary>
    /// The four bucket fields are separate doubles, and nothing here ties them to each other or to
    /// TotalMeasured.
    /// </summary>
    public sealed class LatencySummary
    {
        [JsonPropertyName("avgMinutes")]
        public double AvgMinutes { get; set; }

        [JsonPropertyName("within1h")]
        public double Within1h { get; set; }

        [JsonPropertyName("within4h")]
        public double Within4h { get; set; }

        [JsonPropertyName("within24h")]
        public double Within24h { get; set; }

        [JsonPropertyName("over24h")]
        public double Over24h { get; set; }

        [JsonPropertyName("totalMeasured")]
        public int TotalMeasured { get; set; }
    }
}

/// <summary>
/// This class and AIForwardSuggestionData have the same keys and types but are distinct classes, so
/// one cannot be assigned to the other. A shape change meant for both must be made in each.
/// </summary>
public sealed class AIReplySuggestionData
{
    [JsonPropertyName("totalReceived")]
    public int TotalReceived { get; set; }

    [JsonPropertyName("aiAnalyzedCount")]
    public int AiAnalyzedCount { get; set; }

    [JsonPropertyName("suggestedCount")]
    public int SuggestedCount { get; set; }

    [JsonPropertyName("suggestedRate")]
    public double SuggestedRate { get; set; }

    [JsonPropertyName("completedCount")]
    public int CompletedCount { get; set; }

    [JsonPropertyName("completedRate")]
    public double CompletedRate { get; set; }

    [JsonPropertyName("pendingCount")]
    public int PendingCount { get; set; }
}

public sealed class AIForwardSuggestionData
{
    [JsonPropertyName("totalReceived")]
    public int TotalReceived { get; set; }

    [JsonPropertyName("aiAnalyzedCount")]
    public int AiAnalyzedCount { get; set; }

    [JsonPropertyName("suggestedCount")]
    public int SuggestedCount { get; set; }

    [JsonPropertyName("suggestedRate")]
    public double SuggestedRate { get; set; }

    [JsonPropertyName("completedCount")]
    public int CompletedCount { get; set; }

    [JsonPropertyName("completedRate")]
    public double CompletedRate { get; set; }

    [JsonPropertyName("pendingCount")]
    public int PendingCount { get; set; }
}

/// <summary>
/// Burning counts and rates as plain numeric fields, each 0 when its key is missing; no relation
/// among them is enforced here.
/// </summary>
public sealed class BurningAnalysisData
{
    [JsonPropertyName("totalReceived")]
    public int TotalReceived { get; set; }

    [JsonPropertyName("aiAnalyzedCount")]
    public int AiAnalyzedCount { get; set; }

    [JsonPropertyName("burningCount")]
    public int BurningCount { get; set; }

    [JsonPropertyName("burningRate")]
    public double BurningRate { get; set; }

    [JsonPropertyName("burningReadCount")]
    public int BurningReadCount { get; set; }

    [JsonPropertyName("burningReadRate")]
    public double BurningReadRate { get; set; }

    [JsonPropertyName("burningUnreadCount")]
    public int BurningUnreadCount { get; set; }
}
