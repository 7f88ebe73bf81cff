using MailKit;
using Microsoft.EntityFrameworkCore;
using Lanrera.Windows.Core;
using Lanrera.Windows.Data;
using Lanrera.Windows.Models;

namespace Lanrera.Windows.Repositories;

/// <summary>이메일 캐시 Repository 계약.</summary>
public interface IEmailRepository
{
    /// <summary>
    /// Defaults page 500 rows from the start; skip and take page through the folder in the
    /// repository's order.
    /// </summary>
    Task<IReadOnlyList<EmailEntity>> GetEmailsAsync(string accountEmail, string folderRole, int skip = 0, int take = 500, CancellationToken ct = default);
    Task<EmailEntity?> GetByIdAsync(string accountEmail, string emailId, CancellationToken ct = default);

    /// <summary>다수 메일의 본문 텍스트를 한 번의 쿼리로 조회. 키는 emailId, 값은 (TextBody, HtmlBody).</summary>
    Task<IReadOnlyDictionary<string, (string? TextBody, string? HtmlBody)>> GetBodyTextsAsync(
        string accountEmail, IReadOnlyCollection<string> emailIds, CancellationToken ct = default);
    /// <summary>다수 메일의 AI 분석 점수 데이터를 bulk 조회. 키는 emailId, 값은 해당 메일의 AIDataEntityList column에서 파싱한 점수 목록(여러 entry일 수 있음).</summary>
    Task<IReadOnlyDictionary<string, IReadOnlyList<EmailAIDataEntity>>> GetAiDataEntriesAsync(
        string accountEmail, IReadOnlyCollection<string> emailIds, CancellationToken ct = default);

    /// <summary>본문·헤더 컬럼 EF 로딩 없이 보낸사람~AIDataEntityList·추출정보만 조회. 채팅 구조 추출(ChatProcessingSql)과 같은 컬럼 범위.</summary>
    Task<IReadOnlyList<EmailEntity>> GetEmailHeadersAsync(string accountEmail, string folderRole, int skip = 0, int take = 500, CancellationToken ct = default);

    /// <summary>검색할 body(HTML 태그 제거 + MimeKit 텍스트 추출 + 수취인 메일 주소)에
    /// term(LIKE %term% 의미, 대소문자 무시)이 포함된 Email.EmailId 목록.
    /// SQLite의 LIKE는 ASCII에서 기본 대소문자 무시.</summary>
    Task<IReadOnlyList<string>> GetIdsWithBodyContainingAsync(string accountEmail, string term, CancellationToken ct = default);

    /// <summary>
    /// Looks up by IMAP UID inside one folder, since a UID is unique only within its folder.
    /// </summary>
    Task<EmailEntity?> GetByUidAsync(string accountEmail, string folderRole, long uid, CancellationToken ct = default);
    Task<int> CountForAccountAsync(string accountEmail, CancellationToken ct = default);
    /// <summary>
    /// Writes MailKit summaries into the given folder for the account; summaries already cached are
    /// updated rather than duplicated.
    /// </summary>
    Task UpsertSummariesAsync(string accountEmail, string folderRole, IEnumerable<IMessageSummary> summaries, CancellationToken ct = default);
    /// <summary>
    /// processedBy is optional and only labels who made the change.
    /// </summary>
    Task MarkReadAsync(string accountEmail, string emailId, bool isRead, CancellationToken ct = default,
        string? processedBy = null);
    /// <summary>
    /// Unlike MarkReadAsync this returns a bool, so a caller can tell whether the flag change was
    /// applied.
    /// </summary>
    Task<bool> MarkFlaggedAsync(string accountEmail, string emailId, bool flagged, CancellationToken ct = default,
        string? processedBy = null);
    Task DeleteAsync(string accountEmail, string emailId, CancellationToken ct = default);

    /// <summary>로컬 폴더 이동 결과를 Id 기준으로 반영. 성공 시 true, emailId 불일치면 false.</summary>
    Task<bool> ApplyLocalFolderMoveAsync(string accountEmail, string emailId, string folderRole, string inboxType,
        bool? isArchived = null, CancellationToken ct = default, string? processedBy = null);

    /// <summary>라벨(CSV) 로컬 갱신. 성공 시 true, emailId 불일치면 false.</summary>
    Task<bool> ApplyLocalLabelsAsync(string accountEmail, string emailId, string labelsCsv,
        CancellationToken ct = default, string? processedBy = null);

    /// <summary>The folder roles the account's local rows carry (each once).</summary>
    Task<IReadOnlyList<string>> GetLocalScopeFolderRolesAsync(string accountEmail, CancellationToken ct = default);

    /// <summary>Every row of one folder role of the account, newest first (no window).</summary>
    Task<IReadOnlyList<EmailEntity>> GetEmailsForScopedFolderAsync(string accountEmail, string folderRole, CancellationToken ct = default);

    /// <summary>
    /// The newest <paramref name="take"/> rows of the account's local mailbox. The "inbox" scope is
    /// the whole mailbox (every folder role; the list filters by tab afterwards); any other scope
    /// names one folder role.
    /// </summary>
    Task<IReadOnlyList<EmailEntity>> GetEmailsForLocalFolderAsync(string accountEmail, string folderScope, int take = 500, CancellationToken ct = default);

    /// <summary>다중 선택 경량 로드 — Id 집합으로 헤더만(본문 컬럼 제외). 사라진 Id는 결과에서 빠짐.</summary>
    Task<IReadOnlyList<EmailEntity>> GetEmailHeadersByIdsAsync(
        string accountEmail, IReadOnlyCollection<string> ids, CancellationToken ct = default)
        => Task.FromResult<IReadOnlyList<EmailEntity>>(null!);
}
