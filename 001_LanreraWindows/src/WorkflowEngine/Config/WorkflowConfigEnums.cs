/*
 * Configuration enums for workflow nodes, covering API requests, attachments, calendar, data
 * sheets, files, filters, mail editing and queries, recipients, scheduling, watermarks, web
 * crawling and documents. Enums tagged with [JsonConverter] are read and written through their
 * named wire converter. The others follow whatever serializer options are in use; if those options
 * write numbers, reordering members would change what stored configs mean.
 */
using System.Text.Json.Serialization;

namespace Lanrera.Windows.WorkflowEngine.Config;

/// <summary>
/// Two app-specific members follow None and four common HTTP authorization schemes.
/// </summary>
[JsonConverter(typeof(ApiAuthTypeWireConverter))]
public enum ApiAuthType
{
    None, BearerToken, BasicAuth, ApiKey, OAuth2, LanreraSession, LanreraMailAccess,
}

public enum ApiBodyType
{
    None, Json, FormData, FormUrlEncoded, Raw, Binary,
}

public enum ApiDataType
{
    String, Number, Boolean, Array, Object,
}

public enum ApiFormDataType
{
    Text, File,
}

/// <summary>
/// Covers seven HTTP verbs; TRACE and CONNECT are not among them.
/// </summary>
[JsonConverter(typeof(ApiHttpMethodWireConverter))]
public enum ApiHttpMethod
{
    Get, Post, Put, Patch, Delete, Head, Options,
}

/// <summary>
/// Chooses whether every attachment passes, only those within a size range, or those an AI judges.
/// </summary>
public enum AttachmentCondition
{
    All, SizeRange, AiJudge,
}

public enum AttachmentFilenameMode
{
    Pattern, AiSuggest,
}

/// <summary>
/// Off comes first, followed by Loose, Normal and Strict in rising strictness.
/// </summary>
public enum AttachmentFolderMergeSensitivity
{
    Off, Loose, Normal, Strict,
}

[JsonConverter(typeof(AttachmentFolderRuleWireConverter))]
public enum AttachmentFolderRule
{
    Flat, ByDate, BySender, BySenderAndDate, ByContent,
}

public enum CalendarActionType
{
    CreateEvent, BusyBasedSchedule, CheckAvailability,
}

/// <summary>
/// Decides which event survives a clash: both, the new one or the existing one.
/// </summary>
[JsonConverter(typeof(CalendarConflictPolicyWireConverter))]
public enum CalendarConflictPolicy
{
    KeepBoth, KeepNew, KeepExisting,
}

[JsonConverter(typeof(CalendarProviderWireConverter))]
public enum CalendarProvider
{
    Apple, Google, Outlook, CalDav,
}

public enum ComposeMailMode
{
    Ai, Manual,
}

/// <summary>
/// Eight sheet operations, spanning save, read, update, row edits, and CSV import and export.
/// </summary>
[JsonConverter(typeof(DataSheetActionWireConverter))]
public enum DataSheetAction
{
    SaveToSheet, ReadFromSheet, UpdateSheet, Create, AddRow, UpdateRow, ImportCsv, ExportCsv,
}

public enum DataSheetColumnType
{
    Text, Email, Status, Number, Date, Url,
}

public enum DataSheetMode
{
    Read, Write,
}

[JsonConverter(typeof(DataSheetNodeRoleWireConverter))]
public enum DataSheetNodeRole
{
    Standard, Loop, Binding,
}

public enum DataSheetReadScope
{
    All, Filtered, Latest,
}

[JsonConverter(typeof(DataSheetWriteModeWireConverter))]
public enum DataSheetWriteMode
{
    AddRow, UpdateField,
}

public enum FileActionType
{
    Copy, Move, Rename, Delete, CreateDir, ListDir,
}

public enum FileLoadMode
{
    ReadOnly, LoadIntoWorkflow, ReadAndTransform,
}

public enum FileSearchDir
{
    Desktop, Documents, Downloads, Home, Custom,
}

public enum FileSelectMode
{
    Single, Multi,
}

/// <summary>
/// Each line groups operators by the kind of test: text matching, then numeric and boolean
/// comparisons, then date and range tests.
/// </summary>
public enum FilterCondition
{
    Contains, NotContains, Equals, NotEquals, StartsWith, EndsWith, Regex,
    GreaterThan, LessThan, GreaterOrEqual, LessOrEqual, IsTrue, IsFalse,
    Before, After, Between, WithinDays,
}

/// <summary>
/// The outcomes taken when a mail fails a filter; FilterPassAction lists the outcomes for a pass.
/// </summary>
public enum FilterFailAction
{
    Stop, SkipToEnd, MarkRead, Archive,
}

