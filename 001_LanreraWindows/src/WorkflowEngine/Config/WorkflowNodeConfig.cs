/*
 * Holds the settings of one workflow node as a flat set of nullable properties, grouped by node
 * kind. A group is meant to be filled only when the node is of that kind. Several properties carry
 * fixed JSON names so that keys spelled with "URL" or "AI" bind to them under System.Text.Json.
 * The only logic turns a chosen schedule frequency into daemon fields: either a cron expression or
 * a minute interval, plus a day list. DaemonFieldsFor does that mapping. ApplySchedule writes the
 * trigger fields and the derived fields together. DeriveScheduleDaemonFieldsIfNeeded fills the
 * derived fields only when neither a cron expression nor a positive interval is already present.
 * DocumentSection is a small title/hint pair with a generated id, used for document scaffolds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace Lanrera.Windows.WorkflowEngine.Config;

/// <summary>
/// Strongly-typed config POCO for a single workflow node.
/// Union of all node type configs; irrelevant fields for a given type stay null.
/// </summary>
public sealed class WorkflowNodeConfig
{
    // ── Common ──────────────────────────────────────────
    public int? NodeTimeout { get; set; }              // seconds

    // ── AgentReply / ReadFilter ───────────────────────
    public bool? EnableMultiturn { get; set; }         // for multi-turn conversations
    public List<string>? TargetEmails { get; set; }
    public string? TargetOrganizationId { get; set; }
    public List<string>? TargetOrganizationIds { get; set; }
    public string? AiInboxCategory { get; set; }

    public List<string>? AiInboxCategories { get; set; }

    // ── AttachmentReply ──
    public bool? TriggerAttachMode { get; set; }

    // ── CalendarEvent ─────────────────────────
    public string? CalendarId { get; set; }
    public string? EventTemplate { get; set; }
    public CalendarProvider? CalendarProvider { get; set; }
    public CalendarConflictPolicy? CalendarConflictPolicy { get; set; }
    public CalendarActionType? CalendarActionType { get; set; }
    public List<string>? CalendarSelectedCalendars { get; set; }
    public string? CalendarCreateTargetCalendar { get; set; }
    public bool? CalendarBusyBasedSchedule { get; set; }
    public List<string>? CalendarBusynessReferenceCalendars { get; set; }
    public string? CalendarEventTitle { get; set; }
    public string? CalendarEventLocation { get; set; }
    public string? CalendarEventDescription { get; set; }
    public bool? CalendarEventAllDay { get; set; }
    public int? CalendarEventDuration { get; set; }     // minutes
    public string? CalendarAiPrompt { get; set; }
    public bool? CalendarAutoExtract { get; set; }
    public bool? CalendarAllowModifyExisting { get; set; }
    public List<string>? CalendarModifyReferenceCalendars { get; set; }
    public List<int>? CalendarTriggerLeadMinutes { get; set; }
    public string? AiPrompt { get; set; }

    // ── Filter ─────────────────────────
    public string? FilterCondition { get; set; }
    public FilterType? FilterType { get; set; }
    public string? FilterAiPrompt { get; set; }
    public List<FilterRule>? FilterRules { get; set; }
    public FilterLogicOperator? FilterLogicOperator { get; set; }
    public FilterPassAction? FilterOnPassAction { get; set; }
    public FilterFailAction? FilterOnFailAction { get; set; }
    public FilterMode? FilterMode { get; set; }
    public Lanrera.Windows.WorkflowEngine.Core.FilterRepeatKind? FilterRepeatKind { get; set; }
    public int? FilterLoopCount { get; set; }
    public int? FilterMaxIterations { get; set; }

    // ── Email ──────────────────────────────────────────
    public List<string>? RecipientEmails { get; set; }
    public List<string>? AgentWrittenRecipients { get; set; }
    public string? EmailSubjectTemplate { get; set; }
    public string? EmailBodyTemplate { get; set; }

    public string? DraftAccountEmail { get; set; }

    public ComposeMailMode? ComposeMailMode { get; set; }

    public string? ProposalButtonName { get; set; }

    public string? ProposalButtonColor { get; set; }

    // ── API Request ──────────────────────────────────────
    public ApiHttpMethod? ApiMethod { get; set; }                    // GET | POST | PUT | PATCH | DELETE
    /// <summary>
    /// The attribute fixes the JSON key as exactly "apiURL", whatever naming policy applies to the
    /// other properties, so payloads using that spelling bind to ApiUrl.
    /// </summary>
    [JsonPropertyName("apiURL")]
    public string? ApiUrl { get; set; }
    public List<ApiHeader>? ApiHeaders { get; set; }
    public List<ApiQueryParam>? ApiQueryParams { get; set; }
    public ApiBodyType? ApiBodyType { get; set; }
    public string? ApiBodyRaw { get; set; }
    public List<ApiFormDataItem>? ApiBodyFormData { get; set; }
    public int? ApiTimeout { get; set; }
    public bool? ApiAllowPrivateNetwork { get; set; }
    public List<ApiResponseMapping>? ApiResponseParsing { get; set; }
    public ApiAuthType? ApiAuthType { get; set; }                    // "none" | "bearer" | "basic" | "oauth2"
    public string? ApiAuthToken { get; set; }                        // bearer-section-specific
    public string? ApiAuthUsername { get; set; }                     // basic-section-specific
    public string? ApiAuthPassword { get; set; }                     // basic-section-specific
    /// <summary>
    /// The four OAuth2 properties below pin their keys the same way, so the "oauth2" prefix and the
    /// "URL" spelling stay exactly as written in JSON.
    /// </summary>
    [JsonPropertyName("oauth2TokenURL")]
    public string? OAuth2TokenUrl { get; set; }                      // oauth2-section-specific
    [JsonPropertyName("oauth2ClientId")]
    public string? OAuth2ClientId { get; set; }                      // oauth2-section-specific
    [JsonPropertyName("oauth2ClientSecret")]
    public string? OAuth2ClientSecret { get; set; }                  // oauth2-section-specific
    [JsonPropertyName("oauth2RefreshToken")]
    public string? OAuth2RefreshToken { get; set; }                  // oauth2-section-specific

    // ── Save Attachment ──────────────────────────────────
    public FileSearchDir? AttachmentSaveDir { get; set; }
    public string? AttachmentCustomPath { get; set; }
    public List<string>? AttachmentExtFilter { get; set; }
    public string? AttachmentNamePattern { get; set; }
    public AttachmentFolderRule? AttachmentAutoFolder { get; set; }
    public bool? AttachmentOverwrite { get; set; }
    public AttachmentCondition? AttachmentCondition { get; set; }
    public int? AttachmentMinSize { get; set; }
    public int? AttachmentMaxSize { get; set; }
    public string? AttachmentFilenameKeyword { get; set; }
    /// <summary>
    /// As with the URL keys, keys containing "AI" are pinned to exact casing here and in the file,
    /// document, mail-edit and web-crawl groups further down.
    /// </summary>
    [JsonPropertyName("attachmentAIJudge")]
    public bool? AttachmentAiJudge { get; set; }
    [JsonPropertyName("attachmentAIPrompt")]
    public string? AttachmentAiPrompt { get; set; }
    public bool? AttachmentIncludeInline { get; set; }
    public bool? AttachmentDownloadLinks { get; set; }
    public bool? AttachmentContentClassify { get; set; }
    public AttachmentFolderMergeSensitivity? AttachmentFolderMergeSensitivity { get; set; }
    public AttachmentFilenameMode? AttachmentFilenameMode { get; set; }

    // ── File Operation ───────────────────────────────────
    public FileActionType? FileAction { get; set; }
    public string? FilePath { get; set; }
    public string? FileDestination { get; set; }
    public string? FileContent { get; set; }
    public string? FileSearchQuery { get; set; }
    public FileLoadMode? FileLoadMode { get; set; }
    public List<FileSearchDir>? FileSearchDirs { get; set; }
    [JsonPropertyName("fileAIEnabled")]
    public bool? FileAiEnabled { get; set; }
    [JsonPropertyName("fileAIPrompt")]
    public string? FileAiPrompt { get; set; }
    public FileSelectMode? FileSelectMode { get; set; }
    public List<Lanrera.Windows.WorkflowEngine.Core.FileTypeGroup>? FileTypeGroups { get; set; }
    public bool? FileUseMailContext { get; set; }

    // ── Mail Edit (editing-mode union) ─────────────────────────────────────
    public List<MailEditAction>? MailEditActions { get; set; }
    public List<MailEditLabel>? MailEditLabels { get; set; }
    public MailEditMode? MailEditMode { get; set; }
    public string? MailEditWatermarkText { get; set; }
    public WatermarkPosition? MailEditWatermarkPosition { get; set; }
    public Dictionary<string, string>? MailEditInsertTokens { get; set; }
    public MailEditBodyMode? MailEditBodyMode { get; set; }
    [JsonPropertyName("mailEditAIPrompt")]
    public string? MailEditAiPrompt { get; set; }

    // ── Remote Alarm ─────────────────────────────────────
    public string? AlarmTitle { get; set; }
    public string? AlarmBody { get; set; }

    // ── Fixed trigger ─────────────────
    /// <summary>"daily" | "weekly" | "hourly" | "everyMinutes".</summary>
    public string? TriggerScheduleFrequency { get; set; }
    /// <summary>
    /// DeriveScheduleDaemonFieldsIfNeeded treats a null hour as 9 and clamps any other value into
    /// 0–23, so 25 becomes 23 and -3 becomes 0.
    /// </summary>
    public int? TriggerScheduleHour { get; set; }
    /// <summary>
    /// A null minute is treated as 0 there, and other values are clamped into 0–59 before building
    /// a cron string.
    /// </summary>
    public int? TriggerScheduleMinute { get; set; }

    /// <summary>Raw cron expression (5 fields): "{min} {hour} * * {dow}".</summary>
    public string? ScheduleCronExpression { get; set; }

    /// <summary>Fixed interval in minutes (≥1).</summary>
    public int? ScheduleIntervalMinutes { get; set; }

    /// <summary>
    /// For "weekly" schedules this holds the de-duplicated, ascending day numbers that also appear
    /// as the cron's fifth field; for daily and hourly derivations it is set to null.
    /// </summary>
    public List<int>? ScheduleDaysOfWeek { get; set; }

    // ── Schedule (report) ───────────────────────
    public string? ScheduleAccountEmail { get; set; }
    public ScheduleReportRange? ScheduleReportRange { get; set; }

    // ── Scheduler ──────────────────────────────
    public SchedulerMode? SchedulerMode { get; set; }
    public string? SchedulerWaitCondition { get; set; }
    public string? SchedulerWaitSender { get; set; }
    public string? SchedulerWaitSubjectKeyword { get; set; }
    public int? SchedulerTimeoutMinutes { get; set; }

    // ── Recipient Suggestion ─────────────────────────────
    public RecipientSuggestionType? RecipientSuggestionType { get; set; }
    public string? RecipientSuggestionPrompt { get; set; }
    public int? RecipientSuggestionMaxCount { get; set; }
    public bool? RecipientSuggestionIncludeIndividuals { get; set; }
    public bool? RecipientSuggestionIncludeOrganizations { get; set; }
    public RecipientPriorityCriteria? RecipientSuggestionPriorityCriteria { get; set; }
    public RecipientOutputFormat? RecipientSuggestionOutputFormat { get; set; }
    public RecipientSuggestionMode? RecipientSuggestionMode { get; set; }

    // ── Data Sheet ──────────────────────────────────────
    public DataSheetAction? DataSheetAction { get; set; }
    public string? DataSheetId { get; set; }
    public string? DataSheetName { get; set; }
    public List<DataSheetColumn>? DataSheetColumns { get; set; }
    public Dictionary<string, string>? DataSheetRowData { get; set; }
    public DataSheetMode? DataSheetMode { get; set; }
    public DataSheetWriteMode? DataSheetWriteMode { get; set; }
    public List<DataSheetFieldMapping>? DataSheetFieldMappings { get; set; }
    public DataSheetReadScope? DataSheetReadScope { get; set; }
    public string? DataSheetReadFilterColumn { get; set; }
    public string? DataSheetReadFilterValue { get; set; }
    public int? DataSheetReadLatestCount { get; set; }
    public bool? DataSheetForEachRow { get; set; }
    public DataSheetNodeRole? DataSheetNodeRole { get; set; }
    public bool? DataSheetCreateNewSheet { get; set; }
    public string? DataSheetNewSheetName { get; set; }
    public List<DataSheetColumn>? DataSheetNewSheetColumns { get; set; }
    public string? DataSheetImportPath { get; set; }
    public bool? DataSheetWriteGenerate { get; set; }
    public string? DataSheetAiWritePrompt { get; set; }

    // ── Web Crawl ───────────────────────────────────────
    public WebCrawlMode? WebCrawlMode { get; set; }
    /// <summary>
    /// The three web-crawl URL properties are pinned to keys spelled with uppercase "URL".
    /// </summary>
    [JsonPropertyName("webCrawlURLs")]
    public List<string>? WebCrawlUrls { get; set; }
    [JsonPropertyName("webCrawlURLSheetId")]
    public string? WebCrawlUrlSheetId { get; set; }
    [JsonPropertyName("webCrawlURLColumnId")]
    public string? WebCrawlUrlColumnId { get; set; }
    public List<CrawlSelector>? WebCrawlSelectors { get; set; }
    public WebExtractMode? WebCrawlExtractMode { get; set; }
    [JsonPropertyName("webCrawlAIPrompt")]
    public string? WebCrawlAiPrompt { get; set; }
    public string? WebCrawlOutputSheetId { get; set; }
    public int? WebCrawlMonitorInterval { get; set; }
    public string? WebCrawlSearchQuery { get; set; }
    public int? WebCrawlMaxResults { get; set; }
    public bool? WebCrawlLatestOnly { get; set; }
    public WebSearchDownloadFilter? WebCrawlDownloadFilter { get; set; }
    public string? WebCrawlDownloadPath { get; set; }
    public bool? WebCrawlFollowRedirects { get; set; }
    public int? WebCrawlTimeout { get; set; }
    public string? WebCrawlUserAgent { get; set; }
    public int? WebCrawlCrawlDelay { get; set; }
    public int? WebCrawlMaxDepth { get; set; }
    public WebCrawlOutputMode? WebCrawlOutputMode { get; set; }
    public string? WebCrawlDocFormatPrompt { get; set; }
    public WorkflowDocumentType? WebCrawlDocType { get; set; }
    public string? WebCrawlDocTitle { get; set; }
    public string? WebCrawlDbSheetId { get; set; }
    public string? WebCrawlDbNewSheetName { get; set; }
    public List<WebCrawlColumnMapping>? WebCrawlDbColumnMappings { get; set; }

    // ── Mail Query ─────────────────────────────
    public int? MailQueryDays { get; set; }
    public int? MailQueryLimit { get; set; }
    public string? MailQuerySenderFilter { get; set; }
    public string? MailQueryKeyword { get; set; }
    public MailQueryRangeMode? MailQueryRangeMode { get; set; }
    public DateTime? MailQueryStartDate { get; set; }
    public DateTime? MailQueryEndDate { get; set; }
    public int? MailQueryYear { get; set; }
    public int? MailQueryMonth { get; set; }
    public MailQueryCollectMode? MailQueryCollectMode { get; set; }

    // ── Mail Aggregate ──────────────────────────────
    public MailTrendBucket? MailAggBucket { get; set; }
    public MailTrendDimension? MailAggDimension { get; set; }
    public MailTrendMetric? MailAggMetric { get; set; }
    public int? MailAggTopN { get; set; }

    // ── Generate Document ────────────────────────
    public WorkflowDocumentType? DocumentType { get; set; }
    public string? DocumentTitle { get; set; }
    public string? DocumentContentTemplate { get; set; }
    [JsonPropertyName("documentAIGenerate")]
    public bool? DocumentAiGenerate { get; set; }
    public bool? DocumentAiTitle { get; set; }
    [JsonPropertyName("documentAIPrompt")]
    public string? DocumentAiPrompt { get; set; }
    public string? DocumentSourceSheetId { get; set; }
    public bool? DocumentIncludeTimestamp { get; set; }
    public bool? DocumentPinned { get; set; }
    public string? DocumentExportPath { get; set; }
    public WorkflowDocumentExportFormat? DocumentExportFormat { get; set; }
    public List<DocumentSection>? DocumentSections { get; set; }  // template sections for content scaffold

    // ── Merge ──────────────────────────────────
    public MergeMode? MergeMode { get; set; }

    // ── Loop ──────────────────────────────────
    public List<FilterRule>? LoopConditionRules { get; set; }
    public int? LoopMaxIterations { get; set; }

    // ── Human Approval ──────────────────────────────────
    public Lanrera.Windows.WorkflowEngine.Core.HumanApprovalMode? ApprovalMode { get; set; }
    public string? ApprovalQuestion { get; set; }
    public List<string>? ApprovalChoices { get; set; }
    public int? ApprovalTimeoutHours { get; set; }

    /// <summary>
    /// Returns true only when it has just written the cron, interval and day fields. Example:
    /// frequency "daily", hour null, minute 30 gives h=9, m=30, cron "30 9 * * *", interval null
    /// and days null.
    /// </summary>
    public bool DeriveScheduleDaemonFieldsIfNeeded()
    {
        // An existing cron expression wins, and the fields are left untouched so a value set
        // elsewhere is never overwritten.
        if (!string.IsNullOrEmpty(ScheduleCronExpression)) return false;
        // The pattern is false for null, zero and negative values, so only a positive interval
        // counts as already derived.
        if (ScheduleIntervalMinutes is > 0) return false;
        // Without a frequency there is nothing to map, so the config stays as it was.
        if (string.IsNullOrEmpty(TriggerScheduleFrequency)) return false;
        // Hour and minute are clamped here because DaemonFieldsFor puts them into the cron string
        // unchecked.
        var h = Math.Max(0, Math.Min(23, TriggerScheduleHour ?? 9));
        var m = Math.Max(0, Math.Min(59, TriggerScheduleMinute ?? 0));
        // No everyMinutes count is passed, so "everyMinutes" (like any unknown frequency) yields
        // null here and the method returns false with nothing changed.
        if (DaemonFieldsFor(TriggerScheduleFrequency, h, m, ScheduleDaysOfWeek) is not { } fields)
            return false;
        var (cron, interval, dows) = fields;
        // All three fields are assigned together, so a weekly result replaces ScheduleDaysOfWeek
        // with its normalized list and a daily or hourly result clears it.
        ScheduleCronExpression = cron;
        ScheduleIntervalMinutes = interval;
        ScheduleDaysOfWeek = dows;
        return true;
    }

    /// <summary>
    /// Pure mapping with no side effects. On success exactly one of Cron or Interval is non-null;
    /// the result is null for an unmatched frequency. Matching is an exact, case-sensitive string
    /// comparison, so "Daily" falls to default.
    /// </summary>
    public static (string? Cron, int? Interval, List<int>? Days)? DaemonFieldsFor(
        string frequency, int hour, int minute,
        IEnumerable<int>? days, int? everyMinutes = null)
    {
        switch (frequency)
        {
            // The guard only matches when a count is supplied; otherwise no other case fits
            // "everyMinutes" and it reaches default. Zero or negative counts become 1, so 0 gives
            // an interval of 1.
            case "everyMinutes" when everyMinutes is { } n:
                return (null, Math.Max(1, n), null);
            case "hourly":
                // Hourly ignores hour and minute and is expressed as a fixed 60-minute interval
                // rather than a cron expression.
                return (null, 60, null);
            case "weekly":
                // Duplicates are dropped and the rest sorted, so [5, 1, 5] becomes [1, 5]; values
                // are not range-checked.
                var list = days?.Distinct().OrderBy(x => x).ToList();
                // A null or empty day set falls back to the single day 1, so a weekly schedule
                // always has at least one day.
                if (list is null || list.Count == 0) list = new() { 1 };
                // Example: minute 30, hour 8, days [1, 5] give "30 8 * * 1,5". The normalized list
                // is returned too, so the stored days match the cron text.
                return ($"{minute} {hour} * * {string.Join(",", list)}", null, list);
            case "daily":
                // Every day of the week at the given time; no day list is kept.
                return ($"{minute} {hour} * * *", null, null);
            default:
                return null;
        }
    }

    /// <summary>Writes the trigger schedule fields together with the derived cron / interval /
    /// days-of-week fields, so both always stay in sync.</summary>
    public bool ApplySchedule(string frequency, int hour, int minute, IEnumerable<int>? days, int? everyMinutes = null)
    {
        // The trigger fields are written first and stay set even when the frequency is not
        // recognized.
        TriggerScheduleFrequency = frequency;
        TriggerScheduleHour = hour;
        TriggerScheduleMinute = minute;
        // Unlike DeriveScheduleDaemonFieldsIfNeeded, this always overwrites the derived fields. It
        // passes the everyMinutes count through and does not clamp hour or minute.
        var fields = DaemonFieldsFor(frequency, hour, minute, days, everyMinutes);
        // On failure all three derived fields are cleared, so a cron left over from an earlier
        // frequency cannot outlive a switch to an unmapped one.
        if (fields is { } values)
            (ScheduleCronExpression, ScheduleIntervalMinutes, ScheduleDaysOfWeek) = values;
        else
            (ScheduleCronExpression, ScheduleIntervalMinutes, ScheduleDaysOfWeek) = (null, null, null);
        // The return value reports whether derivation succeeded; callers can use it to detect a
        // frequency that produced no daemon fields.
        return fields is not null;
    }
}

/// <summary>Template section spec for AI document content scaffolding.</summary>
public sealed class DocumentSection
{
    /// <summary>
    /// Each new instance gets a fresh GUID string; a value assigned afterwards replaces it.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string Title { get; set; } = string.Empty;
    public string? Hint { get; set; }
    public DocumentSection() { }
    /// <summary>
    /// Only Title and Hint come from the arguments; Id is still generated by its initializer.
    /// </summary>
    public DocumentSection(string title, string? hint = null) { Title = title; Hint = hint; }
}
