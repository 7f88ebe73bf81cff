/*
 * Applies one envelope of server AI results to the local mail stores. Each entry with an id is
 * paired with the request target taken from the swag cache. Entries are then grouped by normalized
 * account, so each account's store is opened and saved once. For every mail found in its store,
 * the summary, action, status and inbox go onto the mail row and onto that mail's AI data row for
 * the chosen language. Ids are collected along the way and handed to the request manager after
 * every group has been tried. A group that fails to save is logged and does not stop the other
 * groups.
 */
using Lanrera.Windows.AiProposal.Models;
using Lanrera.Windows.Core;
using Lanrera.Windows.Imap;
using Lanrera.Windows.Models;
using Lanrera.Windows.ViewModels;
using Microsoft.EntityFrameworkCore;
using Serilog;

namespace Lanrera.Windows.AiProposal.Services;

/// <summary>
/// 서버 AI 결과(swag) 의 단일 입구 — 메일마다 요약·동작·상태를 그 메일 행과 언어별 AI 데이터 행에 적고,
/// 요청 대기 표시를 푼다. 메일이 저장소에 없으면(아직 동기화 전·지워짐) 건너뛴다.
/// 계정·언어는 보낼 때 남긴 요청 캐시가 먼저, 없으면 서버가 돌려준 계정과 지금 앱 언어.
/// </summary>
public sealed class AiResultIngestService
{
    private readonly PersistenceController _persistence;
    private readonly SyncCacheManager _swagCache;
    private readonly AiRequestManager _requests;

    public AiResultIngestService(PersistenceController persistence, SyncCacheManager swagCache, AiRequestManager requests)
    {
        _persistence = persistence;
        _swagCache = swagCache;
        _requests = requests;
    }

    /// <summary>swag 봉투 하나를 반영한다. 반영한 메일 수.</summary>
    public async Task<int> HandleSwagAsync(AiWebSocketEnvelope envelope, CancellationToken ct = default)
    {
        // An empty envelope returns 0 without clearing any request marks or writing the summary
        // log line.
        if (envelope.Data.Count == 0) return 0;
        var applied = 0;
        var resolved = new List<string>();
        foreach (var group in envelope.Data
                     .Where(e => !string.IsNullOrEmpty(e.Id))
                     .Select(e => (Mail: e, Target: _swagCache.TakeSwagRequest(e.Id, e.AccountEmail ?? string.Empty)))
                     .GroupBy(x => (x.Target.Account ?? x.Mail.AccountEmail ?? string.Empty).Trim().ToLowerInvariant()))
        {
            // Neither the target nor the mail names an account, so no store can be chosen. These
            // ids never reach the resolved list, and their pending marks stay.
            if (group.Key.Length == 0)
            {
                Log.Warning("[AiIngest] 계정 없는 결과 {Count}건 — 건너뜀", group.Count());
                continue;
            }
            try
            {
                // One context per account group, disposed when the group ends, so each store gets
                // at most one SaveChanges.
                await using var ctx = _persistence.OpenStoreFor(group.Key).Create();
                foreach (var (mail, target) in group)
                {
                    var entity = await ctx.Emails.FirstOrDefaultAsync(e => e.Id == mail.Id, ct).ConfigureAwait(false);
                    // The id is recorded before the existence check, so a mail missing from the
                    // store still counts as resolved even though nothing is applied. If the group
                    // later throws, the ids added so far stay resolved while none of that group's
                    // changes are saved.
                    resolved.Add(mail.Id);
                    if (entity == null) continue;

                    // A redacted summary counts as no summary, so the stored summary is left as it
                    // was rather than cleared.
                    var summary = mail.SummaryRedacted ? null : mail.AiSummary;
                    // SummaryStatus wins over Status when both are present.
                    var status = mail.SummaryStatus ?? mail.Status;
                    if (summary != null) entity.AiSummary = summary;
                    if (mail.Action != null) entity.Action = mail.Action;
                    if (status != null) entity.Status = status;
                    if (!string.IsNullOrEmpty(mail.Inbox)) entity.Inbox = mail.Inbox;

                    // The language cached with the request wins; otherwise the current app
                    // language's storage key is used.
                    var lang = target.Lang ?? AiSummaryLanguage.StorageKey();
                    var row = await ctx.EmailAIData
                        .FirstOrDefaultAsync(a => a.EmailId == mail.Id && a.Lang == lang, ct).ConfigureAwait(false);
                    // There is one AI data row per (EmailId, Lang) pair. A new row is created with
                    // a fresh Guid when none exists for this language.
                    if (row == null)
                        ctx.EmailAIData.Add(row = new EmailAIDataEntity { Id = Guid.NewGuid(), EmailId = mail.Id, Lang = lang });
                    if (summary != null) row.AiSummary = summary;
                    if (mail.Action != null) row.ActionJson = mail.Action;
                    if (status != null) row.Status = status;
                    // UpdatedAt is refreshed even when no field changed.
                    row.UpdatedAt = DateTime.UtcNow;
                    // The count covers mails found in the store, whether or not any field actually
                    // changed.
                    applied++;
                }
                await ctx.SaveChangesAsync(ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Only the masked account and the exception type name are logged.
                Log.Warning("[AiIngest] 결과 저장 실패 account={Account} code={Code}", LogPrivacy.MaskEmails(group.Key), ex.GetType().Name);
            }
        }

        // Runs once after all groups, including groups whose save failed.
        if (resolved.Count > 0) _requests.MarkRequestsResolved(resolved);
        Log.Information("[AiIngest] {Type} 결과 {Total}건 중 {Applied}건 반영", envelope.Type, envelope.Data.Count, applied);
        return applied;
    }
}
