using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using Lanrera.Windows.Utilities;
using Lanrera.Windows.Views.Workflow.SettingsPanels;
using Lanrera.Windows.WorkflowEngine.Config;
using Lanrera.Windows.WorkflowEngine.Core;

namespace Lanrera.Windows.WorkflowEngine.Core;

public static class DataNodeLoaderTool
{
    public const string EmptyPlaceholder = "(none)";
    public const string NoSubjectPlaceholder = "(no subject)";

    /// <summary>타겟 계정 해석. 트리거 계정이 있으면 그 단일 계정, 없으면 전체 계정. 트리거 노드가 없으면 (Action 설정 등) 전체.
    /// 레거시 AccountLabel 의 ok 값을 닫힌 기본으로: 트리거 없음 → 알림/보고서 농도에 맞게 전체 계정.</summary>
    public static IReadOnlyList<string> ResolveTargetAccounts(string? triggerAccountEmail, IEnumerable<string>? allAccounts)
    {
        // A trigger account always wins, and the account list is then ignored completely.
        if (!string.IsNullOrEmpty(triggerAccountEmail)) return [triggerAccountEmail];
        // Empty entries are dropped, so the result may be empty even when a list was given.
        return allAccounts is null ? [] : allAccounts.Where(a => !string.IsNullOrEmpty(a)).ToList();
    }

    /// <summary>그래프의 예약 트리거 노드에서 조회 기간 설정을 읽는다. 없으면 전체({All}).</summary>
    public static ScheduleReportRange ResolveReportRange(IEnumerable<WorkflowNode>? nodes)
        => nodes?.FirstOrDefault(n => n.NodeType == WorkflowNodeType.TriggerSchedule)?.Config.ScheduleReportRange ?? ScheduleReportRange.All;

    /// <summary>ScheduleReportRange → 기간 시작일열. All = null(전체). now/firstDay 주입(문화권 주입 방식 유지).
    /// StartOfWeek 는 주입된 firstDay(없으면 현재 문화권) 기준 — 서버 로캘/ICU 가 달라도 테스트가 결정적.</summary>
    public static DateTime? StartDate(ScheduleReportRange range, DateTime? now = null)
    {
        // When now is omitted, local time is used. Callers that compare against stored UTC values
        // rely on the conversion done in ReceivedQuery.
        var n = now ?? DateTime.Now;
        return range switch
        {
            ScheduleReportRange.ThisWeek => StartOfWeek(n),
            ScheduleReportRange.ThisMonth => new DateTime(n.Year, n.Month, 1),
            ScheduleReportRange.ThisQuarter => new DateTime(n.Year, ((n.Month - 1) / 3) * 3 + 1, 1),
            ScheduleReportRange.Last7Days => n.AddDays(-7),
            ScheduleReportRange.Last14Days => n.AddDays(-14),
            ScheduleReportRange.Last30Days => n.AddDays(-30),
            ScheduleReportRange.Last90Days => n.AddDays(-90),
            ScheduleReportRange.All => null,
            _ => null
        };
    }

    /// <summary>firstDay 주입 가능한 주 시작(기본 = 현재 문화권). 변형 테스트가 기대식과 동일한지 검증하도록 internal.</summary>
    internal static DateTime StartOfWeek(DateTime now, DayOfWeek? firstDay = null)
    {
        var day = firstDay ?? CultureInfo.CurrentCulture.DateTimeFormat.FirstDayOfWeek;
        // Adding 7 before the modulo keeps the difference non-negative. For example, a Wednesday
        // with a Monday first day gives (7+2)%7 = 2 days back, and a Sunday with a Monday first
        // day gives (7-1)%7 = 6.
        var diff = (7 + (now.DayOfWeek - day)) % 7;
        return now.Date.AddDays(-diff);
    }

    /// <summary>카테고리 분포 합류.</summary>
    public static Dictionary<string, int> MergeCategoryCounts(IEnumerable<IReadOnlyDictionary<string, int>> parts)
    {
        var sum = new Dictionary<string, int>();
        if (parts is null) return sum;
        foreach (var part in parts)
        {
            if (part is null) continue;
            foreach (var kv in part)
                sum[kv.Key] = sum.GetValueOrDefault(kv.Key) + kv.Value;
        }
        return sum;
    }

