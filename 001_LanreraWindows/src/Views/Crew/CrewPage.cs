/*
 * Models for the crew dashboard: filter chips, UI lookup tables, and the crew's persisted data
 * (monitoring rules, report schedule, generated documents). CrewMeta maps the crew enums to
 * localised names, icon keys and colour hex strings, and CrewFilterChip uses its document-type
 * colours for the active chip's background. All user-visible text goes through CrewLoc, which
 * forwards to AppCopy. Crew.CreateDefault builds a new crew from the other types' defaults, which
 * creates fresh rule and document lists plus a new schedule instance, so crews never share mutable
 * objects.
 */
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using Lanrera.Windows.Core;
using Lanrera.Windows.ViewModels;
using Lanrera.Windows.WorkflowEngine.Core;

namespace Lanrera.Windows.Views.Crew;

/// <summary>過濾膠囊;依目前的過濾條件更新啟用狀態與背景色。</summary>
public sealed partial class CrewFilterChip : ObservableObject
{
    /// <summary>
    /// Background for the chip whose Type is null when it is active; chips with a document type use
    /// that type's colour from CrewMeta instead.
    /// </summary>
    private const string CrewOrangeHex = "#FFA640";
    private const string InactiveTintHex = "#0A808080";

    [ObservableProperty] private bool _isActive;
    [ObservableProperty] private string _backgroundHex = InactiveTintHex;

    public CrewDocumentType? Type { get; }
    public string Label { get; }

    public CrewFilterChip(CrewDocumentType? type, string label)
    {
        Type = type;
        Label = label;
        // Runs with a null filter, so the chip with a null Type starts active and every typed chip
        // starts with the inactive tint.
        UpdateState(activeFilter: null, animate: false);
    }

    public void UpdateState(CrewDocumentType? activeFilter)
        => UpdateState(activeFilter, animate: true);

    public void UpdateState(CrewDocumentType? activeFilter, bool animate)
    {
        // A nullable comparison, so null equals null: the chip with no type is active exactly when
        // no filter is set.
        bool isActive = Type == activeFilter;
        // The active colour is computed for every chip, but BackgroundHex takes it only when the
        // chip is active.
        string targetBackgroundHex = Type is { } docType
            ? CrewMeta.DocumentTypeColor(docType)
            : CrewOrangeHex;

        IsActive = isActive;
        BackgroundHex = isActive ? targetBackgroundHex : InactiveTintHex;
    }
}
internal static class CrewLoc
{
    /// <summary>
    /// The single localisation entry point for this file; the params overload passes arguments for
    /// keys that hold format placeholders, such as the relative-time strings.
    /// </summary>
    public static string L(string key) => AppCopy.L(key);
    public static string L(string key, params object[] args) => AppCopy.L(key, args);
}

/// <summary>
/// 儀表板卡片的 UI 對應常數與顯示名稱。
/// </summary>
public static class CrewMeta
{
    /// <summary>
    /// Enum values without a case map to an empty name. The icon and colour lookups below fall back
    /// to the report icon and a neutral grey instead.
    /// </summary>
    public static string DocumentTypeDisplayName(CrewDocumentType t)
        => t switch
        {
            CrewDocumentType.Report => CrewLoc.L("crew.documentType.report"),
            CrewDocumentType.Draft => CrewLoc.L("crew.documentType.draft"),
            CrewDocumentType.Suggestion => CrewLoc.L("crew.documentType.suggestion"),
            CrewDocumentType.Collection => CrewLoc.L("crew.documentType.collection"),
            _ => ""
        };

    public static string DocumentTypeIconKey(CrewDocumentType t)
        => t switch
        {
            CrewDocumentType.Report => "CrewIcon.Doc",
            CrewDocumentType.Draft => "CrewIcon.Pencil",
            CrewDocumentType.Suggestion => "CrewIcon.Wand",
            CrewDocumentType.Collection => "CrewIcon.TrayDown",
            _ => "CrewIcon.Doc"
        };

