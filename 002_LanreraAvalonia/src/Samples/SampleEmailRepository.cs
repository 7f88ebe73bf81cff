/*
 * Implements IEmailRepository with no storage at all. Every read returns an empty list, an empty
 * dictionary, null or zero. Every write only logs its operation name at debug level, and the
 * writes that return bool report false. Nothing is kept between calls, so a later read never sees
 * an earlier write.
 */
using MailKit;
using Lanrera.Windows.Models;
using Lanrera.Windows.Repositories;
using Serilog;

namespace Lanrera.Avalonia.Samples;

/// <summary>
/// 인메모리 <see cref="IEmailRepository"/> 대역이다. 갤러리에 저장소 구현이 없어, 이를 주입하지 않는 뷰모델의 초기 조회만 빈 결과로 내며
/// 그 밖의 쓰기·동기화 호출은 무시한다 — <c>EmailRepository</c>(LiteDB)를 끌어오지 않아 DB 파일을 갤러리 디렉터리에 만들지 않는다.
/// </summary>
public sealed class SampleEmailRepository : IEmailRepository
{
    /// <summary>
    /// One shared empty array serves every list-returning read, so no list is allocated per call.
    /// </summary>
    private static readonly IReadOnlyList<EmailEntity> Empty = Array.Empty<EmailEntity>();

    /// <summary>
    /// skip and take are ignored, so skip 0 with take 500 still yields zero items.
    /// </summary>
    public Task<IReadOnlyList<EmailEntity>> GetEmailsAsync(string accountEmail, string folderRole, int skip = 0,
        int take = 500, CancellationToken ct = default) => Task.FromResult(Empty);

    public Task<IReadOnlyList<EmailEntity>> GetEmailHeadersAsync(string accountEmail, string folderRole, int skip = 0,
        int take = 500, CancellationToken ct = default) => Task.FromResult(Empty);

    /// <summary>
    /// The term is never examined; every search finds no ids.
    /// </summary>
    public Task<IReadOnlyList<string>> GetIdsWithBodyContainingAsync(string accountEmail, string term,
        CancellationToken ct = default) => Task.FromResult<IReadOnlyList<string>>(Array.Empty<string>());

    /// <summary>
    /// Any id, known or not, gives null.
    /// </summary>
    public Task<EmailEntity?> GetByIdAsync(string accountEmail, string emailId, CancellationToken ct = default)
        => Task.FromResult<EmailEntity?>(null);

    /// <summary>
    /// Each call builds a fresh empty dictionary, so no requested id ever has an entry.
    /// </summary>
    public Task<IReadOnlyDictionary<string, (string? TextBody, string? HtmlBody)>> GetBodyTextsAsync(string accountEmail,
        IReadOnlyCollection<string> emailIds, CancellationToken ct = default)
        => Task.FromResult<IReadOnlyDictionary<string, (string? TextBody, string? HtmlBody)>>(
            new Dictionary<string, (string? TextBody, string? HtmlBody)>());

    /// <summary>
    /// Reports no local folder scopes for any account.
    /// </summary>
    public Task<IReadOnlyList<string>> GetLocalScopeFolderRolesAsync(string accountEmail, CancellationToken ct = default)
        => Task.FromResult<IReadOnlyList<string>>(Array.Empty<string>());

    public Task<IReadOnlyList<EmailEntity>> GetEmailsForScopedFolderAsync(string accountEmail, string folderRole,
        CancellationToken ct = default) => Task.FromResult(Empty);

    public Task<IReadOnlyList<EmailEntity>> GetEmailsForLocalFolderAsync(string accountEmail, string folderScope,
        int take = 500, CancellationToken ct = default) => Task.FromResult(Empty);

    /// <summary>
    /// No requested id gets an AI data entry.
    /// </summary>
    public Task<IReadOnlyDictionary<string, IReadOnlyList<EmailAIDataEntity>>> GetAiDataEntriesAsync(
        string accountEmail, IReadOnlyCollection<string> emailIds, CancellationToken ct = default)
        => Task.FromResult<IReadOnlyDictionary<string, IReadOnlyList<EmailAIDataEntity>>>(
            new Dictionary<string, IReadOnlyList<EmailAIDataEntity>>());

    /// <summary>
    /// A uid lookup always gives null.
    /// </summary>
    public Task<EmailEntity?> GetByUidAsync(string accountEmail, string folderRole, long uid,
        CancellationToken ct = default) => Task.FromResult<EmailEntity?>(null);

    /// <summary>
    /// The count is 0 regardless of what was written before.
    /// </summary>
    public Task<int> CountForAccountAsync(string accountEmail, CancellationToken ct = default) => Task.FromResult(0);

    /// <summary>
    /// The summaries sequence is never enumerated, so a lazily built sequence never runs.
    /// </summary>
    public Task UpsertSummariesAsync(string accountEmail, string folderRole, IEnumerable<IMessageSummary> summaries,
        CancellationToken ct = default) => Log("UpsertSummariesAsync");

    public Task MarkReadAsync(string accountEmail, string emailId, bool isRead, CancellationToken ct = default,
        string? processedBy = null) => Log("MarkReadAsync");

    /// <summary>
    /// Returns false without touching any state.
    /// </summary>
    public Task<bool> MarkFlaggedAsync(string accountEmail, string emailId, bool flagged,
        CancellationToken ct = default, string? processedBy = null)
    {
        Log("MarkFlaggedAsync");
        return Task.FromResult(false);
    }

    public Task DeleteAsync(string accountEmail, string emailId, CancellationToken ct = default)
        => Log("DeleteAsync");

    /// <summary>
    /// The folder, inbox type and archive flag are all ignored; the result is false.
    /// </summary>
    public Task<bool> ApplyLocalFolderMoveAsync(string accountEmail, string emailId, string folderRole,
        string inboxType, bool? isArchived = null, CancellationToken ct = default, string? processedBy = null)
    {
        Log("ApplyLocalFolderMoveAsync");
        return Task.FromResult(false);
    }

    /// <summary>
    /// labelsCsv is not parsed; the result is false.
    /// </summary>
    public Task<bool> ApplyLocalLabelsAsync(string accountEmail, string emailId, string labelsCsv,
        CancellationToken ct = default, string? processedBy = null)
    {
        Log("ApplyLocalLabelsAsync");
        return Task.FromResult(false);
    }

    /// <summary>
    /// Returns an already completed task, so the writes with no result can return it directly.
    /// </summary>
    private static Task Log(string op)
    {
        // Inside this class the name Log means this method, so the Serilog logger must be written
        // out in full.
        Serilog.Log.Debug("[Gallery] 대역 저장소 — {Op} 무시", op);
        return Task.CompletedTask;
    }
}
