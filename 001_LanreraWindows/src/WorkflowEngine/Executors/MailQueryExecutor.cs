/*
 * Runs a workflow node that collects mail matching an optional sender, a keyword and a time
 * window, with no AI involved. It writes the rows, their combined content and their count into the
 * execution context for later nodes, and emits a result card. ResolveRange turns the node config
 * into a UTC window for the query. RangeOutcomeField rebuilds the same window in local time for
 * display. When the mail source is missing or the query throws, the node still continues and
 * StoreEmpty writes the same context keys with empty values, so downstream nodes always find them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Lanrera.Windows.Core;
using Lanrera.Windows.EmailLogic;
using Lanrera.Windows.Calendar;

using Lanrera.Windows.WorkflowEngine;
using Lanrera.Windows.WorkflowEngine.Core;
using Lanrera.Windows.ViewModels;
using Serilog;
using Lanrera.Windows.WorkflowEngine.Config;
using Lanrera.Windows.Views.Workflow.Model;

namespace Lanrera.Windows.WorkflowEngine.Executors
{
    /// <summary>
    /// 메일 수집 노드 — 발신자 · 키워드 · 기간 조건으로 메일을 조회한다.
    /// 기간의 기본은 현재 시각 기준 최근 30일이다. 조회는 함수 호출만 하고
    /// (AI 없음) 결과를 실행 컨텍스트에 적재해 뒤따르는 노드가 읽는다.
    /// </summary>
    public sealed class MailQueryExecutor : INodeExecutor
    {
        /// <summary>
        /// May be null; ExecuteAsync checks this before any query and falls back to an empty
        /// collection.
        /// </summary>
        private readonly IWorkflowMailQuerySource _mailQuery;
        /// <summary>
        /// Created once with the executor and reused for every execution this instance handles, in
        /// both the incremental and the full collect modes.
        /// </summary>
        private readonly MailQueryManager _manager = new();

        public MailQueryExecutor(IWorkflowMailQuerySource mailQuery)
        {
            _mailQuery = mailQuery;
        }

        public async Task<NodeExecutionResult> ExecuteAsync(WorkflowNode node, WorkflowExecutionContext context, CancellationToken ct = default)
        {
            var config = node.Config;
            // A missing limit becomes 100 and zero or negative values are raised to 1, so a
            // configured -5 queries at most one mail.
            var limit = Math.Max(1, config.MailQueryLimit ?? 100);
            var senderFilter = config.MailQuerySenderFilter?.Trim();
            // The keyword is trimmed and lowercased with the invariant culture before the query,
            // so the result card and log show the lowercased form, not what the user typed.
            var keyword = config.MailQueryKeyword?.Trim().ToLowerInvariant();
            var (start, end) = ResolveRange(config);

            if (_mailQuery == null)
            {
                // DB 없는 실행(템플릿 점검 등)에서는 빈 수집으로 통과한다.
                Log.Warning("[MailQueryExecutor] MailQuerySource 미가용 — 빈 수집으로 통과");
                StoreEmpty(context);
                return NodeExecutionResult.ContinueResult;
            }

            List<Dictionary<string, string>> rows;
            string content;
            // A blank or whitespace-only sender becomes null, which means no sender condition;
            // this same value decides whether the card gets a sender field.
            var senderArg = string.IsNullOrEmpty(senderFilter) ? null : senderFilter;
            var mode = config.MailQueryCollectMode.GetValueOrDefault();
            // Joining the workflow id and the node id gives each mail-query node in each workflow
            // its own incremental cursor.
            var stateKey = context.Workflow.Id + "." + node.Id;
            try
            {
                // Incremental mode takes only the `New` part of the manager's result and then
                // saves the proposed cursor. Any other mode, including a missing one (the enum's
                // zero value), runs a full collect over the window.
                if (mode == MailQueryCollectMode.Incremental)
                {
                    var key = stateKey;
                    var result = await _manager
                        .CollectIncrementalAsync(key, _mailQuery, senderArg, start, end, keyword, limit, ct)
                        .ConfigureAwait(false) ?? throw new InvalidOperationException("MailQuerySource unavailable");
                    rows = result.New.Rows;
                    content = result.New.Content;
                    // Saved only after the collect call returned a result. If the collect or this
                    // save throws, control lands in the catch below and the node continues with
                    // empty data.
                    MailIncrementTool.SaveCursor(key, result.ProposedCursor);
                }
                else
                {
                    var result = await _manager
                        .CollectMailsAsync(_mailQuery, senderArg, start, end, keyword, limit, ct)
                        .ConfigureAwait(false) ?? throw new InvalidOperationException("MailQuerySource unavailable");
                    rows = result.Rows;
                    content = result.Content;
                }
            }
            catch (Exception ex)
            {
                // A query failure does not stop the workflow: the node logs a warning, stores the
                // empty collection and reports continue.
                Log.Warning(ex, "[MailQueryExecutor] 메일 조회 실패 — 빈 수집으로 통과");
                StoreEmpty(context);
                return NodeExecutionResult.ContinueResult;
            }

            // Stored as a read-only list, so readers of "mail_rows" should expect that type.
            // StoreEmpty stores the same type.
            context.Store("mail_rows", (IReadOnlyList<Dictionary<string, string>>)rows);
            context.Store("collected_mail_content", content);
            context.Store("collected_mail_count", rows.Count);
            Log.Information(
                "[MailQueryExecutor] 메일 수집 완료 — mode={Mode}, 범위 {Start:yyyy-MM-dd HH:mm}~{End:yyyy-MM-dd HH:mm}(UTC), {Count}통(상한 {Limit}) · 발신자={Sender} · 키워드={Keyword}",
                mode, start, end, rows.Count, limit,
                senderArg == null ? "-" : (senderArg.Contains('@') ? LogPrivacy.MaskEmails(senderArg) : LogPrivacy.ShapeTagged(senderArg)),
                string.IsNullOrEmpty(keyword) ? "-" : LogPrivacy.ShapeTagged(keyword));
            // The card is built from the same trimmed sender and lowercased keyword that were
            // passed to the query.
            context.EmitOutcome(
                node,
                NodeOutcomeKind.MailQueryResult,
                OutcomeFields(config, senderArg, keyword, rows));
            return NodeExecutionResult.ContinueResult;
        }

        /// <summary>
        /// 결과 카드에 표시할 항목.
        /// </summary>
        internal static IReadOnlyList<NodeOutcomeField> OutcomeFields(
            WorkflowNodeConfig config,
            string senderArg,
            string keyword,
            IReadOnlyList<Dictionary<string, string>> rows,
            DateTime? nowLocal = null)
        {
            // The range field always comes first. `nowLocal` lets callers fix the clock; otherwise
            // DateTime.Now fills in the defaults.
            var fields = new List<NodeOutcomeField> { RangeOutcomeField(config, nowLocal ?? DateTime.Now) };
            if (!string.IsNullOrEmpty(senderArg))
            {
                fields.Add(new NodeOutcomeField("wf.outcome.mailQuery.sender", new NodeOutcomeValue.Text(senderArg)));
            }
            if (!string.IsNullOrEmpty(keyword))
            {
                fields.Add(new NodeOutcomeField("wf.outcome.mailQuery.keyword", new NodeOutcomeValue.Text(keyword)));
            }
            fields.Add(new NodeOutcomeField("wf.outcome.mailQuery.count", new NodeOutcomeValue.Count(rows.Count)));
            // The preview uses only the first five rows. Rows without a "subject" or with an empty
            // one are dropped, so three subject-less rows out of five leave two preview lines, and
            // no rows leaves no preview field.
            var preview = string.Join("\n", rows
                .Take(5)
                .Select(row => row.TryGetValue("subject", out var subject) ? subject : "")
                .Where(s => !string.IsNullOrEmpty(s))
                .Select(s => "- " + s));
            if (preview.Length > 0)
            {
                fields.Add(new NodeOutcomeField("wf.outcome.mailQuery.preview", new NodeOutcomeValue.Markdown(preview)));
            }
            return fields;
        }

        /// <summary>
        /// 조회에 쓰인 기간이 어떤 창으로 해석됐는지(로컬 시각 기준).
        /// 기본값이 채워지는 모드는 워크플로를 실행한 로컬 현재 시각 기준으로 보여 준다.
        /// </summary>
        private static NodeOutcomeField RangeOutcomeField(WorkflowNodeConfig config, DateTime nowLocal)
        {
            // This mirrors ResolveRange case by case but stays in local time and shows only dates,
            // so the card matches the window the query used.
            var mode = config.MailQueryRangeMode.GetValueOrDefault();
            switch (mode)
            {
                case MailQueryRangeMode.DateRange:
                {
                    // 양끝이 바뀌어 있으면 실행이 뒤집어 해석하므로 표시도 정규화한다.
                    var start = config.MailQueryStartDate ?? nowLocal.AddDays(-30);
                    var end = config.MailQueryEndDate ?? nowLocal;
                    var s = start <= end ? start : end;
                    var e = start <= end ? end : start;
                    return new NodeOutcomeField(
                        "wf.outcome.mailQuery.dateRange",
                        new NodeOutcomeValue.Text(
                            s.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)
                            + " ~ "
                            + e.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)));
                }
                case MailQueryRangeMode.YearMonth:
                {
                    // A missing year defaults to the current local year. A month outside 1 to 12,
                    // or no month, shows the year alone.
                    var year = config.MailQueryYear ?? nowLocal.Year;
                    var month = config.MailQueryMonth;
                    if (month is >= 1 and <= 12)
                    {
                        return new NodeOutcomeField(
                            "wf.outcome.mailQuery.yearMonth",
                            new NodeOutcomeValue.Text($"{year:0000}-{month.Value:00}"));
                    }
                    return new NodeOutcomeField(
                        "wf.outcome.mailQuery.yearMonth",
                        new NodeOutcomeValue.Text(year.ToString(System.Globalization.CultureInfo.InvariantCulture)));
                }
                default:
                    // Any mode other than DateRange or YearMonth shows the day count with the same
                    // clamp as ResolveRange: null gives 30, and 0 gives 1.
                    return new NodeOutcomeField(
                        "wf.outcome.mailQuery.recentDays",
                        new NodeOutcomeValue.Count(Math.Max(1, config.MailQueryDays ?? 30)));
            }
        }

        /// <summary>
        /// 수집 범위 → [시작, 끝] — UTC.
        /// RecentDays: 현재 시각 기준 최근 N일 / DateRange: 직접 정한 시작~종료 /
        /// YearMonth: 해당 연(또는 연월) 전체.
        /// </summary>
        private static (DateTime start, DateTime end) ResolveRange(WorkflowNodeConfig config)
        {
            // Only the recent-days branch uses UTC now. The other branches build local times and
            // convert them.
            var now = DateTime.UtcNow;
            var mode = config.MailQueryRangeMode.GetValueOrDefault();
            switch (mode)
            {
                case MailQueryRangeMode.DateRange:
                {
                    // 양끝이 뒤집혀 저장됐으면 빈 창이 되므로 정규화하고, 끝 경계는
                    // 종료일 23:59:59까지 포함한다.
                    var rawStart = config.MailQueryStartDate ?? DateTime.Now.AddDays(-30);
                    var rawEnd = config.MailQueryEndDate ?? DateTime.Now;
                    var s = rawStart <= rawEnd ? rawStart : rawEnd;
                    var e = rawStart <= rawEnd ? rawEnd : rawStart;
                    // The start is truncated to local midnight and the end is pushed to 23:59:59
                    // of its day. A start on the 10th and an end on the 5th are swapped into the
                    // 5th 00:00:00 to the 10th 23:59:59, both converted to UTC.
                    return (s.Date.ToUniversalTime(), e.Date.AddDays(1).AddSeconds(-1).ToUniversalTime());
                }
                case MailQueryRangeMode.YearMonth:
                {
                    var year = config.MailQueryYear ?? DateTime.Now.Year;
                    var month = config.MailQueryMonth; // 비면 연 전체
                    if (month is >= 1 and <= 12)
                    {
                        // Month 2 gives the 1st of February 00:00:00 to the last day of February
                        // 23:59:59 local. AddMonths handles the month length and leap years.
                        var s = new DateTime(year, month.Value, 1, 0, 0, 0, DateTimeKind.Local);
                        return (s.ToUniversalTime(), s.AddMonths(1).AddSeconds(-1).ToUniversalTime());
                    }
                    // With no valid month, the window is 1 January 00:00:00 to 31 December
                    // 23:59:59 local of the chosen year.
                    var y = new DateTime(year, 1, 1, 0, 0, 0, DateTimeKind.Local);
                    return (y.ToUniversalTime(), y.AddYears(1).AddSeconds(-1).ToUniversalTime());
                }
                default:
                {
                    // A missing day count gives 30 and zero or negatives give 1, so the window
                    // ends at the current UTC instant and starts that many days earlier.
                    var days = Math.Max(1, config.MailQueryDays ?? 30);
                    return (now.AddDays(-days), now);
                }
            }
        }

        /// <summary>
        /// Writes the same three keys as a successful run, with an empty list, empty string and
        /// zero, so later nodes can read them without checking for absence.
        /// </summary>
        private static void StoreEmpty(WorkflowExecutionContext context)
        {
            context.Store("mail_rows", (IReadOnlyList<Dictionary<string, string>>)new List<Dictionary<string, string>>());
            context.Store("collected_mail_content", string.Empty);
            context.Store("collected_mail_count", 0);
        }
    }
}
