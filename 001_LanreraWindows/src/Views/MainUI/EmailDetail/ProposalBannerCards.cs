/*
 * Builds the approval banner cards for a mail. Resolve prefers live, not-yet-processing queue
 * entries that match the mail, fills blank fields from the mail's stored proposal records, and
 * collapses duplicate cards. It falls back to the stored pending records only when no queue entry
 * matches. The helper methods choose which mails get cards, find a card by run id, pick the email
 * id for a decision, and work out which cards a broadcast change touches.
 * DefaultScheduleCalendarLabel supplies a calendar target label for calendar actions that name no
 * calendar.
 */
using Lanrera.Windows.ViewModels;
using Lanrera.Windows.Insights;
using Lanrera.Windows.Views.Proposal;
using Lanrera.Windows.Views.Workflow.Views;
using Lanrera.Windows.WorkflowEngine.Core;

namespace Lanrera.Windows.Views.MainUI.EmailDetail;

public static class ProposalBannerCards
{
    public static List<ProposalBannerData> Resolve(
        IMailRow email,
        MailProposal? action,
        IReadOnlyList<WorkflowApprovalManager.PendingApproval> pending,
        Func<IMailRow, string?> calendarLabel,
        Func<string, bool>? isResolved = null)
    {
        // Empty identifiers are dropped, so a queue entry whose EmailId is empty cannot match this
        // mail through an empty key.
        var emailKeys = new[] { email.Id, email.RfcMessageID, email.DedupeKey }
            .Where(k => !string.IsNullOrEmpty(k))
            .Select(k => k!)
            .ToList();
        var storedRunId = action?.RunId ?? string.Empty;
        // A null queue counts as empty. An entry matches when its EmailId equals any mail key
        // (ordinal) or its Id equals the stored proposal's RunId.
        var queueCards = (pending ?? Array.Empty<WorkflowApprovalManager.PendingApproval>())
            .Where(p => !p.IsProcessing)
            .Where(p => emailKeys.Contains(p.EmailId, StringComparer.Ordinal)
                     || (!string.IsNullOrEmpty(storedRunId) && p.Id == storedRunId))
            .ToList();
        // When any queue entry matches, the queue alone decides the cards and stored records only
        // fill gaps. The record path below is never mixed in.
        if (queueCards.Count > 0)
        {
            var seen = new HashSet<string>(StringComparer.Ordinal);
            var cards = new List<ProposalBannerData>();
            foreach (var p in queueCards)
            {
                // For each field the queue value wins unless it is null or empty; then the stored
                // record for the same run id is used, if one exists.
                var rec = action?.RecordFor(p.Id);
                var subj = NonEmpty(p.DraftSubject) ?? rec?.DraftSubject;
                var body = NonEmpty(p.DraftBody) ?? rec?.DraftBody;
                // Queue recipients are used only when the list has at least one entry; an empty
                // list falls back to the record.
                var recips = (p.DraftRecipients is { Count: > 0 } pr) ? pr : rec?.DraftRecipients;
                var schedTitle = NonEmpty(p.ScheduleTitle) ?? rec?.ScheduleTitle;
                var schedDate = NonEmpty(p.ScheduleDate) ?? rec?.ScheduleDate;
                var actType = NonEmpty(p.ActionType) ?? rec?.ActionType;
                var schedCal = NonEmpty(p.ScheduleCalendar) ?? rec?.ScheduleCalendar;
                // A card counts as a calendar action when its action type says so or it carries
                // any schedule title or date.
                var isCal = actType == "action_calendar"
                         || !string.IsNullOrEmpty(schedTitle)
                         || !string.IsNullOrEmpty(schedDate);
                // An explicit calendar wins. Otherwise only calendar actions ask the callback for
                // a label, and a null callback leaves the calendar null.
                var resolvedCal = NonEmpty(schedCal) ?? (isCal ? calendarLabel?.Invoke(email) : null);
                var buttonName = NonEmpty(p.ButtonName) ?? rec?.ButtonName;
                // Queue node outcomes are projected into rows only when present; otherwise the
                // record's rows are reused as they are.
                var targetOutcomes = p.NodeOutcomes is { Count: > 0 } pno
                    ? NodeOutcomeRows.Project(pno)
                    : rec?.NodeOutcomes;
                // MainUI이 이메일 단위로 조회하므로 한 작업에서 갈라진 브랜치(액션/다중회신/폴백)가
                // 카드로 중복되지 않게, 표시 슬롯(액션타입·버튼·초안·처리요약)을 키로 dedup.
                var dedupeKey = string.Join("␞", new[]
                {
                    actType, buttonName, subj, body, schedTitle, schedDate, resolvedCal,
                    recips is null ? null : string.Join(",", recips)
                }.Select(s => s ?? string.Empty));
                // Nulls become empty strings before joining, so null and "" compare equal. Two
                // branches with the same action type, button, draft, schedule and recipients yield
                // one card, and the first entry's RunId is kept.
                if (!seen.Add(dedupeKey))
                    continue;
                cards.Add(new ProposalBannerData(
                    RunId: p.Id,
                    EmailId: string.IsNullOrEmpty(p.EmailId) ? email.Id : p.EmailId,
                    ButtonName: buttonName,
                    ButtonColorHex: NonEmpty(p.ButtonColor) ?? rec?.ButtonColorHex,
                    Question: p.Question,
                    ProcessSummary: p.ProcessSummary,
                    DraftSubject: subj,
                    DraftBody: body,
                    DraftRecipients: recips,
                    ScheduleTitle: schedTitle,
                    ScheduleDate: schedDate,
                    ScheduleCalendar: resolvedCal,
                    ActionType: actType,
                    NodeOutcomes: targetOutcomes));
            }
            return cards;
        }

        // Record path: cards appear only while the stored proposal is flagged as awaiting
        // approval.
        if (action is null || !action.IsApprovalPending)
            return new List<ProposalBannerData>();

        // A record is shown when it is pending and isResolved does not return true. A null
        // isResolved hides nothing.
        return action.Records
            .Where(r => r.IsPending && isResolved?.Invoke(r.RunId) != true)
            .Select(r =>
            {
                var isCal = r.ActionType == "action_calendar"
                         || !string.IsNullOrEmpty(r.ScheduleTitle)
                         || !string.IsNullOrEmpty(r.ScheduleDate);
                var resolvedCal = NonEmpty(r.ScheduleCalendar) ?? (isCal ? calendarLabel?.Invoke(email) : null);
                return new ProposalBannerData(
                    RunId: r.RunId,
                    EmailId: email.Id,
                    ButtonName: r.ButtonName,
                    ButtonColorHex: r.ButtonColorHex,
                    Question: r.Question ?? InsightLocalizer.L("mainUI.approval.questionFallback"),
                    ProcessSummary: r.ProcessSummary ?? InsightLocalizer.L("mainUI.approval.processSummaryFallback"),
                    DraftSubject: r.DraftSubject,
                    DraftBody: r.DraftBody,
                    DraftRecipients: r.DraftRecipients,
                    ScheduleTitle: r.ScheduleTitle,
                    ScheduleDate: r.ScheduleDate,
                    ScheduleCalendar: resolvedCal,
                    ActionType: r.ActionType,
                    NodeOutcomes: r.NodeOutcomes);
            })
            .ToList();
    }

