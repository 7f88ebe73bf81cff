using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;

namespace Lanrera.Windows.WorkflowEngine.Core;

/// <summary>
/// 데이터 노드의 EF 메일 조회 지원(data-node-io-extraction.md M1). 계정/발신자(회신 기본)/기간/스레드로 `Emails` 를 좁혀 AI 설명 테이블
/// 생성에 쓰이는 `MailboxArchiveLoaderTool.EmailSummary` 로 매핑한다. 월드 셸의 IEmailRepository 대신 같은 컨텍스트/프로젝션을 직접 쓴다.
/// 모든 메서드는 호출자가 쥔 컨텍스트만 사용한다(새 컨텍스트 생성 금지 — 호출처의 `_ctxGate` 보호 유지).
/// </summary>
public static class DataNodeFetchSupport
{
    /// <summary>받은 편지함 조회 — `Optimize_DbIndexes` 복합 인덱스(AccountEmail,IsOutgoing,Timestamp) 범위 스캔. 최신순 정렬·건수는 호출처 책임.</summary>
public static IQueryable<Lanrera.Windows.Models.EmailEntity> ReceivedQuery(Lanrera.Windows.Data.EmailDbContext ctx, string account, DateTime? since = null)
    {
        // Trash and spam are filtered before the account and direction conditions reach the
        // caller, so every query built from here already excludes them.
        var q = MailboxArchiveLoaderTool.ExcludeTrashSpam(
            ctx.Emails.AsNoTracking().Where(e => e.AccountEmail == account && !e.IsOutgoing));
        if (since is { } s)
        {
            // The bound is converted to the stored UTC form first; comparing a local DateTime
            // directly would shift the window by the local offset.
            var su = MailboxArchiveLoaderTool.ToStoredUtc(s);
            q = q.Where(e => e.Timestamp >= su);
        }
        return q;
    }

    /// <summary>발신자(회신 기본) 대화 기록 — 주소 정확 일치(ToRecipients 부분 포함). 정렬·건수는 호출처 책임(기존 노드 계약 계승).</summary>
public static IQueryable<Lanrera.Windows.Models.EmailEntity> SenderHistoryQuery(Lanrera.Windows.Data.EmailDbContext ctx, string email, string account)
    {
        // The input is lowercased once on the client, and the stored side is lowercased inside the
        // query, so matching ignores case on both sides.
        var lower = email.ToLowerInvariant();
        // The recipient match is a substring test, so a short address can also match a longer one
        // that contains it. The null guards keep rows without a sender or recipients out of the
        // match.
        return MailboxArchiveLoaderTool.ExcludeTrashSpam(ctx.Emails.AsNoTracking().Where(e => e.AccountEmail == account
            && ((e.Email != null && e.Email.ToLower() == lower) || (e.ToRecipients != null && e.ToRecipients.ToLower().Contains(lower)))));
    }

    /// <summary>스레드 메일 기록(답장 전체 등) — ThreadID+계정. 정렬·건수는 호출처 책임.</summary>
public static IQueryable<Lanrera.Windows.Models.EmailEntity> ThreadHistoryQuery(Lanrera.Windows.Data.EmailDbContext ctx, long threadId, string account)
        => MailboxArchiveLoaderTool.ExcludeTrashSpam(ctx.Emails.AsNoTracking().Where(e => e.ThreadID == threadId && e.AccountEmail == account));

    /// <summary>쿼리 결과를 설명 테이블용 EmailSummary(최신순 그대로)로 매핑 — `MemberIds` 는 비운다(병합 전). `ArchiveLoader.LoadEmailsAsync` 를 쓰지 않는
    /// 이유(EXCEPT 뷰 + 발신자=내계정 → ToRecipients 로 재작성들이 SQLite 분석 복잡도 한도 초과 실증). 순수 EntityFramework 조회라 컨텍스트에 맞는 DB 가
    /// 무슨 뷰·분석기에서도 안전. 완전 대량은 ct 취소·Verbose 로그로 폴백.</summary>
    public static async Task<List<MailboxArchiveLoaderTool.EmailSummary>> FetchAndMapAsync(IQueryable<Lanrera.Windows.Models.EmailEntity> query, CancellationToken ct = default)
    {
        // Any failure except cancellation returns an empty list, so callers cannot tell "no mail"
        // from "query failed" except through the Verbose log.
        try
        {
            // This line materialises the entire result. Callers must apply ordering and Take on
            // the query beforehand, or the whole period is loaded.
            var entities = await query.ToListAsync(ct).ConfigureAwait(false);
            return MailboxArchiveLoaderTool.Map(entities);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            Serilog.Log.Verbose(ex, "[DataNodeFetchSupport] 메일 조회 실패 — 빈 목록으로 폴백");
            return [];
        }
    }

    /// <summary>같은 쿼리의 전체 건수(대량 기간 조회 시 건수/분포 대신 건수표기). 실패 시 0, 취소는 그대로 전파.</summary>
public static async Task<int> CountEmailsAsync(IQueryable<Lanrera.Windows.Models.EmailEntity> query, CancellationToken ct = default)
    {
        // Cancellation is rethrown, but every other error yields 0, the same value as an empty
        // mailbox.
        try { return await query.CountAsync(ct).ConfigureAwait(false); }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            Serilog.Log.Verbose(ex, "[DataNodeFetchSupport] 메일 건수 조회 실패 — 0 으로 폴백");
            return 0;
        }
    }
}
