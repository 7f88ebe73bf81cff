using Microsoft.EntityFrameworkCore;
using Lanrera.Windows.Core;
using Lanrera.Windows.Models;
using Lanrera.Windows.ViewModels;
using Lanrera.Windows.WorkflowEngine.Executors;
using Serilog;

namespace Lanrera.Windows.WorkflowEngine.Core;

/// <summary>
/// 워크플로우 이메일 액션 저장소 — 모든 계정 DB 에서 emailId 로 행을 찾아
/// flow 가 추가한 tasks 를 읽고 갱신한다.
/// </summary>
public sealed class WorkflowMailActionResolver : IWorkflowMailActionStore, IWorkflowMailActionRowWriter
{
    private readonly PersistenceController _persistence;
    private readonly Func<IReadOnlyList<string>> _accounts;

    public WorkflowMailActionResolver(
        PersistenceController persistence,
        Func<IReadOnlyList<string>> accounts)
    {
        _persistence = persistence;
        _accounts = accounts;
    }

    public async Task<string?> FetchActionJsonAsync(string emailId, CancellationToken ct = default)
    {
        if (string.IsNullOrEmpty(emailId)) return null;

        // Accounts are searched in order and the first non-empty JSON wins; later accounts holding
        // the same id are not read.
        foreach (var account in Accounts())
        {
            try
            {
                await using var dbCtx = _persistence.OpenStoreFor(account).Create();
                // EmailEntity.Action 을 우선하고, 없으면 EmailAIData.ActionJson 을 읽는다.
                string? json = await dbCtx.Emails.AsNoTracking()
                    .Where(e => e.Id == emailId && e.Action != null)
                    .Select(e => e.Action)
                    .FirstOrDefaultAsync(ct);
                // The AI data row is read only when the email row has no Action in this account.
                json ??= await dbCtx.EmailAIData.AsNoTracking()
                    .Where(a => a.EmailId == emailId && a.ActionJson != null)
                    .Select(a => a.ActionJson)
                    .FirstOrDefaultAsync(ct);
                if (!string.IsNullOrEmpty(json))
                    return json;
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[WorkflowMailAction] action 조회 실패 ({Account})",
                    LogPrivacy.MaskEmails(account));
            }
        }

        return null;
    }

    public Task UpdateActionAsync(string emailId, string actionJson, CancellationToken ct = default)
        => UpdateActionRowsAsync(emailId, actionJson, ct);

    /// <summary>
    /// action 을 본인 행에 저장하고 <b>실제로 갱신된 행 수</b>를 돌려준다(0 = 메일 행 없음).
    /// 계정을 전부 순회하고 <b>같은 emailId 행을 모두</b> 갱신한다.
    /// </summary>
    public async Task<int> UpdateActionRowsAsync(string emailId, string actionJson, CancellationToken ct = default)
    {
        // A missing id writes nothing and returns 0, the same as when no mail row is found.
        if (string.IsNullOrEmpty(emailId))
        {
            Log.Warning("[WorkflowMailAction] 갱신 건너뜀 — 메일 id 없음");
            return 0;
        }

        int written = 0;
        int accounts = 0;
        int failedAccounts = 0;
        foreach (var account in Accounts())
        {
            accounts++;
            try
            {
                await using var dbCtx = _persistence.OpenStoreFor(account).Create();
                var mails = await dbCtx.Emails.Where(e => e.Id == emailId).ToListAsync(ct);
                // Without an email row the AI data rows in that account are left unchanged too.
                if (mails.Count == 0) continue; // tombstone(사용자 삭제) → EmailEntity 신규 생성 금지
                foreach (var m in mails) m.Action = actionJson;
                // AI data rows get the same JSON so the fallback read in FetchActionJsonAsync
                // cannot return an older value.
                var liveAis = await dbCtx.EmailAIData.Where(a => a.EmailId == emailId).ToListAsync(ct);
                foreach (var ai in liveAis)
                {
                    ai.ActionJson = actionJson;
                    ai.UpdatedAt = DateTime.UtcNow;
                }
                // Each account saves on its own; a failure in one does not roll back accounts
                // already saved.
                await dbCtx.SaveChangesAsync(ct);
                // Only email rows count; AI data rows updated alongside are not added, e.g. 2
                // accounts with one mail row each return 2.
                written += mails.Count;
            }
            catch (Exception ex)
            {
                failedAccounts++;
                Log.Warning(ex, "[WorkflowMailAction] action 갱신 실패 ({Account})",
                    LogPrivacy.MaskEmails(account));
            }
        }

        if (written == 0)
        {
            // 로그 조용한 실패 방지 — 메일을 못 찾아 승인 메타(대기/적용)가 저장되지 않은
            // 경우, 로그에 "실패"조차 남지 않으면 원인(emailId 형식 변경·계정 누락)을 추적할
            // 수 없다.
            Log.Warning(
                "[WorkflowMailAction] 갱신 대상 없음 — 메일 행 0 mail={MailTag} (계정 {Accounts}개 · 실패 {Failed}개) — 메일 카드에 승인 메타가 남지 않는다",
                LogPrivacy.MailTag(emailId), accounts, failedAccounts);
        }
        return written;
    }

    /// <summary>
    /// Blank names are dropped and case-only duplicates removed so no store is opened or updated
    /// twice.
    /// </summary>
    private IEnumerable<string> Accounts()
    {
        return _accounts().Where(a => !string.IsNullOrWhiteSpace(a))
            .Distinct(StringComparer.OrdinalIgnoreCase);
    }
}