    /// <summary>최신순(Date desc) 정렬 후 상위 limit개(동률 순서는 보존). Date null 은 최소 취급 — 어떤 시각보다 앞선다
    /// (LoadEmailSummaries 의 최신순 가정 의존 제거; 미확인 발송 자동화에서 가장 오래된 건 의존 해소).</summary>
    public static List<MailboxArchiveLoaderTool.EmailSummary> TakeMostRecent(IEnumerable<MailboxArchiveLoaderTool.EmailSummary>? emails, int limit = 10)
    {
        if (emails is null || limit <= 0) return [];
        // OrderByDescending is a stable sort, so items with equal dates keep their input order.
        // Null dates sort last because they are treated as DateTime.MinValue.
        return emails.OrderByDescending(e => e.Date ?? DateTime.MinValue).Take(limit).ToList();
    }

    /// <summary>브리핑 카테고리 표시 총계 — 기간 수신 건수가 있으면 그것, 없으면 전체 수신 건수.</summary>
    public static int CategoryTotal(int periodReceived, int totalReceived)
        => periodReceived > 0 ? periodReceived : totalReceived;

    /// <summary>메일함 요약 — "N received, M sent"(English 호환 형식, UI 번역 대상).</summary>
    public static string MailboxSummaryText(int received, int sent) => $"{received} received, {sent} sent";

    /// <summary>"N emails" 건수 표기(English 호환 형식).</summary>
    public static string EmailCountText(int count) => $"{count} emails";

    /// <summary>메일 목록 포맷. brief=true (제목만 -> 용), false (제목+발신자).
    /// 날짜표기 UI 로캘(EmailLocale) — 사람이 읽는 리포트.</summary>
    public static string FormatEmailList(IReadOnlyList<MailboxArchiveLoaderTool.EmailSummary>? emails, bool brief = true)
    {
        // An empty or null list yields the placeholder instead of an empty string, so the report
        // line is never blank.
        if (emails is null || emails.Count == 0) return EmptyPlaceholder;
        return string.Join("\n", emails.Select(email =>
        {
            var dir = email.IsOutgoing ? "→" : "←";
            // A missing date leaves the brackets empty ("[]") rather than dropping them, which
            // keeps the column layout.
            var date = email.Date is { } d ? EmailLocale.FormatApp(d, "M/d HH:mm") : string.Empty;
            var subject = string.IsNullOrEmpty(email.Subject) ? NoSubjectPlaceholder : email.Subject;
            return brief ? $"{dir} [{date}] {subject}" : $"{dir} [{date}] {email.Sender}: {subject}";
        }));
    }

    /// <summary>카테고리 분포 포맷. 개수 desc, "Name count (N%)" (English 호환 형식, UI 번역 대상).</summary>
    public static string FormatCategoryBreakdown(IReadOnlyDictionary<string, int>? categories, int total)
    {
        // A total of 0 or less returns early, before the division below can run.
        if (categories is null || categories.Count == 0 || total <= 0) return EmptyPlaceholder;
        return string.Join(", ", categories.OrderByDescending(kv => kv.Value)
            .Select(kv =>
            {
                // Math.Round uses banker's rounding by default, so 1 out of 40 (2.5%) shows as 2%.
                // The rounded percentages need not add up to 100.
                var pct = (int)Math.Round((double)kv.Value / total * 100);
                return $"{kv.Key} {kv.Value} ({pct}%)";
            }));
    }

    /// <summary>조회기간 표시 이름(현재 UI 로캘).</summary>
    public static string ReportRangeDisplayName(ScheduleReportRange range) => range switch
    {
        ScheduleReportRange.ThisWeek => WorkflowLocalizer.L("wf.scheduleReportRange.thisWeek"),
        ScheduleReportRange.ThisMonth => WorkflowLocalizer.L("wf.scheduleReportRange.thisMonth"),
        ScheduleReportRange.ThisQuarter => WorkflowLocalizer.L("wf.scheduleReportRange.thisQuarter"),
        ScheduleReportRange.Last7Days => WorkflowLocalizer.L("wf.scheduleReportRange.last7Days"),
        ScheduleReportRange.Last14Days => WorkflowLocalizer.L("wf.scheduleReportRange.last14Days"),
        ScheduleReportRange.Last30Days => WorkflowLocalizer.L("wf.scheduleReportRange.last30Days"),
        ScheduleReportRange.Last90Days => WorkflowLocalizer.L("wf.scheduleReportRange.last90Days"),
        ScheduleReportRange.All => WorkflowLocalizer.L("wf.scheduleReportRange.all"),
        _ => WorkflowLocalizer.L("wf.scheduleReportRange.all"),
    };

