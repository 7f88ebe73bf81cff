/*
 * Converts the workflow engine's configuration enums to and from fixed JSON strings.
 * PinnedEnumJsonConverter builds a case-insensitive lookup from each member's pinned wire string,
 * its C# name and that name in snake_case, plus optional legacy aliases. It writes the pinned
 * string, and on an unrecognised read it returns a default or throws. The sealed subclasses only
 * supply those tables. MailEditActionListWireConverter and UnknownAsNullEnumConverter reuse
 * TryReadWire to drop unrecognised values with a warning instead of defaulting.
 * WorkflowWireUnknownDrop picks those dropping converters for three target types and shortens
 * logged values.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Lanrera.Windows.WorkflowEngine.Core;

namespace Lanrera.Windows.WorkflowEngine.Config;

/// <summary>
/// 이름 기반 wire 만 아는 고정 enum 직렬화.
/// <para>
/// 쓰기는 지정된 wire 문자열(없으면 enum 값명), 읽기는 wire·C# 식별자·snake 형태와 추가 별칭을
/// 대소문자 구분 없이 받는다. 미상 wire/비문자열 토큰은 <see cref="_fallback"/>
/// (지정이 없으면 첫 write 키)로 읽거나, 설정에 따라 JsonException 을 던진다.
/// </para>
/// </summary>
public abstract class PinnedEnumJsonConverter<T> : JsonConverter<T> where T : struct, Enum
{
    /// <summary>
    /// Used only by Write; a value missing from it is written with its ToString text.
    /// </summary>
    private readonly IReadOnlyDictionary<T, string> _write;
    /// <summary>
    /// Built once in the constructor and only read afterwards. Later assignments overwrite earlier
    /// ones, so when two members produce the same key ignoring case, the member processed later
    /// wins.
    /// </summary>
    private readonly Dictionary<string, T> _read;
    private readonly T _fallback;
    private readonly bool _throwOnUnknown;

    /// <param name="write">enum → wire 문자열(쓰기).</param>
    /// <param name="extraReadAliases">읽기만 추가로 받아들일 레거시 문자열.</param>
    /// <param name="fallback">미상 wire/비문자열 토큰의 기본값(null→첫 write 키).</param>
    /// <param name="throwOnUnknown">true 면 미상 읽기 시 JsonException.</param>
    protected PinnedEnumJsonConverter(IReadOnlyDictionary<T, string> write, IReadOnlyDictionary<string, T>? extraReadAliases = null, T? fallback = null, bool throwOnUnknown = false)
    {
        _write = write;
        _throwOnUnknown = throwOnUnknown;
        // With no explicit fallback this takes the first key enumerated from write; an empty write
        // table makes First throw, so every table needs at least one entry.
        _fallback = fallback ?? write.Keys.First();
        _read = new Dictionary<string, T>(StringComparer.OrdinalIgnoreCase);
        // Registers up to three keys per member. FilterField.RecipientEmail gives "recipient",
        // "RecipientEmail" and "recipient_email". For SenderEmail the wire and the snake form are
        // both "sender_email", so it gives only two.
        foreach (var kv in write)
        {
            _read[kv.Value] = kv.Key;                    // 표준 wire
            _read[kv.Key.ToString()] = kv.Key;           // C# 식별자
            _read[WorkflowEnumWire.ToSnakeLower(kv.Key.ToString())] = kv.Key; // snake
        }
        // Aliases are applied last, so an alias that matches a generated key ignoring case
        // replaces that key's target.
        if (extraReadAliases != null)
            foreach (var kv in extraReadAliases)
                _read[kv.Key] = kv.Value;                // 레거시 wire
    }

    /// <summary>wire 문자열을 같은 읽기 집합으로 해석한다.</summary>
    public bool TryReadWire(string? wire, out T value)
    {
        // The null check matters because Dictionary.TryGetValue throws ArgumentNullException on a
        // null key; a JSON null string therefore counts as unknown.
        if (wire != null && _read.TryGetValue(wire, out value))
            return true;
        // The out value is the enum's zero value, not _fallback; callers must check the return
        // value.
        value = default;
        return false;
    }

    /// <summary>
    /// Only a string token whose text is in _read is recognised. A number token such as 2 does not
    /// map to the member with value 2; it goes to the fallback like any unknown string.
    /// </summary>
    public override T Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.String &&
            TryReadWire(reader.GetString(), out var value))
            return value;

        // 미상 wire / 비문자열 토큰 → 기본값.
        // 설정 레코드의 한 필드 때문에 노드 로드 자체가 죽지 않게 한다.
        if (_throwOnUnknown)
            throw new JsonException($"Unknown {typeof(T).Name} wire value ({reader.TokenType}) — no safe default to fall back to.");
        // For example, FilterModeWireConverter reads "while" or a number as FilterMode.If, its
        // first key.
        return _fallback;
    }

    public override void Write(Utf8JsonWriter writer, T value, JsonSerializerOptions options)
    {
        // An undefined value such as (FilterMode)7 is written as "7", which is not in _read and so
        // reads back as the fallback.
        writer.WriteStringValue(_write.TryGetValue(value, out var wire) ? wire : value.ToString());
    }
}

/// <summary>
/// enum 식별자를 snake_case 소문자로 바꾸는 도우미.
/// </summary>
internal static class WorkflowEnumWire
{
    /// <summary>
    /// Inserts '_' before an uppercase letter that follows a lowercase letter or digit, or that
    /// ends a run of capitals followed by a lowercase letter, and lowercases every capital. Other
    /// characters pass through unchanged.
    /// </summary>
    public static string ToSnakeLower(string s)
    {
        // Null and empty input are returned unchanged.
        if (string.IsNullOrEmpty(s)) return s;
        var sb = new System.Text.StringBuilder(s.Length + 4);
        for (int i = 0; i < s.Length; i++)
        {
            char c = s[i];
            if (char.IsUpper(c))
            {
                // Traces: "Last7Days" becomes "last7_days", because 'D' follows a digit, which
                // differs from the wire "last_7_days". "OAuth2" becomes "o_auth2", because 'A' is
                // followed by 'u'. A leading capital never gets an underscore.
                if (i > 0 && (char.IsLower(s[i - 1]) || char.IsDigit(s[i - 1]) ||
                              (i + 1 < s.Length && char.IsLower(s[i + 1]))))
                    sb.Append('_');
                sb.Append(char.ToLowerInvariant(c));
            }
            else sb.Append(c);
        }
        return sb.ToString();
    }
}

/// <summary>필터 필드 wire.</summary>
public sealed class FilterFieldWireConverter : PinnedEnumJsonConverter<FilterField>
{
    /// <summary>
    /// With no fallback given, an unknown field reads as Subject. Legacy-style names such as
    /// "recipient_email" or "has_attachment" are still accepted through the snake forms.
    /// </summary>
    public FilterFieldWireConverter() : base(new Dictionary<FilterField, string>
    {
        [FilterField.Subject] = "subject",
        [FilterField.Body] = "body",
        [FilterField.SenderEmail] = "sender_email",
        [FilterField.SenderName] = "sender_name",
        [FilterField.SenderDomain] = "sender_domain",
        [FilterField.RecipientEmail] = "recipient",
        [FilterField.CcEmail] = "cc",
        [FilterField.HasAttachment] = "attachment",
        [FilterField.AttachmentName] = "attachment_name",
        [FilterField.MailDate] = "date",
        [FilterField.ThreadCount] = "thread_count",
        [FilterField.IsReply] = "is_reply",
        [FilterField.IsForward] = "is_forward"
    })
    { }
}

/// <summary>
/// 메일 수집의 날짜 모드(쓰기 camel "recentDays"/"dateRange"/"yearMonth").
/// </summary>
public sealed class MailQueryRangeModeWireConverter : PinnedEnumJsonConverter<MailQueryRangeMode>
{
    /// <summary>
    /// Wire strings are camelCase, so the snake forms such as "recent_days" are extra accepted
    /// spellings. Unknown values read as RecentDays.
    /// </summary>
    public MailQueryRangeModeWireConverter() : base(new Dictionary<MailQueryRangeMode, string>
    {
        [MailQueryRangeMode.RecentDays] = "recentDays",
        [MailQueryRangeMode.DateRange] = "dateRange",
        [MailQueryRangeMode.YearMonth] = "yearMonth"
    })
    { }
}

/// <summary>
/// 캘린더 충돌 정책(쓰기 snake_case "keep_both"/"keep_new"/"keep_existing").
/// </summary>
public sealed class CalendarConflictPolicyWireConverter : PinnedEnumJsonConverter<CalendarConflictPolicy>
{
    /// <summary>
    /// Each wire equals its member's snake form, so every member has exactly two keys. Unknown
    /// values read as KeepBoth.
    /// </summary>
    public CalendarConflictPolicyWireConverter() : base(new Dictionary<CalendarConflictPolicy, string>
    {
        [CalendarConflictPolicy.KeepBoth] = "keep_both",
        [CalendarConflictPolicy.KeepNew] = "keep_new",
        [CalendarConflictPolicy.KeepExisting] = "keep_existing"
    })
    { }
}

/// <summary>필터 모드의 "if"/"for" wire.</summary>
public sealed class FilterModeWireConverter : PinnedEnumJsonConverter<FilterMode>
{
    /// <summary>
    /// "If", "IF" and "if" all match the same key because the lookup ignores case.
    /// </summary>
    public FilterModeWireConverter() : base(new Dictionary<FilterMode, string>
    {
        [FilterMode.If] = "if",
        [FilterMode.For] = "for"
    })
    { }
}

/// <summary>
/// 필터 반복 종류의 "count"/"condition" wire. 미상 wire 는 "count" 로 읽는다.
/// </summary>
public sealed class FilterRepeatKindWireConverter : PinnedEnumJsonConverter<FilterRepeatKind>
{
    public FilterRepeatKindWireConverter() : base(new Dictionary<FilterRepeatKind, string>
    {
        [FilterRepeatKind.Count] = "count",
        [FilterRepeatKind.Condition] = "condition"
    })
    { }
}

/// <summary>
/// 필터를 통과한 경우의 액션.
/// </summary>
public sealed class FilterPassActionWireConverter : PinnedEnumJsonConverter<FilterPassAction>
{
    /// <summary>
    /// "continue_flow" from the snake form is also accepted for ContinueFlow. Unknown values read
    /// as ContinueFlow.
    /// </summary>
    public FilterPassActionWireConverter() : base(new Dictionary<FilterPassAction, string>
    {
        [FilterPassAction.ContinueFlow] = "continue",
        [FilterPassAction.MarkImportant] = "mark_important"
    })
    { }
}

/// <summary>
/// API 호출 HTTP 메서드 wire(대문자 "GET" 등).
/// </summary>
public sealed class ApiHttpMethodWireConverter : PinnedEnumJsonConverter<ApiHttpMethod>
{
    /// <summary>
    /// Reads accept "get" or "Get" because the lookup ignores case; unknown methods read as Get.
    /// </summary>
    public ApiHttpMethodWireConverter() : base(new Dictionary<ApiHttpMethod, string>
    {
        [ApiHttpMethod.Get] = "GET",
        [ApiHttpMethod.Post] = "POST",
        [ApiHttpMethod.Put] = "PUT",
        [ApiHttpMethod.Patch] = "PATCH",
        [ApiHttpMethod.Delete] = "DELETE",
        [ApiHttpMethod.Head] = "HEAD",
        [ApiHttpMethod.Options] = "OPTIONS"
    })
    { }
}

/// <summary>
/// API 인증 방식 wire(쓰기 snake_case, 읽기는 "BearerToken" 등 식별자도 허용).
/// </summary>
public sealed class ApiAuthTypeWireConverter : PinnedEnumJsonConverter<ApiAuthType>
{
    /// <summary>
    /// Besides "oauth2", the snake form "o_auth2" is also accepted for OAuth2. Unknown values read
    /// as None.
    /// </summary>
    public ApiAuthTypeWireConverter() : base(new Dictionary<ApiAuthType, string>
    {
        [ApiAuthType.None] = "none",
        [ApiAuthType.BearerToken] = "bearer_token",
        [ApiAuthType.BasicAuth] = "basic_auth",
        [ApiAuthType.ApiKey] = "api_key",
        [ApiAuthType.OAuth2] = "oauth2",
        [ApiAuthType.LanreraSession] = "lanrera_session",
        [ApiAuthType.LanreraMailAccess] = "lanrera_mail_access"
    })
    { }
}

/// <summary>스케줄 보고 기간 wire. 미상 wire 는 "this_week" 로 읽는다.</summary>
public sealed class ScheduleReportRangeWireConverter : PinnedEnumJsonConverter<ScheduleReportRange>
{
    /// <summary>
    /// Both "last_7_days" (wire) and "last7_days" (snake of Last7Days) read as Last7Days.
    /// </summary>
    public ScheduleReportRangeWireConverter() : base(new Dictionary<ScheduleReportRange, string>
    {
        [ScheduleReportRange.ThisWeek] = "this_week",
        [ScheduleReportRange.ThisMonth] = "this_month",
        [ScheduleReportRange.ThisQuarter] = "this_quarter",
        [ScheduleReportRange.Last7Days] = "last_7_days",
        [ScheduleReportRange.Last14Days] = "last_14_days",
        [ScheduleReportRange.Last30Days] = "last_30_days",
        [ScheduleReportRange.Last90Days] = "last_90_days",
        [ScheduleReportRange.All] = "all"
    })
    { }
}

/// <summary>캘린더 제공자 wire.</summary>
public sealed class CalendarProviderWireConverter : PinnedEnumJsonConverter<CalendarProvider>
{
    /// <summary>
    /// CalDav is also readable as "cal_dav" from its snake form. Unknown values read as Apple.
    /// </summary>
    public CalendarProviderWireConverter() : base(new Dictionary<CalendarProvider, string>
    {
        [CalendarProvider.Apple] = "apple",
        [CalendarProvider.Google] = "google",
        [CalendarProvider.Outlook] = "outlook",
        [CalendarProvider.CalDav] = "caldav"
    })
    { }
}

/// <summary>수신자 출력 형식 wire.</summary>
public sealed class RecipientOutputFormatWireConverter : PinnedEnumJsonConverter<RecipientOutputFormat>
{
    /// <summary>
    /// NameAndEmail writes "name_email" but also reads "name_and_email" and "NameAndEmail".
    /// </summary>
    public RecipientOutputFormatWireConverter() : base(new Dictionary<RecipientOutputFormat, string>
    {
        [RecipientOutputFormat.EmailOnly] = "email_only",
        [RecipientOutputFormat.NameAndEmail] = "name_email",
        [RecipientOutputFormat.Full] = "full",
        [RecipientOutputFormat.Organized] = "organized"
    })
    { }
}

/// <summary>첨부 저장 폴더 규칙 wire.</summary>
public sealed class AttachmentFolderRuleWireConverter : PinnedEnumJsonConverter<AttachmentFolderRule>
{
    /// <summary>
    /// BySenderAndDate writes "by_sender_date" but also reads "by_sender_and_date".
    /// </summary>
    public AttachmentFolderRuleWireConverter() : base(new Dictionary<AttachmentFolderRule, string>
    {
        [AttachmentFolderRule.Flat] = "flat",
        [AttachmentFolderRule.ByDate] = "by_date",
        [AttachmentFolderRule.BySender] = "by_sender",
        [AttachmentFolderRule.BySenderAndDate] = "by_sender_date",
        [AttachmentFolderRule.ByContent] = "by_content"
    })
    { }
}

/// <summary>데이터시트 액션 wire. 미상 wire 는 ReadFromSheet 로 읽는다.</summary>
public sealed class DataSheetActionWireConverter : PinnedEnumJsonConverter<DataSheetAction>
{
    /// <summary>
    /// The explicit fallback makes unknown values read as ReadFromSheet rather than the first key,
    /// SaveToSheet. "ImportCsv" and "importCSV" are the same key ignoring case.
    /// </summary>
    public DataSheetActionWireConverter() : base(new Dictionary<DataSheetAction, string>
    {
        [DataSheetAction.SaveToSheet] = "saveToSheet",
        [DataSheetAction.ReadFromSheet] = "readFromSheet",
        [DataSheetAction.UpdateSheet] = "updateSheet",
        [DataSheetAction.Create] = "create",
        [DataSheetAction.AddRow] = "addRow",
        [DataSheetAction.UpdateRow] = "updateRow",
        [DataSheetAction.ImportCsv] = "importCSV",
        [DataSheetAction.ExportCsv] = "exportCSV"
    }, fallback: DataSheetAction.ReadFromSheet)
    { }
}

/// <summary>데이터시트 쓰기 모드 wire.</summary>
public sealed class DataSheetWriteModeWireConverter : PinnedEnumJsonConverter<DataSheetWriteMode>
{
    /// <summary>
    /// The wire and the member name differ only in case here, so each member adds only a wire key
    /// and a snake key.
    /// </summary>
    public DataSheetWriteModeWireConverter() : base(new Dictionary<DataSheetWriteMode, string>
    {
        [DataSheetWriteMode.AddRow] = "addRow",
        [DataSheetWriteMode.UpdateField] = "updateField"
    })
    { }
}

/// <summary>메일 추적 상태 wire.</summary>
public sealed class MailTrackingStatusWireConverter : PinnedEnumJsonConverter<MailTrackingStatus>
{
    /// <summary>
    /// NoResponse reads from "noResponse" or "no_response"; unknown values read as Pending.
    /// </summary>
    public MailTrackingStatusWireConverter() : base(new Dictionary<MailTrackingStatus, string>
    {
        [MailTrackingStatus.Pending] = "pending",
        [MailTrackingStatus.Sent] = "sent",
        [MailTrackingStatus.Delivered] = "delivered",
        [MailTrackingStatus.Opened] = "opened",
        [MailTrackingStatus.Replied] = "replied",
        [MailTrackingStatus.Bounced] = "bounced",
        [MailTrackingStatus.NoResponse] = "noResponse"
    })
    { }
}

/// <summary>메일 편집 액션 종류 wire. 미상 wire 는 JsonException.</summary>
public sealed class MailEditActionTypeWireConverter : PinnedEnumJsonConverter<MailEditActionType>
{
    /// <summary>
    /// An unrecognised action type makes Read throw JsonException instead of defaulting.
    /// </summary>
    public MailEditActionTypeWireConverter() : base(new Dictionary<MailEditActionType, string>
    {
        [MailEditActionType.MarkRead] = "mark_read",
        [MailEditActionType.MarkUnread] = "mark_unread",
        [MailEditActionType.Archive] = "archive",
        [MailEditActionType.Unarchive] = "unarchive",
        [MailEditActionType.MoveToTrash] = "move_to_trash",
        [MailEditActionType.MarkImportant] = "mark_important",
        [MailEditActionType.MarkSpam] = "mark_spam"
    }, throwOnUnknown: true)
    { }

    /// <summary>
    /// One shared instance that MailEditActionListWireConverter queries through TryReadWire to
    /// check each element's type string.
    /// </summary>
    internal static readonly MailEditActionTypeWireConverter Shared = new MailEditActionTypeWireConverter();
}

/// <summary>워크플로우 문서 종류 wire. 미상 wire 는 Report 로 읽는다.</summary>
public sealed class WorkflowDocumentTypeWireConverter : PinnedEnumJsonConverter<WorkflowDocumentType>
{
    /// <summary>
    /// Several legacy format names collapse onto Report, so a file that says "html" is written back
    /// as "report". "task_status" duplicates the snake key of TaskStatus with the same target.
    /// </summary>
    public WorkflowDocumentTypeWireConverter() : base(new Dictionary<WorkflowDocumentType, string>
    {
        [WorkflowDocumentType.Report] = "report",
        [WorkflowDocumentType.TaskStatus] = "taskStatus",
        [WorkflowDocumentType.File] = "file"
    }, new Dictionary<string, WorkflowDocumentType>(StringComparer.OrdinalIgnoreCase)
    {
        ["task_status"] = WorkflowDocumentType.TaskStatus,
        ["status"] = WorkflowDocumentType.TaskStatus,
        ["markdown"] = WorkflowDocumentType.Report,
        ["plain_text"] = WorkflowDocumentType.Report,
        ["plainText"] = WorkflowDocumentType.Report,
        ["html"] = WorkflowDocumentType.Report
    }, WorkflowDocumentType.Report)
    { }
}

/// <summary>데이터시트 노드 역할 wire. 미상 wire 는 Standard 로 읽는다.</summary>
public sealed class DataSheetNodeRoleWireConverter : PinnedEnumJsonConverter<DataSheetNodeRole>
{
    /// <summary>
    /// All four bind aliases read as Binding and are written back as "binding", so whether an entry
    /// was a read or a write binding is not kept.
    /// </summary>
    public DataSheetNodeRoleWireConverter() : base(new Dictionary<DataSheetNodeRole, string>
    {
        [DataSheetNodeRole.Standard] = "standard",
        [DataSheetNodeRole.Loop] = "loop",
        [DataSheetNodeRole.Binding] = "binding"
    }, new Dictionary<string, DataSheetNodeRole>(StringComparer.OrdinalIgnoreCase)
    {
        ["readBind"] = DataSheetNodeRole.Binding,
        ["writeBind"] = DataSheetNodeRole.Binding,
        ["read_bind"] = DataSheetNodeRole.Binding,
        ["write_bind"] = DataSheetNodeRole.Binding
    }, DataSheetNodeRole.Standard)
    { }
}

/// <summary>웹 수집 모드 wire. 미상 wire 는 Search 로 읽는다.</summary>
public sealed class WebCrawlModeWireConverter : PinnedEnumJsonConverter<WebCrawlMode>
{
    /// <summary>
    /// Unknown values read as Search, not the first key SingleUrl. Several older mode names map
    /// onto SingleUrl or MultipleUrls and are written back as "singleURL" or "multipleURLs".
    /// </summary>
    public WebCrawlModeWireConverter() : base(new Dictionary<WebCrawlMode, string>
    {
        [WebCrawlMode.SingleUrl] = "singleURL",
        [WebCrawlMode.MultipleUrls] = "multipleURLs",
        [WebCrawlMode.Search] = "search",
        [WebCrawlMode.DownloadFile] = "downloadFile"
    }, new Dictionary<string, WebCrawlMode>(StringComparer.OrdinalIgnoreCase)
    {
        ["single_url"] = WebCrawlMode.SingleUrl,
        ["single"] = WebCrawlMode.SingleUrl,
        ["multiple_urls"] = WebCrawlMode.MultipleUrls,
        ["multiple"] = WebCrawlMode.MultipleUrls,
        ["web_search"] = WebCrawlMode.Search,
        ["download"] = WebCrawlMode.DownloadFile,
        ["download_file"] = WebCrawlMode.DownloadFile,
        ["SinglePage"] = WebCrawlMode.SingleUrl,
        ["single_page"] = WebCrawlMode.SingleUrl,
        ["Monitor"] = WebCrawlMode.MultipleUrls,
        ["monitor"] = WebCrawlMode.MultipleUrls,
        ["Sitemap"] = WebCrawlMode.MultipleUrls,
        ["sitemap"] = WebCrawlMode.MultipleUrls
    }, WebCrawlMode.Search)
    { }
}

/// <summary>웹 추출 모드 wire. 미상 wire 는 FullText 로 읽는다.</summary>
public sealed class WebExtractModeWireConverter : PinnedEnumJsonConverter<WebExtractMode>
{
    public WebExtractModeWireConverter() : base(new Dictionary<WebExtractMode, string>
    {
        [WebExtractMode.FullText] = "fullText",
        [WebExtractMode.CssSelector] = "cssSelector",
        [WebExtractMode.AiExtract] = "aiExtract",
        [WebExtractMode.Links] = "links",
        [WebExtractMode.Attachments] = "attachments"
    }, new Dictionary<string, WebExtractMode>(StringComparer.OrdinalIgnoreCase)
    {
        ["selectors"] = WebExtractMode.CssSelector,
        ["css_selector"] = WebExtractMode.CssSelector,
        ["ai"] = WebExtractMode.AiExtract,
        ["ai_extract"] = WebExtractMode.AiExtract,
        ["full_text"] = WebExtractMode.FullText
    }, WebExtractMode.FullText)
    { }
}

/// <summary>웹 수집 출력 모드 wire. 미상 wire 는 Document 로 읽는다.</summary>
public sealed class WebCrawlOutputModeWireConverter : PinnedEnumJsonConverter<WebCrawlOutputMode>
{
    /// <summary>
    /// "context" and "doc" read as Document; "db", "datasheet" and "data_sheet" read as Database.
    /// </summary>
    public WebCrawlOutputModeWireConverter() : base(new Dictionary<WebCrawlOutputMode, string>
    {
        [WebCrawlOutputMode.Document] = "document",
        [WebCrawlOutputMode.Database] = "database"
    }, new Dictionary<string, WebCrawlOutputMode>(StringComparer.OrdinalIgnoreCase)
    {
        ["doc"] = WebCrawlOutputMode.Document,
        ["db"] = WebCrawlOutputMode.Database,
        ["datasheet"] = WebCrawlOutputMode.Database,
        ["data_sheet"] = WebCrawlOutputMode.Database,
        ["context"] = WebCrawlOutputMode.Document
    }, WebCrawlOutputMode.Document)
    { }
}

/// <summary>웹 검색 다운로드 필터 wire. 미상 wire 는 All 로 읽는다.</summary>
public sealed class WebSearchDownloadFilterWireConverter : PinnedEnumJsonConverter<WebSearchDownloadFilter>
{
    /// <summary>
    /// "none" reads as All and is written back as "all".
    /// </summary>
    public WebSearchDownloadFilterWireConverter() : base(new Dictionary<WebSearchDownloadFilter, string>
    {
        [WebSearchDownloadFilter.All] = "all",
        [WebSearchDownloadFilter.Pdf] = "pdf",
        [WebSearchDownloadFilter.Images] = "images",
        [WebSearchDownloadFilter.Documents] = "documents",
        [WebSearchDownloadFilter.Archives] = "archives"
    }, new Dictionary<string, WebSearchDownloadFilter>(StringComparer.OrdinalIgnoreCase)
    {
        ["none"] = WebSearchDownloadFilter.All
    }, WebSearchDownloadFilter.All)
    { }
}

/// <summary>메일 추세 지표 wire. 미상 wire 는 Count 로 읽는다.</summary>
public sealed class MailTrendMetricWireConverter : PinnedEnumJsonConverter<MailTrendMetric>
{
    public MailTrendMetricWireConverter() : base(new Dictionary<MailTrendMetric, string>
    {
        [MailTrendMetric.Count] = "count",
        [MailTrendMetric.UnreadRate] = "unreadRate",
        [MailTrendMetric.AttachRate] = "attachRate"
    }, new Dictionary<string, MailTrendMetric>(StringComparer.OrdinalIgnoreCase)
    {
        ["unread_rate"] = MailTrendMetric.UnreadRate,
        ["attach_rate"] = MailTrendMetric.AttachRate
    }, MailTrendMetric.Count)
    { }
}

/// <summary>
/// 메일 편집 액션 목록 wire. 배열이 아니면 null 로 읽고, 원소 중 type 이 미상이거나
/// object 가 아닌 것은 로그를 남기고 버리며 나머지 원소는 유지한다.
/// </summary>
public sealed class MailEditActionListWireConverter : JsonConverter<List<MailEditAction>?>
{
    /// <summary>
    /// Returns null for a non-array value and otherwise a list that may be shorter than the JSON
    /// array.
    /// </summary>
    public override List<MailEditAction>? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType != JsonTokenType.StartArray)
        {
            var kind = reader.TokenType;
            // Parsing and disposing the value moves the reader past the whole token, including an
            // object's contents, which the converter must do before returning.
            using (JsonDocument.ParseValue(ref reader)) { }
            Serilog.Log.Warning("[WorkflowWire] mailEditActions 가 배열이 아님({Kind}) — 액션 없음으로 읽음", kind);
            // Null is returned instead of an empty list, so the property reads as having no
            // actions.
            return null;
        }

        var list = new List<MailEditAction>();
        int index = 0;
        // Each ParseValue call consumes one element, so the next Read lands on the next element's
        // first token or on EndArray.
        while (reader.Read() && reader.TokenType != JsonTokenType.EndArray)
        {
            using var doc = JsonDocument.ParseValue(ref reader);
            var el = doc.RootElement;

            // Only elements whose type string Shared recognises reach the deserializer.
            // Non-objects and missing, non-string or unknown types are logged and skipped. For
            // [{"type":"mark_read"},{"type":"snooze"},5] the result holds one action, with
            // warnings for indices 1 and 2.
            if (TryTypeWire(el, options, out var wire)
                && MailEditActionTypeWireConverter.Shared.TryReadWire(wire, out _))
            {
                var action = JsonSerializer.Deserialize<MailEditAction>(el, options);
                if (action != null)
                    list.Add(action);
            }
            else
            {
                Serilog.Log.Warning("[WorkflowWire] mailEditActions[{Index}] 미상 상태 액션 버림 — type={Type} ({Kind}) · 나머지 원소는 유지",
                    index, WorkflowWireUnknownDrop.Clip(wire), el.ValueKind);
            }
            // Counts dropped elements too, so logged indices match positions in the source array.
            index++;
        }
        return list;
    }

    public override void Write(Utf8JsonWriter writer, List<MailEditAction>? value, JsonSerializerOptions options)
    {
        writer.WriteStartArray();
        // Each action is serialized with the same options, so any converters those options carry
        // apply to its properties.
        foreach (var action in value!)
            JsonSerializer.Serialize(writer, action, options);
        writer.WriteEndArray();
    }

    /// <summary>object 원소의 <c>type</c> 값(속성 명명 정책·케이스 무감각 설정 따름)을 꺼낸다 — 비문자열이면 false.</summary>
    private static bool TryTypeWire(JsonElement el, JsonSerializerOptions options, out string? wire)
    {
        wire = null;
        if (el.ValueKind != JsonValueKind.Object)
            return false;
        // Matches how the deserializer names the property. A camelCase policy turns "Type" into
        // "type"; with no policy "Type" is used.
        string name = options.PropertyNamingPolicy?.ConvertName(nameof(MailEditAction.Type)) ?? nameof(MailEditAction.Type);
        var comparison = options.PropertyNameCaseInsensitive ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
        JsonElement? match = null;
        // All properties are scanned, so with duplicate type keys the last one wins.
        foreach (var prop in el.EnumerateObject())
            if (string.Equals(prop.Name, name, comparison))
                match = prop.Value; // 마지막 일치가 우선
        // A missing type, JSON null or number leaves wire null, which Clip logs as "(null)".
        if (match is not { ValueKind: JsonValueKind.String } v)
            return false;
        wire = v.GetString();
        return true;
    }
}

/// <summary>
/// Nullable enum 변환 — 미상 wire 나 비문자열 토큰은 로그를 남기고 null(설정 없음)로 읽는다.
/// </summary>
public sealed class UnknownAsNullEnumConverter<T> : JsonConverter<T?> where T : struct, Enum
{
    /// <summary>
    /// Only TryReadWire and Write are borrowed, so the pinned converter's fallback and
    /// throwOnUnknown never affect reads here.
    /// </summary>
    private readonly PinnedEnumJsonConverter<T> _pinned;
    /// <summary>
    /// Used only in log messages to name the setting.
    /// </summary>
    private readonly string _slot;

    public UnknownAsNullEnumConverter(PinnedEnumJsonConverter<T> pinned, string slot)
    {
        _pinned = pinned;
        _slot = slot;
    }

    public override T? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.String)
        {
            var wire = reader.GetString();
            if (_pinned.TryReadWire(wire, out var value))
                return value;
            // For example, a dataSheetAction of "frobnicate" becomes null here, whereas
            // DataSheetActionWireConverter alone would read it as ReadFromSheet.
            Serilog.Log.Warning("[WorkflowWire] {Slot} 미상 값 버림 → 설정 없음(null): {Wire}", _slot, WorkflowWireUnknownDrop.Clip(wire));
            return null;
        }
        var kind = reader.TokenType;
        // Consumes the non-string value so the reader ends past it before null is returned.
        using (JsonDocument.ParseValue(ref reader)) { }
        Serilog.Log.Warning("[WorkflowWire] {Slot} 가 문자열이 아님({Kind}) → 설정 없음(null)", _slot, kind);
        return null;
    }

    public override void Write(Utf8JsonWriter writer, T? value, JsonSerializerOptions options)
    {
        // A value is written through the pinned table, and null is written as JSON null.
        if (value.HasValue)
            _pinned.Write(writer, value.Value, options);
        else
            writer.WriteNullValue();
    }
}

/// <summary>
/// 미상 값을 버리는 변환기를 타입별로 골라 준다
/// (메일 편집 액션 목록, Nullable 데이터시트 액션, Nullable 스케줄 보고 기간).
/// </summary>
internal static class WorkflowWireUnknownDrop
{
    /// <summary>
    /// Must list exactly the types Create handles; each type here gets a non-null converter from
    /// Create.
    /// </summary>
    public static bool Handles(Type typeToConvert)
        => typeToConvert == typeof(List<MailEditAction>)
            || typeToConvert == typeof(DataSheetAction?)
            || typeToConvert == typeof(ScheduleReportRange?);

    /// <summary>
    /// Returns a new converter instance on each call and null for any type not listed in Handles.
    /// </summary>
    public static JsonConverter? Create(Type typeToConvert)
    {
        if (typeToConvert == typeof(List<MailEditAction>))
            return new MailEditActionListWireConverter();
        if (typeToConvert == typeof(DataSheetAction?))
            return new UnknownAsNullEnumConverter<DataSheetAction>(new DataSheetActionWireConverter(), "dataSheetAction");
        if (typeToConvert == typeof(ScheduleReportRange?))
            return new UnknownAsNullEnumConverter<ScheduleReportRange>(new ScheduleReportRangeWireConverter(), "scheduleReportRange");
        return null;
    }

    /// <summary>로그용으로 앞 64자만 남기고, 잘렸으면 "…" 를 붙인다.</summary>
    internal static string Clip(string? s)
    {
        if (s == null) return "(null)";
        var prefix = Lanrera.Windows.Utilities.TextClip.Prefix(s, 64);
        // Compares lengths rather than content; an ellipsis is appended only when the prefix is
        // shorter than the input.
        return prefix.Length >= s.Length ? s : prefix + "…";
    }
}
