/*
 * Builds a set of disabled test workflows, each wiring one group of workflow node types into a
 * runnable chain. It returns them together with sample data sheets, one NodeTestFunction record
 * per node and the reasons for anything it skipped. Build calls one method per workflow, and each
 * method drives a G builder. G registers its workflow in the shared NodeTestSeed as soon as it is
 * constructed, adds nodes while recording their functions, wires the connections and finally calls
 * Finish to lay out the cards. The seeder in this document then stores each workflow whose name is
 * new, plus the sheets whose WorkflowId matches it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lanrera.Windows.Views.Workflow.Model;
using Lanrera.Windows.WorkflowEngine.Config;
using Lanrera.Windows.WorkflowEngine.Core;

namespace Lanrera.Windows.WorkflowEngine.DevSeed;

/// <summary>
/// 노드 테스트 워크플로우 세트(Node Test Workflow Set).
///
/// 「실행해서 기능이 되는지」를 확인하는 워크플로우들을 만든다.
/// 기능 묶음마다 워크플로우 하나를 두고, 입력 전 상태로 두지 않고 쓸 수 있는 값까지 채워서 둔다
/// (받은 메일 처리, 답장 발송, 일정 등록, 메일 리포트, 웹 검색, 조직 메일).
/// 만든 워크플로우는 모두 꺼진 상태로 둔다.
/// </summary>
public static class NodeTestWorkflowSet
{
    /// <summary>
    /// 이 세트가 만든 워크플로우 이름의 접두사.
    /// </summary>
    public const string NamePrefix = "[노드테스트]";

    /// <summary>
    /// Always returns a new seed. NT1, NT2, NT4 and NT5 are built unconditionally; NT3 and NT6 need
    /// a non-empty calendar or organization id and otherwise add only a Skipped message, so a seed
    /// holds four to six workflows.
    /// </summary>
    public static NodeTestSeed Build(NodeTestSeedInput input)
    {
        var seed = new NodeTestSeed();
        // Call order matters for end nodes: End marks as primary only the first end recorded
        // anywhere in the seed, so NT1's end is the primary one and every later end is labelled
        // auxiliary.
        Nt1Inbox(seed, input);
        Nt2Send(seed, input);
        if (!string.IsNullOrEmpty(input.CalendarId))
            Nt3Calendar(seed, input);
        else
            seed.Skipped.Add("NT3 — 캘린더를 찾지 못해 일정을 넣을 곳이 없다");
        Nt4Report(seed, input);
        Nt5Web(seed, input);
        if (!string.IsNullOrEmpty(input.OrganizationId))
            Nt6Organization(seed, input);
        else
            seed.Skipped.Add("NT6 — 이 계정에 조직이 없다");
        return seed;
    }

    // ───── NT1 받은 메일 처리(본 흐름)─────

    private static void Nt1Inbox(NodeTestSeed seed, NodeTestSeedInput i)
    {
        // G prefixes this title with NamePrefix, so the stored name starts with "[노드테스트]". That
        // prefix is what the seeder's replace mode matches when it deletes an earlier set.
        var w = new G(seed, "NT1 받은 메일 처리 — 거르기 → 분류 → 본문 편집 → 첨부 저장",
            $"시험: 켜고, 다른 계정에서 {i.Account} 로 제목에 [NT1] 이 들어간 메일(첨부 1개 이상)을 보낸다.\n" +
            "기대: 메일에 「노드테스트」 라벨 · 읽음 · 중요 표시 → 실행 기록에 워터마크 붙은 본문 → 다운로드 폴더(날짜별)에 첨부 저장.\n" +
            "[NT1] 이 없는 메일은 거르기에서 바로 끝난다. 끝나면 끈다.");

        // Fires on mail arriving at the seeding account itself, so the test mail has to come from
        // another account to that address.
        var a = w.Add(WorkflowNodeType.TriggerEmailAddress, "시작: 받은 메일", "받는 계정 주소로 시작",
            c => c.TargetEmails = new List<string> { i.Account });
        // The filter's output 0 carries matching mail on to classification, while output 1 is
        // wired straight to the end below, so mail without "[NT1]" in the subject stops here.
        var b = w.Add(WorkflowNodeType.ActionFilter, "거르기: 제목에 [NT1]", "규칙 — 제목 contains · 참/거짓 갈래",
            c => Rules(c, FilterLogicOperator.And, Rule(FilterField.Subject, FilterCondition.Contains, "[NT1]")));
        var d = w.Add(WorkflowNodeType.ActionMailClassify, "분류: 라벨 + 읽음 + 중요", "라벨 · 읽음 · 중요", c =>
        {
            c.MailEditLabels = new List<MailEditLabel> { new() { Name = "노드테스트" } };
            c.MailEditActions = Actions(MailEditActionType.MarkRead, MailEditActionType.MarkImportant);
        });
        var e = w.Add(WorkflowNodeType.ActionMailEdit, "본문 편집: 워터마크", "워터마크(뒤에 붙이기)",
            c =>
            {
                c.MailEditBodyMode = MailEditBodyMode.Watermark;
                // The braces are literal text because this string is not interpolated; the
                // placeholder stays in the config as written.
                c.MailEditWatermarkText = "[노드테스트 처리 {{날짜시간}}]";
                c.MailEditWatermarkPosition = WatermarkPosition.Append;
            });
        var f = w.Add(WorkflowNodeType.ActionAttachment, "첨부 저장: 다운로드(날짜별)", "전부 저장 · 날짜별 폴더 · 다운로드",
            c =>
            {
                c.AttachmentCondition = AttachmentCondition.All;
                c.AttachmentAutoFolder = AttachmentFolderRule.ByDate;
                c.AttachmentSaveDir = FileSearchDir.Downloads;
            });
        // End is created after every other node so that its label and primary flag reflect all the
        // ends already recorded across the seed.
        var z = w.End();

        // The third argument 1 selects the filter's second output. Together with the f-to-z link,
        // the end receives two incoming connections, which makes Finish push it one step lower.
        w.Link(a, b); w.Link(b, d); w.Link(b, z, 1);   // 거짓 갈래 = 거름
        w.Link(d, e); w.Link(e, f); w.Link(f, z);
        w.Finish();
    }

    // ───── NT2 답장 발송(세트에서 실제로 메일을 보내는 유일한 흐름)─────

    private static void Nt2Send(NodeTestSeed seed, NodeTestSeedInput i)
    {
        var w = new G(
            seed,
            "NT2 답장 발송 — 요약 → 파일 찾기 ∥ 수신자 추천 → 답장 작성 → 초안 검토 → 발송",
            $"⚠\uFE0F 세트에서 실제로 메일을 보내는 유일한 워크플로우. 받는 사람은 {i.Account} 하나로 고정돼 있다(추천 결과는 실행 기록에서만 본다).\n" +
            "시험: 문서·다운로드 폴더에 문서 파일이 있는지 확인하고, 켠 뒤 메일 1통을 보낸다. 실행되면 바로 끈다(켜 둔 동안 오는 모든 메일에 반응한다).\n" +
            $"기대: 승인 카드(초안 검토)와 임시보관함 초안 → 승인하면 {i.Account} 로 답장이 찾은 파일을 첨부해 발송 · 초안 삭제. 거절하면 보내지 않는다.");

        // primary is false because NT1 already records the primary TriggerEmailAddress function.
        // NT2 and NT3 use this trigger only to start their chains.
        var trigger = w.Add(WorkflowNodeType.TriggerEmailAddress, "(보조) 시작: 받은 메일", "받는 계정 주소로 시작",
            c => c.TargetEmails = new List<string> { i.Account }, primary: false);
        // No configuration delegate is passed, so the summary keeps whatever defaults
        // WorkflowNodeTypeUI.Create gives it; it is the primary summary record in the seed.
        var sum = w.Add(WorkflowNodeType.ActionMailSummary, "메일 요약", "트리거 메일 요약(8신호)");
        var file = w.Add(WorkflowNodeType.ActionFile, "파일 찾기: 관련 문서 1개", "파일 찾기 — 하나 · 문서/다운로드",
            c =>
            {
                c.FileAiEnabled = true;
                c.FileAiPrompt = "이 메일 내용과 관련된 문서 파일 1개";
                c.FileSearchDirs = new List<FileSearchDir> { FileSearchDir.Documents, FileSearchDir.Downloads };
                c.FileSelectMode = FileSelectMode.Single;
                c.FileTypeGroups = new List<FileTypeGroup> { Lanrera.Windows.WorkflowEngine.Core.FileTypeGroup.Document, FileTypeGroup.Spreadsheet };
                c.FileUseMailContext = true;
            });
        // Suggested addresses never reach the outgoing mail, because the compose node below fixes
        // RecipientEmails to the account itself.
        var rec = w.Add(WorkflowNodeType.ActionRecipientSuggestion, "수신자 추천", "스마트 추천",
            c =>
            {
                c.RecipientSuggestionType = RecipientSuggestionType.Smart;
                c.RecipientSuggestionPrompt = "이 메일 내용을 함께 알아야 할 사람";
                c.RecipientSuggestionMaxCount = 3;
            });
        var comp = w.Add(WorkflowNodeType.ActionComposeMail, "답장 작성(받는 사람 = 나)", "AI 답장 · 받는 사람 지정 · 두 갈래 합류(모두 기다림)",
            c =>
            {
                // 수신자 = 이 계정 한 명(받은 편지함에서 「나에게 보낸 메일」로 검증하기 위해 고정).
                c.ComposeMailMode = ComposeMailMode.Ai;
                c.AiPrompt = "이 메일에 답장해 줘. 찾은 파일을 첨부했다고 한 줄 덧붙여 줘.";
                c.RecipientEmails = new List<string> { i.Account };
                c.DraftAccountEmail = i.Account;
                // WaitAll makes composition wait for both branches that fan out from the summary,
                // file search and recipient suggestion.
                c.MergeMode = MergeMode.WaitAll;
            });
        var app = w.Add(WorkflowNodeType.ActionHumanApproval, "승인: 초안 검토", "초안 검토(임시보관함 초안)",
            c =>
            {
                c.ApprovalMode = HumanApprovalMode.DraftReview;   // 발송 전에 사람이 초안을 검토한다
                c.DraftAccountEmail = i.Account;                  // 보관함도 그 계정 것으로 고정
            });
        // Compose, approval and send all set the same DraftAccountEmail, so the draft is written,
        // reviewed and sent through one mailbox.
        var send = w.Add(WorkflowNodeType.ActionBulkMail, "메일 발송", "발송 · 찾은 파일 첨부", c => c.DraftAccountEmail = i.Account);
        var z = w.End();

        // sum has two outgoing links and comp has two incoming ones, forming the fork and join.
        // The end has a single incoming link, so Finish leaves it where the layout puts it.
        w.Link(trigger, sum); w.Link(sum, file); w.Link(sum, rec); w.Link(file, comp); w.Link(rec, comp);
        w.Link(comp, app); w.Link(app, send); w.Link(send, z);
        w.Finish();
    }

    // ───── NT3 일정 등록(승인 뒤 실제 쓰기)─────

    private static void Nt3Calendar(NodeTestSeed seed, NodeTestSeedInput i)
    {
        var w = new G(
            seed,
            "NT3 일정 등록 — 요약 → 일정 제안 → 승인(일정 카드) → 일정 생성",
            "⚠\uFE0F 세트에서 실제로 일정을 만드는 유일한 워크플로우(승인 뒤). 대상: 이 계정의 기본 캘린더.\n" +
            "시험: 켜고, 본문에 날짜·시각을 적은 메일(예: 「10월 20일 오후 3시에 30분 미팅 가능할까요?」)을 보낸다. 실행되면 바로 끈다.\n" +
            "기대: 일정 제안 카드가 뜨고, 승인하면 캘린더에 30분 일정이 생긴다. 거절하면 만들지 않는다.");

        // trigger·summary 는 보조로 센다.
        var trigger = w.Add(WorkflowNodeType.TriggerEmailAddress, "(보조) 시작: 받은 메일", "받는 계정 주소로 시작",
            c => c.TargetEmails = new List<string> { i.Account }, primary: false);
        // A null delegate leaves the creation defaults in place. primary is false because NT2
        // already holds the primary summary record.
        var sum = w.Add(WorkflowNodeType.ActionMailSummary, "(보조) 메일 요약", "트리거 메일 요약(8신호)", null, primary: false);
        var cal = w.Add(WorkflowNodeType.ActionCalendar, "일정 제안: 메일 속 약속", "일정 제안(메일에서 추출 · 30분)",
            c =>
            {
                c.CalendarActionType = CalendarActionType.CreateEvent;
                // Build calls this method only when CalendarId is non-empty, so the target
                // calendar here is never null or empty.
                c.CalendarCreateTargetCalendar = i.CalendarId;
                c.CalendarAiPrompt = "메일에 적힌 약속을 일정으로 만들어 줘.";
                c.CalendarEventDuration = 30;
            });
        var app = w.Add(WorkflowNodeType.ActionHumanApproval, "승인: 일정 카드", "AI 제안(일정 카드)", c =>
        {
            // Uses the AI-proposal card instead of draft review, which NT2 already exercises; the
            // button caption is the only proposal setting given.
            c.ApprovalMode = HumanApprovalMode.AiProposal;
            c.ProposalButtonName = "일정 등록";
        });
        var create = w.Add(WorkflowNodeType.ActionCalendarPropose, "일정 생성", "제안한 일정을 캘린더에 만들기");
        var z = w.End();

        // A straight chain with no branches: every link uses output 0 and input 0.
        w.Link(trigger, sum); w.Link(sum, cal); w.Link(cal, app); w.Link(app, create); w.Link(create, z);
        w.Finish();
    }

    // ───── NT4 메일 리포트(매일 08:30)─────

    private static void Nt4Report(NodeTestSeed seed, NodeTestSeedInput i)
    {
        var w = new G(
            seed,
            "NT4 메일 리포트(매일 08:30) — 수집 → 집계 → DB 기록 → 보고서",
            "시험: 「1회 실행」 을 누른다(켜면 매일 08:30 에 돈다).\n" +
            "기대: 최근 30일 메일을 주 단위·보낸 사람별로 집계 → DB 「[노드테스트] 메일 집계」 에 행으로 기록 → 문서함에 AI 보고서 「[노드테스트] 메일 리포트」. 메일함은 바뀌지 않는다.");

        var trigger = w.Add(WorkflowNodeType.TriggerSchedule, "시작: 매일 08:30", "매일 정해진 시각",
            c =>
            {
                // 세트에서 유일한 일정 — 시험은 「1회 실행」 으로 돈다.
                c.TriggerScheduleFrequency = "daily";
                c.TriggerScheduleHour = 8;
                c.TriggerScheduleMinute = 30;
                // The cron fields are minute, then hour, so this string means 08:30 daily and
                // repeats Hour 8 and Minute 30 above. Changing the time means changing both.
                c.ScheduleCronExpression = "30 8 * * *";
                c.ScheduleAccountEmail = i.Account;
            });
        var query = w.Add(WorkflowNodeType.ActionMailQuery, "메일 수집: 최근 30일", "최근 N일 수집",
            c =>
            {
                c.MailQueryRangeMode = MailQueryRangeMode.RecentDays;
                c.MailQueryDays = 30;
                c.MailQueryLimit = 200;
            });
        var agg = w.Add(WorkflowNodeType.ActionMailAggregate, "메일 집계: 주별 · 보낸 사람", "주 단위 · 보낸 사람별 · 통수",
            c =>
            {
                c.MailAggBucket = MailTrendBucket.Week;
                c.MailAggDimension = MailTrendDimension.Sender;
                c.MailAggMetric = MailTrendMetric.Count;
                c.MailAggTopN = 5;
            });
        // A new sheet is created by the node itself, so unlike NT5 no sample sheet goes into
        // seed.Sheets for this workflow. Only the count column is Number; the others use Col's
        // Text default.
        var db = w.Add(WorkflowNodeType.ActionDataSheet, "DB 쓰기: 집계 행", "쓰기 — 새 시트 · 집계 행 자동 추가", c =>
        {
            c.DataSheetNodeRole = DataSheetNodeRole.Standard;
            c.DataSheetMode = DataSheetMode.Write;
            c.DataSheetWriteMode = DataSheetWriteMode.AddRow;
            c.DataSheetCreateNewSheet = true;
            c.DataSheetNewSheetName = $"{NamePrefix} 메일 집계";
            c.DataSheetNewSheetColumns = new List<DataSheetColumn>
            {
                Col("period"), Col("group"), Col("count", DataSheetColumnType.Number),
                Col("unread_pct"), Col("attach_pct")
            };
        });
        var rep = w.Add(WorkflowNodeType.ActionDocument, "문서: AI 보고서", "보고서 — AI 작성", c =>
        {
            c.DocumentType = WorkflowDocumentType.Report;
            c.DocumentTitle = $"{NamePrefix} 메일 리포트";
            c.DocumentAiGenerate = true;
            // The placeholder is literal text here; the string is not interpolated.
            c.DocumentAiPrompt = "아래 집계표로 최근 한 달 메일 흐름 보고서를 써 줘.\n{{mail_agg_table}}";
        });
        var z = w.End();

        // 본선: 메일 수집 → 집계 → 보고서, 집계의 데이터 출구는 DB 쓰기로
        w.Link(trigger, query); w.Link(query, agg);
        // Wires agg's data output 1 into the sheet's data input 1. This is the DB node's only
        // connection, so Finish treats it as a write card and places it below agg.
        w.WriteBind(agg, db);
        // The main line bypasses the DB node, and the aggregate feeds the report directly.
        w.Link(agg, rep); w.Link(rep, z);
        w.Finish();
    }

    // ───── NT5 웹 검색(수동)─────

    private static void Nt5Web(NodeTestSeed seed, NodeTestSeedInput i)
    {
        var w = new G(
            seed,
            "NT5 웹 검색(수동) — DB 검색어 → 웹 검색 → 알림",
            "시험: 「1회 실행」 을 누른다. 견본 DB 「[노드테스트] 검색어」(키워드 1행)가 같이 만들어져 있다 — 키워드를 바꿔 다시 실행해도 된다.\n" +
            "기대: DB 의 키워드로 웹 검색(결과 3개 정리) → 앱 알림 「웹 검색 끝」. 결과 본문은 실행 기록에서 본다.");

        // 검색어는 DB 에서 읽는다.
        var sheet = Sheet(seed, w.Wf.Id, $"{NamePrefix} 검색어",
            new[] { Col("키워드") },
            new[] { new[] { "Avalonia UI 12" } });
        var manual = w.Add(WorkflowNodeType.TriggerManual, "시작: 수동 실행", "1회 실행으로만 시작");
        // The read node points at the sample sheet built just above by both Id and Name. That
        // sheet carries this workflow's Id, so the seeder saves it right after creating the
        // workflow.
        var db = w.Add(WorkflowNodeType.ActionDataSheet, "DB 읽기: 검색어", "읽기 — 기존 시트 · 전체 행", c =>
        {
            c.DataSheetNodeRole = DataSheetNodeRole.Standard;
            c.DataSheetMode = DataSheetMode.Read;
            c.DataSheetReadScope = DataSheetReadScope.All;
            c.DataSheetId = sheet.Id;
            c.DataSheetName = sheet.Name;
        });
        var crawl = w.Add(WorkflowNodeType.ActionWebCrawl, "웹 검색: {{키워드}} 최신 소식", "웹 검색(결과 정리)", c =>
        {
            c.WebCrawlMode = WebCrawlMode.Search;
            // The placeholder text matches the sample sheet's only column name, "키워드".
            c.WebCrawlSearchQuery = "{{키워드}} 최신 소식";   // DB 에서 읽은 키워드를 쓴다
            c.WebCrawlMaxResults = 3;
            c.WebCrawlOutputMode = WebCrawlOutputMode.Document;
        });
        var alarm = w.Add(WorkflowNodeType.ActionAlarm, "알림: 웹 검색 끝", "앱 알림(제목·본문)", c =>
        {
            c.AlarmTitle = $"{NamePrefix} 웹 검색 끝";
            c.AlarmBody = "{{web_title}}";
        });
        // Passing the account makes this the only end whose config gets a DraftAccountEmail.
        var z = w.End(i.Account);

        // The DB node has no main-line link. Its only connection is the read binding into crawl's
        // data input, which Finish leaves out of auto layout and uses to place the card above
        // crawl.
        w.Link(manual, crawl); w.ReadBind(db, crawl);
        w.Link(crawl, alarm); w.Link(alarm, z);
        w.Finish();
    }

    // ───── NT6 조직 메일 ─────

    private static void Nt6Organization(NodeTestSeed seed, NodeTestSeedInput i)
    {
        var w = new G(
            seed,
            "NT6 조직 메일 — 조직 사람이 보낸 메일에 라벨",
            "시험: 켜고, 첫 조직에 속한 사람에게서 메일이 오기를 기다린다(또는 그 사람에게 보내 달라고 한다).\n" +
            "기대: 그 메일에 「조직메일」 라벨. ※ 코드 읽기로는 조직 시작 노드가 지금 메일로 발화하지 않는다 — 라벨이 안 붙으면 그 확인이다.");
        // Build reaches this method only with a non-empty OrganizationId, so the list holds one
        // real id.
        var trigger = w.Add(WorkflowNodeType.TriggerOrganization, "시작: 조직 사람의 메일", "조직 지정",
            c => c.TargetOrganizationIds = new List<string> { i.OrganizationId });
        // primary is false because NT1 holds the primary ActionMailClassify record.
        var lab = w.Add(WorkflowNodeType.ActionMailClassify, "(보조) 분류: 「조직메일」 라벨", "라벨",
            c => c.MailEditLabels = new List<MailEditLabel> { new() { Name = "조직메일" } }, primary: false);
        var z = w.End();

        w.Link(trigger, lab); w.Link(lab, z);
        w.Finish();
    }

    // ───── 묶는 도구(G)와 규칙·채움 도우미 ─────

    /// <summary>
    /// 한 워크플로우 안에서 「노드 만들기 → 기능 기록 → 연결 잇기 → 배치」를 도맡는 만듦이.
    /// </summary>
    private sealed class G
    {
        private readonly NodeTestSeed _seed;
        /// <summary>
        /// Public so that callers such as NT5 can read Wf.Id before any node exists.
        /// </summary>
        public readonly WorkflowDefinition Wf;

        public G(NodeTestSeed seed, string name, string description)
        {
            _seed = seed;
            // Every workflow starts disabled, and this prefixed name is the one copied into each
            // NodeTestFunction.Workflow.
            Wf = new WorkflowDefinition { Name = $"{NamePrefix} {name}", Description = description, IsEnabled = false };
            seed.Workflows.Add(Wf);
        }

        /// <summary>
        /// Nodes are appended in call order. The function text and primary flag come from the
        /// caller, except for End, which computes its own flag.
        /// </summary>
        public WorkflowNode Add(WorkflowNodeType type, string name, string function, Action<WorkflowNodeConfig>? cfg = null, bool primary = true)
        {
            // Every node starts at WorkflowPoint.Zero. Finish relies on this, treating a DB card
            // still at Zero as not yet placed.
            var node = WorkflowNodeTypeUI.Create(type, WorkflowPoint.Zero);   // 배치는 Finish 에서 한다
            node.Name = name;
            cfg?.Invoke(node.Config);
            Wf.Nodes.Add(node);
            _seed.Functions.Add(new NodeTestFunction(Wf.Name, node.Id, type, function, primary));
            return node;
        }

        /// <summary>
        /// Both conditions perform the same lookup with no node added in between, so the label and
        /// flag agree. For example, NT1's end becomes "끝" with primary true, and NT2's becomes
        /// "(보조) 끝" with primary false.
        /// </summary>
        public WorkflowNode End(string? account = null) =>
            Add(WorkflowNodeType.EndSimple, (_seed.Functions.Any(f => f.NodeType == WorkflowNodeType.EndSimple && f.IsPrimary) ? "(보조) " : "") + "끝",
                "종료", c => { if (account != null) c.DraftAccountEmail = account; },
                primary: !_seed.Functions.Any(f => f.NodeType == WorkflowNodeType.EndSimple && f.IsPrimary));

        /// <summary>
        /// Always targets input 0; fromOutput selects which output branch the link leaves from.
        /// </summary>
        public void Link(WorkflowNode from, WorkflowNode to, int fromOutput = 0) =>
            Wf.Connections.Add(new WorkflowConnection { FromNodeId = from.Id, ToNodeId = to.Id, FromOutputIndex = fromOutput, ToInputIndex = 0 });

        /// <summary>읽기: DB(1번 출력) → 노드(데이터 입구 1번)</summary>
        public void ReadBind(WorkflowNode db, WorkflowNode host) =>
            Wf.Connections.Add(new WorkflowConnection { FromNodeId = db.Id, ToNodeId = host.Id, FromOutputIndex = 1, ToInputIndex = 1 });

        /// <summary>쓰기: 노드(데이터 출구 1번) → DB(데이터 입구 1번)</summary>
        public void WriteBind(WorkflowNode host, WorkflowNode db) =>
            Wf.Connections.Add(new WorkflowConnection { FromNodeId = host.Id, ToNodeId = db.Id, FromOutputIndex = 1, ToInputIndex = 1 });

        /// <summary>
        /// 배치 규칙:
        /// 본선(DB 카드가 아닌 노드)은 AutoLayoutTool 이 자동 배치한다. 데이터 회선(1번 출구 → 1번 입구)은 넣지 않는다.
        /// 끝 하나에 회선이 둘 이상 들어오면 그 끝을 한 단계(CompactBoundaryHeight + 24) 아래로 밀어낸다.
        /// DB 카드는 마지막에 자기와 이어진 노드 위(읽기) 또는 아래(쓰기)에 놓고,
        /// 다른 카드와 겹치면 같은 방향으로 한 단계씩 비켜 놓는다.
        /// </summary>
        public void Finish()
        {
            var main = Wf.Nodes.Where(n => !n.IsDataSheetFamily).ToList();
            // Only cards with IsDataSheetFamily false are laid out, and any connection from output
            // 1 to input 1 (a data binding) is excluded. NT1's filter branch, from output 1 to
            // input 0, still counts.
            AutoLayoutTool.ApplyLayout(main, Wf.Connections.Where(c => !(c.FromOutputIndex == 1 && c.ToInputIndex == 1)).ToList());
            double extra = AutoLayoutTool.CompactBoundaryHeight + 24;
            // Counts every incoming connection to an End-category node. NT1's end has two, so it
            // moves down by extra; a single-link end stays put.
            foreach (var n in main.Where(n => n.NodeType.Category() == WorkflowNodeCategory.End && Wf.Connections.Count(c => c.ToNodeId == n.Id) > 1))
                n.Position = new WorkflowPoint(n.Position.X, n.Position.Y + extra);

            foreach (var db in Wf.Nodes.Where(n => n.IsDataSheetFamily))
            {
                var conn = Wf.Connections.FirstOrDefault(c => c.FromNodeId == db.Id);
                // A connection leaving the DB card means a read binding, so the host is its
                // target. Otherwise the host is the source of the first connection into the card.
                // A DB card with no connection at all makes First throw InvalidOperationException.
                var hostId = conn?.ToNodeId ?? Wf.Connections.First(c => c.ToNodeId == db.Id).FromNodeId;
                var host = Wf.Nodes.First(n => n.Id == hostId);
                // A read card goes to host Y minus extra and a write card to host Y plus extra,
                // matching the above-or-below rule in the summary.
                int sign = conn != null ? -1 : 1;
                var pos = new WorkflowPoint(host.Position.X, host.Position.Y + sign * extra);
                // Skips the card itself, its host and DB cards still at Zero, then keeps stepping
                // the same way while any other card overlaps. For example, if host Y is h and a
                // card already sits at h − extra, the read card ends up at h − 2·extra.
                while (Wf.Nodes.Any(o => o.Id != db.Id && o.Id != host.Id &&
                         (!o.IsDataSheetFamily || o.Position != WorkflowPoint.Zero) &&
                         CardsOverlap(o.Position, pos)))
                    pos = new WorkflowPoint(pos.X, pos.Y + sign * extra);
                db.Position = pos;
            }
        }

        /// <summary>
        /// Uses strict bounds: (0,0) and (100,90) overlap, but (0,0) and (0,96) do not.
        /// </summary>
        public static bool CardsOverlap(WorkflowPoint a, WorkflowPoint b) =>
            Math.Abs(a.X - b.X) < 128 && Math.Abs(a.Y - b.Y) < 96;
    }

    private static FilterRule Rule(FilterField field, FilterCondition condition, string value) =>
        new() { Field = field, Condition = condition, Value = value };

    private static void Rules(WorkflowNodeConfig c, FilterLogicOperator op, params FilterRule[] rules)
    {
        c.FilterType = FilterType.Rules;
        c.FilterLogicOperator = op;
        c.FilterRules = rules.ToList();
    }

    private static List<MailEditAction> Actions(params MailEditActionType[] types) =>
        types.Select(t => new MailEditAction { Type = t }).ToList();

    private static DataSheetColumn Col(string name, DataSheetColumnType type = DataSheetColumnType.Text) =>
        new() { Name = name, Type = type };

    /// <summary>견본 시트를 만든다 — 각 행의 값은 열 순서대로 열 Id 에 담는다.</summary>
    private static WorkflowDataSheet Sheet(NodeTestSeed seed, string workflowId, string name, DataSheetColumn[] columns, string[][] rows)
    {
        // The spread copies the column references into the sheet's own collection, so row keys
        // taken from these same objects match the sheet's columns.
        var sheet = new WorkflowDataSheet { WorkflowId = workflowId, Name = name, Columns = [.. columns] };
        // Values are matched to columns by position. A row shorter than the column list throws
        // IndexOutOfRangeException, extra values are ignored, and duplicate column Ids make
        // ToDictionary throw.
        foreach (var values in rows)
            sheet.Rows.Add(new DataSheetRow
            {
                Cells = columns.Select((c, k) => (c.Id, values[k])).ToDictionary(p => p.Id, p => p.Item2)
            });
        // Stored in the seed only; the seeder saves it after its workflow's Create succeeds.
        seed.Sheets.Add(sheet);
        return sheet;
    }
}