    /// <summary>타겟 계정 표시 라벨(보고서 계정행) — 단일이면 계정 메일, 다중이면 전체 개수.
    /// DataNodeExecutor.AccountLabel 의 라벨 부분 추출(동작 무변경).</summary>
    public static string AccountLabel(IReadOnlyList<string> targetAccounts)
        => targetAccounts.Count == 1 ? targetAccounts[0] : $"전체 {targetAccounts.Count}개 계정";

    /// <summary>MCP 조회 대상 계정 — 지정 계정이 있으면 그 단일 계정, 없으면 연결된 전체 계정(빈 값 제외).</summary>
    public static IReadOnlyList<string> ResolveMcpAccounts(string? account, IEnumerable<string>? linkedEmails)
    {
        if (!string.IsNullOrEmpty(account)) return [account];
        return linkedEmails is null ? [] : linkedEmails.Where(a => !string.IsNullOrEmpty(a)).ToList();
    }

    /// <summary>MCP 응답용 행 매핑 — subject/sender/isOutgoing, 날짜가 있으면 date(ISO 8601 "o").</summary>
    public static List<Dictionary<string, object>> MapForMcp(IEnumerable<MailboxArchiveLoaderTool.EmailSummary>? summaries)
    {
        var rows = new List<Dictionary<string, object>>();
        if (summaries is null) return rows;
        foreach (var summary in summaries)
        {
            var row = new Dictionary<string, object>
            {
                ["subject"] = string.IsNullOrEmpty(summary.Subject) ? NoSubjectPlaceholder : summary.Subject,
                ["sender"] = summary.Sender,
                ["isOutgoing"] = summary.IsOutgoing,
            };
            // The date key is left out entirely when there is no date, rather than being set to
            // null.
            if (summary.Date is { } d)
                row["date"] = d.ToString("o", CultureInfo.InvariantCulture);
            rows.Add(row);
        }
        return rows;
    }

    /// <summary>앞에서부터 limit개. null 또는 limit ≤ 0 이면 빈 목록.</summary>
    public static List<T> TakeLimit<T>(IEnumerable<T>? rows, int limit)
    {
        if (rows is null || limit <= 0) return [];
        return rows.Take(limit).ToList();
    }

    public static class Keys
    {
        /// <summary>스레드 누적 답장 시간순(발신·수신 구분 + 본문) — 현재 회신 타이밍 다중턴용.</summary>
        public const string ThreadHistory = "스레드기록";

        /// <summary>스레드 전체 메일 원문(발신·수신 + 제목·본문) — 답장 전체만 쓸 때 스레드 전문 제공(C안 네이밍 예외: 입력형 '스레드' 유지).</summary>
        public const string ThreadFull = "스레드전체";

        /// <summary>발신자별 이전 대화 기록(받은+보낸 시간순) — 답장 모드 기본 컨텍스트.</summary>
        public const string SenderHistory = "발신자대화기록";

        public const string OrganizationName = "조직이름";
        public const string OrganizationDomain = "조직도메인";

        /// <summary>전체 메일 기록(받은+보낸, 최신순) - 분석·찾기(ReAct) + 전체분석.</summary>
        public const string MailboxAll = "전체메일보관함";

        /// <summary>전체 받은 메일(최신순) - 분석·찾기(ReAct).</summary>
        public const string ReceivedAll = "전체받은메일";

        /// <summary>전체 보낸 메일(최신순) - 분석·찾기(ReAct).</summary>
        public const string SentAll = "전체보낸메일";

        public const string RecentReplies = "최근답장";
        public const string RecentSent = "최근발송";
        public const string ReceivedInPeriod = "기간받은메일";
        public const string SentInPeriod = "기간보낸메일";

        /// <summary>트리거 예약 조회 기간(프롬프트 삽입용, reportRangeDisplayName 매핑).</summary>
        public const string ReportRange = "조회기간";

        /// <summary>보낸메일 수신자 집계 요약(부분 데이터 정직성 — 결과에 인용해야 할 주요 수신자).</summary>
        public const string TopSenders = "상위발신자";

        /// <summary>받은메일 무응답 카테고리 분포 요약.</summary>
        public const string CategoryBreakdown = "카테고리비중";
    }
}
