/*
 * Declares the service interfaces MCP tools depend on, one per concern: mail reading, mail
 * commands, sending, local drafts, calendar, workflow storage, running, validation, activation and
 * archive, path sandboxing, attachments, navigation and change notifications. Every Task-returning
 * member takes a CancellationToken defaulting to none. Path checks, validation, format tests,
 * navigation and notifications are synchronous. Many read members return loosely typed rows as
 * string-to-object dictionaries instead of dedicated records.
 */
using Lanrera.Windows.Models;
using Lanrera.Windows.WorkflowEngine.Core;

namespace Lanrera.Windows.WorkflowEngine.Mcp;

// 도구가 IMcpServices 를 거쳐 부르는 서비스 조각들. 구현은 같은 폴더의 Mcp*Service/Store 클래스다.

/// <summary>메일 읽기.</summary>
public interface IMcpMailReadService
{
    /// <summary>
    /// Takes one query object, unlike the other fetchers, which take flat arguments with an
    /// explicit limit.
    /// </summary>
    Task<IReadOnlyList<McpEmailSnapshot>> FetchEmailSnapshotsAsync(McpEmailSearchQuery query, CancellationToken ct = default);
    /// <summary>
    /// Search text and account are optional, and limit caps the number of entities returned.
    /// </summary>
    Task<IReadOnlyList<EmailEntity>> FetchEmailEntitiesAsync(string? searchText, string? account, int limit, CancellationToken ct = default);
    Task<IReadOnlyList<McpMailOverviewEntry>> FetchMailOverviewAsync(int limit, CancellationToken ct = default);
    /// <summary>
    /// Details for a list of sender addresses, up to limit entries.
    /// </summary>
    Task<IReadOnlyList<McpMailDetailEntry>> FetchMailDetailsAsync(IReadOnlyList<string> senderEmails, int limit, CancellationToken ct = default);
    Task<IReadOnlyList<McpMailDetailEntry>> FetchRecentMailDetailsAsync(int limit, CancellationToken ct = default);
    Task<IReadOnlyList<McpSenderStat>> FetchSenderStatisticsAsync(CancellationToken ct = default);
    /// <summary>
    /// Returns only a count for one sender address, no rows.
    /// </summary>
    Task<int> CountEmailsBySenderAsync(string email, CancellationToken ct = default);
    /// <summary>
    /// A thread is identified by its numeric id together with the account.
    /// </summary>
    Task<IReadOnlyList<Dictionary<string, object?>>> FetchThreadHistoryAsync(long threadId, string account, int limit, CancellationToken ct = default);
    Task<IReadOnlyList<Dictionary<string, object?>>> FetchSenderHistoryAsync(string senderEmail, int limit, CancellationToken ct = default);
    Task<IReadOnlyList<Dictionary<string, object?>>> FetchRecentSentAsync(int limit, CancellationToken ct = default);
    /// <summary>
    /// Takes no filter or limit and returns address strings only.
    /// </summary>
    Task<IReadOnlyList<string>> GetAccountEmailsAsync(CancellationToken ct = default);
    Task<IReadOnlyList<Dictionary<string, object?>>> FetchDraftsAsync(string? accountFilter, int limit, CancellationToken ct = default);
    /// <summary>
    /// The nullable result allows for a draft id that does not resolve.
    /// </summary>
    Task<McpMailboxDraft?> LoadMailboxDraftAsync(string accountEmail, string draftId, CancellationToken ct = default);
    /// <summary>
    /// Every filter is optional, and only limit is required.
    /// </summary>
    Task<IReadOnlyList<Dictionary<string, object?>>> SearchAttachmentsAsync(
        string? subjectKeyword, string? filenameKeyword, string? extensionFilter, string? sender, int limit,
        CancellationToken ct = default);
}