    /// <summary>
    /// Uses the mail's own proposal, the default calendar label, and the shared capsule's resolved
    /// check.
    /// </summary>
    public static List<ProposalBannerData> Resolve(IMailRow email, IReadOnlyList<WorkflowApprovalManager.PendingApproval> pending)
        => Resolve(email, MailActions.Of(email), pending, DefaultScheduleCalendarLabel,
                   MailApprovalCapsule.Shared.IsResolved);

    /// <summary>
    /// Hides cards whose RunId appears in the resolved set.
    /// </summary>
    public static List<ProposalBannerData> Visible(IEnumerable<ProposalBannerData> all, IReadOnlySet<string> resolved)
        => all.Where(d => !resolved.Contains(d.RunId)).ToList();

    private static string? NonEmpty(string? s) => string.IsNullOrEmpty(s) ? null : s;

    /// <summary>카드를 띄울 메일 목록(포커스 먼저, 중복 제거 — 포커스와 선택이 같으면 1장)</summary>
    public static IReadOnlyList<IMailRow> CardMails(IMailRow? focus, IEnumerable<IMailRow> rows)
    {
        // The focus mail goes first. Ids are compared ordinally, so a selected mail equal to the
        // focus appears once, and null rows are skipped.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var list = new List<IMailRow>();
        if (focus is not null && seen.Add(focus.Id)) list.Add(focus);
        foreach (var r in rows)
            if (r is not null && seen.Add(r.Id)) list.Add(r);
        return list;
    }

    /// <summary>브로드캐스트 runId로 화면에 떠 있는 카드(+소유 메일) 찾기 — 없으면 null</summary>
    public static (ProposalBannerData Card, IMailRow Mail)? FindCard(
        string? runId, IEnumerable<IMailRow> cards, Func<IMailRow, IReadOnlyList<ProposalBannerData>> visibleFor)
    {
        // Mails are scanned in order and the first visible card with this run id wins.
        if (string.IsNullOrEmpty(runId)) return null;
        foreach (var mail in cards)
        {
            var card = visibleFor(mail).FirstOrDefault(d => d.RunId == runId);
            if (card is not null) return (card, mail);
        }
        return null;
    }