    /// <summary>
    /// These hex strings are also used as the active background of CrewFilterChip, so changing one
    /// changes both the card and the chip colour.
    /// </summary>
    public static string DocumentTypeColor(CrewDocumentType t)
        => t switch
        {
            CrewDocumentType.Report => "#3B82F6",
            CrewDocumentType.Draft => "#F97316",
            CrewDocumentType.Suggestion => "#AF52DE",
            CrewDocumentType.Collection => "#4ECDC4",
            _ => "#8E8E93"
        };

    public static string AutomationLevelDisplayName(CrewAutomationLevel l)
        => l switch
        {
            CrewAutomationLevel.Observe => CrewLoc.L("crew.automationLevel.observe"),
            CrewAutomationLevel.Suggest => CrewLoc.L("crew.automationLevel.suggest"),
            CrewAutomationLevel.SemiAuto => CrewLoc.L("crew.automationLevel.semiAuto"),
            CrewAutomationLevel.FullAuto => CrewLoc.L("crew.automationLevel.fullAuto"),
            _ => ""
        };

    /// <summary>
    /// Longer explanatory text for each automation level; it uses the same fallback to an empty
    /// string as AutomationLevelDisplayName.
    /// </summary>
    public static string AutomationLevelDescription(CrewAutomationLevel l)
        => l switch
        {
            CrewAutomationLevel.Observe => CrewLoc.L("crew.automationLevel.desc.observe"),
            CrewAutomationLevel.Suggest => CrewLoc.L("crew.automationLevel.desc.suggest"),
            CrewAutomationLevel.SemiAuto => CrewLoc.L("crew.automationLevel.desc.semiAuto"),
            CrewAutomationLevel.FullAuto => CrewLoc.L("crew.automationLevel.desc.fullAuto"),
            _ => ""
        };

    public static string AutomationLevelIconKey(CrewAutomationLevel l)
        => l switch
        {
            CrewAutomationLevel.Observe => "CrewIcon.Eye",
            CrewAutomationLevel.Suggest => "CrewIcon.Lightbulb",
            CrewAutomationLevel.SemiAuto => "CrewIcon.Hand",
            CrewAutomationLevel.FullAuto => "CrewIcon.Bolt",
            _ => "CrewIcon.Eye"
        };

    public static string AutomationLevelColor(CrewAutomationLevel l)
        => l switch
        {
            CrewAutomationLevel.Observe => "#8E8E93",
            CrewAutomationLevel.Suggest => "#3B82F6",
            CrewAutomationLevel.SemiAuto => "#F97316",
            CrewAutomationLevel.FullAuto => "#34C759",
            _ => "#8E8E93"
        };

    public static string MailFilterTypeDisplayName(MailFilterType t)
        => t switch
        {
            MailFilterType.Sender => CrewLoc.L("wf.monitoring.filterType.sender"),
            MailFilterType.Subject => CrewLoc.L("wf.monitoring.filterType.subject"),
            MailFilterType.Keyword => CrewLoc.L("wf.monitoring.filterType.keyword"),
            MailFilterType.Domain => CrewLoc.L("wf.monitoring.filterType.domain"),
            MailFilterType.Label => CrewLoc.L("wf.monitoring.filterType.label"),
            _ => ""
        };

    public static string MonitoringActionDisplayName(MonitoringAction a)
        => a switch
        {
            MonitoringAction.CollectData => CrewLoc.L("wf.monitoring.action.collectData"),
            MonitoringAction.SuggestWorkflow => CrewLoc.L("wf.monitoring.action.suggestWorkflow"),
            MonitoringAction.AutoProcess => CrewLoc.L("wf.monitoring.action.autoProcess"),
            MonitoringAction.NotifyUser => CrewLoc.L("wf.monitoring.action.notifyUser"),
            _ => ""
        };