[JsonConverter(typeof(FilterFieldWireConverter))]
public enum FilterField
{
    Subject, Body, SenderEmail, SenderName, SenderDomain, RecipientEmail, CcEmail,
    HasAttachment, AttachmentName, MailDate, ThreadCount, IsReply, IsForward,
}

public enum FilterLogicOperator
{
    And, Or,
}

[JsonConverter(typeof(FilterModeWireConverter))]
public enum FilterMode
{
    If, For,
}

[JsonConverter(typeof(FilterPassActionWireConverter))]
public enum FilterPassAction
{
    ContinueFlow, MarkImportant,
}

/// <summary>
/// Filtering by AI judgment, by explicit rules, or by both combined.
/// </summary>
public enum FilterType
{
    Ai, Rules, Hybrid,
}

[JsonConverter(typeof(MailEditActionTypeWireConverter))]
public enum MailEditActionType
{
    MarkRead, MarkUnread, Archive, Unarchive, MoveToTrash, MarkImportant, MarkSpam,
}

public enum MailEditBodyMode
{
    Watermark, AiRework,
}

public enum MailEditMode
{
    Classify, Edit,
}

public enum MailQueryCollectMode
{
    Full, Incremental,
}

/// <summary>
/// A query range is set as recent days, an explicit date range, or a year and month.
/// </summary>
[JsonConverter(typeof(MailQueryRangeModeWireConverter))]
public enum MailQueryRangeMode
{
    RecentDays, DateRange, YearMonth,
}

/// <summary>
/// Tracked mail states run from Pending through Replied, with Bounced and NoResponse as the other
/// ends.
/// </summary>
[JsonConverter(typeof(MailTrackingStatusWireConverter))]
public enum MailTrackingStatus
{
    Pending, Sent, Delivered, Opened, Replied, Bounced, NoResponse,
}

/// <summary>
/// Trend reports pair a time bucket with a grouping dimension and a metric.
/// </summary>
public enum MailTrendBucket
{
    Day, Week, Month,
}

public enum MailTrendDimension
{
    Total, Sender, Domain,
}

[JsonConverter(typeof(MailTrendMetricWireConverter))]
public enum MailTrendMetric
{
    Count, UnreadRate, AttachRate,
}

/// <summary>
/// EachArrival continues on every incoming input, while WaitAll holds until all inputs arrive.
/// </summary>
public enum MergeMode
{
    EachArrival, WaitAll,
}

[JsonConverter(typeof(RecipientOutputFormatWireConverter))]
public enum RecipientOutputFormat
{
    EmailOnly, NameAndEmail, Full, Organized,
}

public enum RecipientPriorityCriteria
{
    Relevance, Frequency, Recency, Importance,
}

public enum RecipientSuggestionMode
{
    Standalone, Compose,
}

public enum RecipientSuggestionType
{
    Smart, History, Context, Hybrid,
}

/// <summary>
/// Calendar-aligned periods, rolling windows of 7 to 90 days, or everything.
/// </summary>
[JsonConverter(typeof(ScheduleReportRangeWireConverter))]
public enum ScheduleReportRange
{
    ThisWeek, ThisMonth, ThisQuarter, Last7Days, Last14Days, Last30Days, Last90Days, All,
}

public enum SchedulerMode
{
    WaitForMail, WaitForCondition,
}

public enum WatermarkPosition
{
    Prepend, Append,
}

/// <summary>
/// Preset watermark texts; WatermarkPosition decides whether they are prepended or appended.
/// </summary>
public enum WatermarkPreset
{
    Source, AutoProcessed, Timestamp, Confidential, ForwardNotice,
}

/// <summary>
/// Crawl one URL, several URLs, a search, or a file download; WebCrawlOutputMode then picks
/// document or database output.
/// </summary>
[JsonConverter(typeof(WebCrawlModeWireConverter))]
public enum WebCrawlMode
{
    SingleUrl, MultipleUrls, Search, DownloadFile,
}

[JsonConverter(typeof(WebCrawlOutputModeWireConverter))]
public enum WebCrawlOutputMode
{
    Document, Database,
}

[JsonConverter(typeof(WebExtractModeWireConverter))]
public enum WebExtractMode
{
    FullText, CssSelector, AiExtract, Links, Attachments,
}

[JsonConverter(typeof(WebSearchDownloadFilterWireConverter))]
public enum WebSearchDownloadFilter
{
    All, Pdf, Images, Documents, Archives,
}

/// <summary>
/// Carries no wire converter, unlike WorkflowDocumentType below.
/// </summary>
public enum WorkflowDocumentExportFormat
{
    Markdown, Txt, Pdf, Docx,
}

[JsonConverter(typeof(WorkflowDocumentTypeWireConverter))]
public enum WorkflowDocumentType
{
    Report, TaskStatus, File,
}