/// <summary>메일 명령 (읽음·깃발·보관·삭제).</summary>
public interface IMcpMailCommandService
{
    /// <summary>
    /// Turns email ids into McpMailRef values.
    /// </summary>
    Task<IReadOnlyList<McpMailRef>> FetchEmailsAsync(IReadOnlyList<string> ids, CancellationToken ct = default);
    /// <summary>
    /// Archive, mark-seen, flag and delete return McpMailCommandResult and take a source label.
    /// SetReadAsync and SetFlaggedAsync below return a plain count and take no source.
    /// </summary>
    Task<McpMailCommandResult> ArchiveAsync(IReadOnlyList<string> emailIds, string source, CancellationToken ct = default);
    Task<McpMailCommandResult> MarkSeenAsync(IReadOnlyList<string> emailIds, string source, CancellationToken ct = default);
    /// <summary>
    /// One member serves both flagging and unflagging through the flagged argument.
    /// </summary>
    Task<McpMailCommandResult> MarkFlaggedAsync(IReadOnlyList<string> emailIds, bool flagged, string source, CancellationToken ct = default);
    Task<McpMailCommandResult> DeleteAsync(IReadOnlyList<string> emailIds, string source, CancellationToken ct = default);
    Task<int> SetReadAsync(IReadOnlyList<string> emailIds, bool isRead, CancellationToken ct = default);
    Task<int> SetFlaggedAsync(IReadOnlyList<string> emailIds, bool flagged, CancellationToken ct = default);
}

/// <summary>메일 발송.</summary>
public interface IMcpMailSendService
{
    /// <summary>
    /// Returns no result, so completion of the task is the only success signal.
    /// </summary>
    Task SendAsync(McpMailSendRequest request, CancellationToken ct = default);
}

/// <summary>로컬 초안 저장소.</summary>
public interface IMcpDraftStore
{
    /// <summary>
    /// Upserts by account and draft id and returns a string. Recipients come as a list while cc is
    /// one string, and both HTML and plain bodies are stored.
    /// </summary>
    Task<string> UpsertAsync(
        string accountEmail, string draftId,
        IReadOnlyList<string> to, string cc, string subject,
        string html, string plain, string inReplyToRfc,
        CancellationToken ct = default);
    Task<McpDraftForm> LoadDraftFormAsync(string accountEmail, string draftId, CancellationToken ct = default);
    Task<string> ResolveDraftAsync(string accountEmail, string draftId, CancellationToken ct = default);
    Task RemoveDraftAsync(string accountEmail, string draftId, CancellationToken ct = default);
    /// <summary>
    /// Returns a bool. replacedByDraftId is optional.
    /// </summary>
    Task<bool> RemoveMailboxDraftAsync(string accountEmail, string mailboxDraftId, string? replacedByDraftId, CancellationToken ct = default);
}

/// <summary>캘린더 일정.</summary>
public interface IMcpCalendarService
{
    /// <summary>
    /// The result is nullable, so callers must handle no event being returned.
    /// </summary>
    Task<McpCalendarEventResult?> CreateEventAsync(McpCalendarEventRequest request, CancellationToken ct = default);
    /// <summary>
    /// Returns busy slots between two DateTime bounds.
    /// </summary>
    Task<IReadOnlyList<McpCalendarBusySlot>> FetchEventsAsync(DateTime from, DateTime to, CancellationToken ct = default);
}

/// <summary>워크플로 저장소.</summary>
public interface IMcpWorkflowStore
{
    /// <summary>
    /// Accepts either an id or a name and may return null.
    /// </summary>
    Task<WorkflowDefinition?> FetchByIdOrNameAsync(string idOrName, CancellationToken ct = default);
    Task<IReadOnlyList<WorkflowDefinition>> FetchAllAsync(CancellationToken ct = default);
    Task CreateAsync(WorkflowDefinition workflow, CancellationToken ct = default);
    Task UpdateAsync(WorkflowDefinition workflow, CancellationToken ct = default);
    /// <summary>
    /// Deletion takes only the id, while create and update take the whole definition.
    /// </summary>
    Task DeleteAsync(string id, CancellationToken ct = default);
}

/// <summary>워크플로 실행.</summary>
public interface IMcpWorkflowRunner
{
    /// <summary>
    /// triggeredBy is a free-form label for what started the run.
    /// </summary>
    Task<McpWorkflowRunResult> ExecuteAsync(WorkflowDefinition workflow, string triggeredBy, CancellationToken ct = default);
    /// <summary>
    /// Reports how many runs are active.
    /// </summary>
    Task<int> ActiveRunCountAsync(CancellationToken ct = default);
}