    /// <summary>결정에 쓸 의미상 이메일 id: 대기 레코드 → 카드 소유 id → 포커스</summary>
    public static string? DecisionEmailId(
        string runId, IReadOnlyList<WorkflowApprovalManager.PendingApproval>? pending,
        ProposalBannerData? card, string? focusId)
    {
        // The queue entry's EmailId comes first, then the card's EmailId, then the focus id. For
        // example, a queue entry with an empty EmailId falls through to the card.
        var ownerId = pending?.FirstOrDefault(p => p.Id == runId)?.EmailId;
        return !string.IsNullOrEmpty(ownerId) ? ownerId!
             : !string.IsNullOrEmpty(card?.EmailId) ? card!.EmailId
             : focusId;
    }

    /// <summary>
    /// 판정 단위 브로드캐스트(등록·해소)가 이 메일 카드에 영향 주는가.
    /// 메일 키(같은 물리 메일의 여러 행 포함) 일치 OR 같은 RunId(팬아웃) — 다중회신(1문의 N회신)은
    /// 초안마다 슬롯 EmailId가 달라 팬아웃의 RunId가 유일한 연결고리.
    /// </summary>
    public static bool Affects(IMailRow mail, MailProposal? action, WorkflowApprovalManager.PendingApprovalChange change)
    {
        // A key match alone is enough. Otherwise the change must carry a run id that equals the
        // proposal's run id or any record's run id.
        if (mail is null || change is null) return false;
        if (KeyMatch(mail, change.EmailId)) return true;
        if (string.IsNullOrEmpty(change.RunId) || action is null) return false;
        var run = BareRunId(change.RunId);
        return BareRunId(action.RunId) == run
            || action.Records.Any(r => BareRunId(r.RunId) == run);
    }

    private static bool KeyMatch(IMailRow mail, string? emailId)
        => !string.IsNullOrEmpty(emailId)
           && (emailId == mail.Id || emailId == mail.RfcMessageID || emailId == mail.DedupeKey);

    /// <summary>
    /// Strips one leading '/', so "/abc" and "abc" compare equal. A null becomes an empty string.
    /// </summary>
    private static string BareRunId(string? runId) =>
        runId is ['/', .. var rest] ? rest : runId ?? string.Empty;

    /// <summary>판정 단위 브로드캐스트로 영향받는 카드 mail.Id 일괄 계산</summary>
    public static IReadOnlyList<string> AffectedCardIds(
        IEnumerable<IMailRow> cards,
        IReadOnlyCollection<WorkflowApprovalManager.PendingApprovalChange> changes,
        Func<IMailRow, MailProposal?>? actionOf = null)
    {
        var ids = new List<string>();
        // No changes means no affected ids.
        if (changes is null || changes.Count == 0) return ids;
        actionOf ??= MailActions.Of;
        foreach (var mail in cards)
        {
            // Each mail Id is reported at most once; mails with no Id are ignored.
            if (mail is null || string.IsNullOrEmpty(mail.Id) || ids.Contains(mail.Id)) continue;
            // A key match adds the mail without looking up its proposal, which saves the actionOf
            // call.
            if (changes.Any(c => KeyMatch(mail, c.EmailId)))
            {
                ids.Add(mail.Id);
                continue;
            }
            var action = actionOf(mail);
            // Mails without a proposal can only be affected by a key match.
            if (action is not null && changes.Any(c => Affects(mail, action, c)))
                ids.Add(mail.Id);
        }
        return ids;
    }

    public static string? DefaultScheduleCalendarLabel(IMailRow email)
    {
        var acct = email.AccountEmail;
        // With no account address there is no label, so the card shows no calendar.
        if (string.IsNullOrEmpty(acct)) return null;

        // 계정의 캘린더가 캐시에 있으면 실제 대상 캘린더를 표기한다 — 그게 아니면 일반 표기.
        try
        {
            // A cached primary calendar name gives a named label. A cache that only has calendars
            // gives the generic primary-calendar name. A failed lookup is logged at debug level
            // and falls through to the provider label.
            var named = RemindComposer.PrimaryCalendarNameFor(acct);
            if (named != null)
                return InsightLocalizer.L("wf.calendar.targetNamed", named, acct);
            if (RemindComposer.HasCalendarsFor(acct))
                return InsightLocalizer.L("wf.calendar.targetNamed",
                    InsightLocalizer.L("wf.calendar.primaryCalendarName"), acct);
        }
        catch (Exception ex)
        {
            Serilog.Log.Debug(ex, "[리딩펜/제안] 기본 캘린더 라벨 — 캐시 조회 실패 → 일반 표기");
        }

        var domain = acct.Contains('@') ? acct[(acct.LastIndexOf('@') + 1)..].ToLowerInvariant() : string.Empty;
        var provider = (domain is "outlook.com" or "hotmail.com" or "live.com" or "msn.com"
                        || domain.EndsWith(".onmicrosoft.com", StringComparison.Ordinal)
                        || domain.StartsWith("outlook.", StringComparison.Ordinal)) ? "Outlook" : "Google";
        return InsightLocalizer.L("wf.calendar.targetPrimary", provider, acct);
    }
}