    /// <summary>
    /// Only three frequencies are mapped; any other value displays as an empty string.
    /// </summary>
    public static string ReportFrequencyDisplayName(ReportFrequency f)
        => f switch
        {
            ReportFrequency.Realtime => CrewLoc.L("wf.report.frequency.realtime"),
            ReportFrequency.Daily => CrewLoc.L("wf.report.frequency.daily"),
            ReportFrequency.Weekly => CrewLoc.L("wf.report.frequency.weekly"),
            _ => ""
        };
}

/// <summary>監控規則。</summary>
public sealed class MonitoringRule
{
    /// <summary>
    /// Each new instance gets a fresh Guid; CreateDefault assigns another one explicitly.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public MailFilterType FilterType { get; set; }
    public string FilterValue { get; set; } = "";
    public MonitoringAction Action { get; set; }
    public bool IsEnabled { get; set; } = true;

    /// <summary>預設規則（Sender 過濾、收集數據、啟用）。</summary>
    public static MonitoringRule CreateDefault()
        => new()
        {
            Id = Guid.NewGuid(),
            Name = CrewLoc.L("wf.monitoring.rule.newDefaultName"),
            FilterType = MailFilterType.Sender,
            FilterValue = "",
            Action = MonitoringAction.CollectData,
            IsEnabled = true
        };
}

/// <summary>系統報告排程。</summary>
public sealed class ReportSchedule
{
    public bool IsEnabled { get; set; } = true;
    public ReportFrequency Frequency { get; set; } = ReportFrequency.Daily;
    public int TimeHour { get; set; } = 9;
    public int TimeMinute { get; set; }

    /// <summary>
    /// Expression-bodied, so each access builds a new object; a crew that edits its schedule does
    /// not alter other crews or later defaults.
    /// </summary>
    public static ReportSchedule DefaultSchedule
        => new() { IsEnabled = true, Frequency = ReportFrequency.Daily, TimeHour = 9, TimeMinute = 0 };
}

/// <summary>
/// A document produced for a crew (report, draft, suggestion or collection), with read and pinned
/// flags and an optional related email address.
/// </summary>
public sealed class CrewDocument
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Title { get; set; } = "";
    public string Content { get; set; } = "";
    public CrewDocumentType Type { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.Now;
    public bool IsRead { get; set; }
    public bool IsPinned { get; set; }
    public string? RelatedEmail { get; set; }

    /// <summary>相對時間字串；序列化時忽略。</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string CreatedAtFormatted
    {
        // Buckets the age by thresholds checked in order: under 1 minute, under 60 minutes, under
        // 24 hours, under 7 days, then an absolute month-day date.
        get
        {
            // A CreatedAt in the future gives a negative difference, which falls into the first
            // branch and shows as "just now".
            TimeSpan diff = DateTime.Now - CreatedAt;
            if (diff.TotalMinutes < 1) return CrewLoc.L("wf.workflowDocument.justNow");
            // Counts are truncated by the int cast: 90 minutes fails the minutes test, has
            // TotalHours 1.5, and is shown as 1 hour ago.
            if (diff.TotalMinutes < 60) return CrewLoc.L("crew.time.minutesAgo", (int)diff.TotalMinutes);
            if (diff.TotalHours < 24) return CrewLoc.L("crew.time.hoursAgo", (int)diff.TotalHours);
            if (diff.TotalDays < 7) return CrewLoc.L("crew.time.daysAgo", (int)diff.TotalDays);

            string dayPattern = CrewLoc.L("crew.time.monthDayFormat");
            // An empty localised pattern, or one that still begins with the key prefix, is
            // replaced by "MMM d".
            if (string.IsNullOrEmpty(dayPattern) || dayPattern.StartsWith("crew.time.")) dayPattern = "MMM d";
            // A pattern that DateTime rejects throws FormatException, and the code then retries
            // with "MMM d" so the getter always returns a string.
            try { return CreatedAt.ToString(dayPattern, System.Globalization.CultureInfo.CurrentCulture); }
            catch (FormatException) { return CreatedAt.ToString("MMM d", System.Globalization.CultureInfo.CurrentCulture); }
        }
    }

    /// <summary>
    /// Builds a new list on each call: a pinned, unread report created now, an unread draft one
    /// hour old with a related address, and a read suggestion two hours old.
    /// </summary>
    public static List<CrewDocument> SampleDocuments() => new()
    {
        new CrewDocument
        {
            Id = Guid.NewGuid(),
            Title = CrewLoc.L("crew.sample.title.briefing"),
            Content = CrewLoc.L("crew.sample.body.briefing"),
            Type = CrewDocumentType.Report,
            CreatedAt = DateTime.Now,
            IsRead = false,
            IsPinned = true
        },
        new CrewDocument
        {
            Id = Guid.NewGuid(),
            Title = CrewLoc.L("crew.sample.title.draftReply"),
            Content = CrewLoc.L("crew.sample.body.draftReply"),
            Type = CrewDocumentType.Draft,
            CreatedAt = DateTime.Now.AddSeconds(-3600),
            IsRead = false,
            RelatedEmail = "team@company.example"
        },
        new CrewDocument
        {
            Id = Guid.NewGuid(),
            Title = CrewLoc.L("crew.sample.title.workflowSuggestion"),
            Content = CrewLoc.L("crew.sample.body.workflowSuggestion"),
            Type = CrewDocumentType.Suggestion,
            CreatedAt = DateTime.Now.AddSeconds(-7200),
            IsRead = true
        }
    };
}