/// <summary>파일 시스템 도구의 허용 경로 검사.</summary>
public interface IMcpPathSandbox
{
    /// <summary>
    /// ResolvedPath maps a possibly null raw path to a possibly null resolved one. Validate reports
    /// on a path as an McpPathValidation.
    /// </summary>
    string? ResolvedPath(string? rawPath);
    McpPathValidation Validate(string path);
}

/// <summary>워크플로 검증.</summary>
public interface IMcpWorkflowValidator
{
    /// <summary>
    /// Issues are reported as a read-only list.
    /// </summary>
    IReadOnlyList<McpValidationIssue> Validate(WorkflowDefinition workflow);
}

/// <summary>첨부 바이트 읽기·저장.</summary>
public interface IMcpAttachmentLoader
{
    /// <summary>
    /// Found is reported separately from the nullable Data and MimeType.
    /// </summary>
    Task<(byte[]? Data, string? MimeType, bool Found)> LoadAttachmentBytesAsync(string emailId, string filename, CancellationToken ct = default);
    /// <summary>
    /// The saved-file rows come back as a nullable list.
    /// </summary>
    Task<IReadOnlyList<Dictionary<string, object?>>?> SaveAttachmentsAsync(string emailId, string filename, string saveDirectory, CancellationToken ct = default);
}

/// <summary>문서 첨부의 텍스트 추출.</summary>
public interface IMcpAttachmentTextExtractor
{
    /// <summary>
    /// Decides from extension and MIME type together whether ExtractTextAsync applies.
    /// </summary>
    bool IsDocumentFormat(string ext, string mime);
    Task<McpExtractResult> ExtractTextAsync(byte[] data, string ext, string mime, CancellationToken ct = default);
}

/// <summary>메인 창 이동.</summary>
public interface IMcpNavigationBridge
{
    /// <summary>
    /// tab defaults to "canvas".
    /// </summary>
    void NavigateToWorkflow(string workflowId, string tab = "canvas");
    void SwitchTab(string tab);
}

/// <summary>워크플로 목록·세션 변경 알림.</summary>
public interface IMcpWorkflowNotifier
{
    /// <summary>
    /// Notifications return nothing and carry at most a workflow id.
    /// </summary>
    void NotifyWorkflowListChanged();
    void NotifyWorkflowDeleted(string workflowId);
    void NotifyAgentSessionActivityChanged();
}

/// <summary>워크플로 활성/비활성 메타데이터.</summary>
public interface IMcpWorkflowMetadataStore
{
    /// <summary>
    /// Enabling and disabling share one member selected by the enabled flag.
    /// </summary>
    Task<WorkflowActivationResult> SetEnabledAsync(WorkflowDefinition workflow, bool enabled, CancellationToken ct = default);
}

/// <summary>워크플로 버전·템플릿·내보내기·실행 기록.</summary>
public interface IMcpWorkflowArchiveService
{
    Task<IReadOnlyList<Dictionary<string, object?>>> ListVersionsAsync(string workflowId, CancellationToken ct = default);
    /// <summary>
    /// Rollback and import both return a nullable definition.
    /// </summary>
    Task<WorkflowDefinition?> RollbackAsync(string workflowId, string versionId, CancellationToken ct = default);
    Task<IReadOnlyList<Dictionary<string, object?>>> ListTemplatesAsync(string? category, CancellationToken ct = default);
    Task<string> ExportToJsonAsync(WorkflowDefinition workflow, CancellationToken ct = default);
    Task<WorkflowDefinition?> ImportFromJsonAsync(string json, string? customName, CancellationToken ct = default);
    /// <summary>
    /// workflowId is optional, and limit caps the rows.
    /// </summary>
    Task<IReadOnlyList<Dictionary<string, object?>>> ExecutionLogsAsync(string? workflowId, int limit, CancellationToken ct = default);
    Task<Dictionary<string, object?>> WorkflowMetricsSnapshotAsync(CancellationToken ct = default);
}