/// <summary>
/// A crew's full persisted state: its automation level, the accounts and rules it monitors, its
/// report schedule, its drafting preferences, its documents, and running counters.
/// </summary>
public sealed class Crew
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public DateTime CreatedAt { get; set; } = DateTime.Now;
    public CrewAutomationLevel AutomationLevel { get; set; } = CrewAutomationLevel.Suggest;

    /// <summary>
    /// Defaults to false, both here and in CreateDefault, so a new crew stays inactive until it is
    /// enabled.
    /// </summary>
    public bool IsEnabled { get; set; }
    public List<WorkflowMonitoredAccount> MonitoredAccounts { get; set; } = new();
    public List<MonitoringRule> MonitoringRules { get; set; } = new();
    public ReportSchedule ReportSchedule { get; set; } = ReportSchedule.DefaultSchedule;
    public WorkflowDraftingPreferences DraftingPreferences { get; set; } =
        WorkflowDraftingPreferences.CreateDefault(CrewLoc.L);
    /// <summary>
    /// Empty when constructed directly; only CreateDefault seeds the sample documents.
    /// </summary>
    public List<CrewDocument> Documents { get; set; } = new();
    public int ProcessedMailCount { get; set; }
    public int SuggestedWorkflowCount { get; set; }
    public int ApprovedTaskCount { get; set; }

    /// <summary>
    /// Uses the localised default name when name is null; an empty string is kept as given. Every
    /// collection and the schedule are new instances for each call.
    /// </summary>
    public static Crew CreateDefault(string? name = null) => new()
    {
        Id = Guid.NewGuid(),
        Name = name ?? CrewLoc.L("crew.defaultName"),
        Description = "",
        IsEnabled = false,
        CreatedAt = DateTime.Now,
        AutomationLevel = CrewAutomationLevel.Suggest,
        MonitoredAccounts = new List<WorkflowMonitoredAccount>(),
        MonitoringRules = new List<MonitoringRule>(),
        ReportSchedule = ReportSchedule.DefaultSchedule,
        DraftingPreferences = WorkflowDraftingPreferences.CreateDefault(CrewLoc.L),
        Documents = CrewDocument.SampleDocuments(),
        ProcessedMailCount = 0,
        SuggestedWorkflowCount = 0,
        ApprovedTaskCount = 0
    };
}
