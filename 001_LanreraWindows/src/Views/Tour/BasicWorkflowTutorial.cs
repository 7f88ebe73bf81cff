/*
 * Runs a guided tutorial in which the user builds a mail-to-calendar workflow and progress is
 * detected by polling the editor, not by events. BuildSteps produces the ordered step list, giving
 * each step a target key and, for gated steps, a wait key. Attach creates a fresh tutorial
 * workflow, subscribes to run-once results and starts a 400 ms timer whose ticks call Poll on the
 * UI thread. Poll tests the current step's wait key against the tutorial editor's nodes and
 * connections. Finish stops polling, then deletes the created event and the workflow.
 */
using Serilog;
using Lanrera.Windows.Views.Workflow;
using Lanrera.Windows.Views.Workflow.ViewModels;
using Lanrera.Windows.ViewModels;
using Lanrera.Windows.WorkflowEngine.Config;
using Lanrera.Windows.WorkflowEngine.Core;

namespace Lanrera.Windows.Views.Tour;

/// <summary>
/// '기본 튜토리얼' — 첫 튜토리얼.
///
/// 메일이 오면 개요를 만들고, 일정이면 캘린더에 추가하는 자동화를 따라 만들면서
/// 워크플로우의 생김새와 쓰는 법을 함께 배운다:
/// 메일 수신 → (처음부터 있던 시작 신호선을 치움) → 메일 개요 생성 → 캘린더 점검(AI) → 새 일정을 추가 → 마침.
/// 실행은 1회 하고, 만든 일정과 튜토리얼 워크플로우는 마칠 때 지운다.
/// 워크플로우 섹션을 떠나야 하는 단계(캘린더 확인·마침)는 페이지를 옮긴다.
/// </summary>
public sealed class BasicWorkflowTutorial
{
    /// <summary>
    /// Node kinds are matched against NodeType.ToString() in First, so each value must equal the
    /// enum member's name.
    /// </summary>
    private const string KindTrigger = "TriggerEmailAddress";
    private const string KindSummary = "ActionMailSummary";
    private const string KindProposal = "ActionCalendar";
    private const string KindCreate = "ActionCalendarPropose";
    private const string KindEnd = "EndSimple";

    /// <summary>
    /// Wait keys are the cases in Satisfied. WaitTriggerEmail also serves as its step's name, so
    /// that step's title key is "basicTutorial.triggerEmail.title".
    /// </summary>
    private const string WaitTriggerEmail = "triggerEmail";
    private const string WaitStartEndRemoved = "startEndRemoved";
    private const string WaitSummaryAdded = "summaryAdded";
    private const string WaitSummaryLinked = "summaryLinked";
    private const string WaitProposalAdded = "proposalAdded";
    private const string WaitProposalLinked = "proposalLinked";
    private const string WaitCalendarChosen = "calendarChosen";
    private const string WaitCreateAdded = "createAdded";
    private const string WaitCreateLinked = "createLinked";
    private const string WaitEndLinked = "endLinked";
    private const string WaitRunOk = "runOk";

    /// <summary>
    /// OnStepEntered compares full literal keys such as "basicTutorial.name.title", so changing
    /// this prefix without updating those literals stops step preparation.
    /// </summary>
    private const string K = "basicTutorial.";

    private readonly WorkflowViewModel _host;
    private readonly Action _goCalendar;
    private readonly Action _goWorkflow;

    private TourState? _state;
    private System.Threading.Timer? _timer;

    /// <summary>튜토리얼 워크플로우 id — 마칠 때 지운다.</summary>
    private string? _workflowId;

    /// <summary>
    /// OnRunOnceFinished sets these only after a successful run of the tutorial workflow.
    /// DeleteTestEventAsync reads the event id and account.
    /// </summary>
    private bool _runOk;
    private string? _eventId;
    private string? _eventAccount;
    /// <summary>
    /// Once set, Finish does nothing on later calls and Poll stops satisfying steps.
    /// </summary>
    private bool _finished;

    public BasicWorkflowTutorial(WorkflowViewModel host, Action goCalendar, Action goWorkflow)
    {
        _host = host;
        _goCalendar = goCalendar;
        _goWorkflow = goWorkflow;
    }

    /// <summary>
    /// Each step's index is steps.Count at the time it is added, so list order is tour order.
    /// </summary>
    public static IReadOnlyList<TourStep> BuildSteps()
    {
        // For example, Link(KindTrigger, KindEnd) gives "wfLink.TriggerEmailAddress>EndSimple".
        string Link(string from, string to) => "wfLink." + from + ">" + to;
        string Palette(string kind) => "wfPaletteItem." + kind;

        var steps = new List<TourStep>();
        // Steps added without a wait key (intro, name, prompt, check, done) are not gated by Poll.
        void add(string name, string? target, string icon, string? wait = null, string? focusKind = null) =>
            steps.Add(new TourStep(steps.Count, target, icon,
                K + name + ".title", K + name + ".body", false, null, null, null, null,
                wait, focusKind, null));

        add("intro", null, "LanreraIcon.WandAndStars");
        add("name", "workflowTitleBox", "LanreraIcon.Checklist");

        // 실제로 끌어 만든다(추적) — 메일 수신
        add(WaitTriggerEmail, "wfPart.trigger.emailList", "LanreraIcon.Bolt", WaitTriggerEmail, focusKind: KindTrigger);
        // 처음부터 이어져 있던 시작 신호선 제거
        add("removeLine", Link(KindTrigger, KindEnd), "LanreraIcon.Point3ConnectedTriangle", WaitStartEndRemoved);
        // 메일 개요 생성 추가 + 메일 수신과 이음
        add("addSummary", Palette(KindSummary), "LanreraIcon.Checklist", WaitSummaryAdded);
        add("linkSummary", Link(KindTrigger, KindSummary), "LanreraIcon.Point3ConnectedTriangle", WaitSummaryLinked);
        // 일정 점검(AI) 추가 + 개요와 이음
        add("addProposal", Palette(KindProposal), "LanreraIcon.Checklist", WaitProposalAdded);
        add("linkProposal", Link(KindSummary, KindProposal), "LanreraIcon.Point3ConnectedTriangle", WaitProposalLinked);
        // focusKind points the step at the AI calendar-check node, whose calendar field this step
        // waits on.
        add("chooseCalendar", "wfPart.actionCalendar.calendar", "LanreraIcon.CheckCircle",
            WaitCalendarChosen, focusKind: KindProposal);
        add("prompt", "wfPart.actionCalendar.prompt", "LanreraIcon.Lightbulb", focusKind: KindProposal);
        // 새 일정 만들기(AI) 추가 + 점검과 이음 + 끝 이음
        add("addCreate", Palette(KindCreate), "LanreraIcon.Checklist", WaitCreateAdded);
        add("linkCreate", Link(KindProposal, KindCreate), "LanreraIcon.Point3ConnectedTriangle", WaitCreateLinked);
        add("linkEnd", Link(KindCreate, KindEnd), "LanreraIcon.Point3ConnectedTriangle", WaitEndLinked);
        add("run", "workflowRunOnce", "LanreraIcon.PlayCircle", WaitRunOk);
        // 실행이 추가한 일정을 캘린더에서 확인
        add("check", "calendarBody", "LanreraIcon.CheckCircle");
        add("done", "workflowPalette", "LanreraIcon.Lightbulb");
        return steps;
    }

    public void Attach(TourState state)
    {
        _state = state;

        // 이전에 남은 튜토리얼 워크플로우는 다시 쓰지 않는다
        _host.DeleteLeftoverTutorialWorkflows();

        // 새 워크플로우 생성 명령으로 튜토리얼 워크플로우를 만들어 연다
        _host.NextNewWorkflowIsTutorial = true;
        _host.CreateNewWorkflow();
        // If the opened editor is not a tutorial workflow, _workflowId stays null. Editor then
        // returns null, run results are ignored, and Finish deletes no workflow, so no gated step
        // can complete.
        _workflowId = _host.ActiveEditor is { } e && e.Workflow.CreatedVia == "tutorial"
            ? e.Workflow.Id : null;

        _host.RunOnceFinished += OnRunOnceFinished;
        // Timer callbacks run off the UI thread, so Poll is posted to the UI thread before it
        // reads view-model state.
        _timer = new System.Threading.Timer(_ => UiThread.Post(Poll), null, 400, 400);
    }

    /// <summary>
    /// Preparation is chosen by title key. A failure is logged and the step still proceeds.
    /// </summary>
    public void OnStepEntered(TourStep step)
    {
        try
        {
            if (step.TitleKey == "basicTutorial.name.title" && Editor is not null)
            {
                // 이름 단계 — 이때 이름을 정해 이후 안내에 일관되게 쓴다
                _host.RenameSelectedWorkflow(TourCopy.L("basicTutorial.workflowName"));
            }
            else if (step.TitleKey == "basicTutorial.chooseCalendar.title"
                     && Editor is { } e
                     && First(KindProposal) is { } proposal
                     && string.IsNullOrWhiteSpace(proposal.Config.CalendarAiPrompt))
            {
                // AI 일정 점검에 요청을 미리 넣어 둔다. 요청이 이미 있으면 손대지 않는다.
                e.ApplyTutorialConfig(proposal.Id, c =>
                    c.CalendarAiPrompt = TourCopy.L("basicTutorial.calendarPrompt"));
            }
            else if (step.TitleKey == "basicTutorial.check.title")
            {
                // The check step leaves the workflow section. Entering run or done returns to it,
                // including when the user steps back from check to run.
                _goCalendar();
            }
            else if (step.TitleKey == "basicTutorial.done.title"
                     || step.TitleKey == "basicTutorial.run.title")
            {
                _goWorkflow();
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[Tour/기본 튜토리얼] 단계 준비 실패 step={Step}", step.TitleKey);
        }
    }

    public void Finish()
    {
        if (_finished) return;
        _finished = true;
        _timer?.Dispose();
        _timer = null;
        _host.RunOnceFinished -= OnRunOnceFinished;
        _host.NextNewWorkflowIsTutorial = false;

        // The id is captured before posting, so the queued deletion uses this value.
        var workflowId = _workflowId;
        // The event is deleted before the workflow. DeleteTestEventAsync catches its own errors,
        // so a failed event deletion does not prevent the workflow deletion.
        UiThread.Post(async () =>
        {
            // 시험 일정과 튜토리얼 워크플로우를 지운다
            await DeleteTestEventAsync();
            try
            {
                if (workflowId is not null) _host.DeleteTutorialWorkflow(workflowId);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[Tour/기본 튜토리얼] 튜토리얼 워크플로우 삭제 실패 id={Id}", workflowId);
            }
        });
    }

    /// <summary>추적 단계가 충족됐는지 — 워크플로우 편집 상태를 읽는다.</summary>
    private void Poll()
    {
        // Checks happen only while the tour is visible and waiting on a step.
        if (_finished || _state is not { IsVisible: true, IsWaiting: true } state) return;
        var wait = state.CurrentStep.WaitKey;
        if (wait is not null && Satisfied(wait))
            state.Satisfy();
    }

    /// <summary>
    /// For WaitTriggerEmail, a missing node yields null, and null &gt; 0 is false.
    /// WaitStartEndRemoved needs the Editor check because Linked also returns false when no editor
    /// is active.
    /// </summary>
    private bool Satisfied(string wait) => wait switch
    {
        WaitTriggerEmail => First(KindTrigger)?.Config.TargetEmails.Count > 0,
        WaitStartEndRemoved => Editor is not null && !Linked(KindTrigger, KindEnd),
        WaitSummaryAdded => First(KindSummary) is not null,
        WaitSummaryLinked => Linked(KindTrigger, KindSummary),
        WaitProposalAdded => First(KindProposal) is not null,
        WaitProposalLinked => Linked(KindSummary, KindProposal),
        WaitCalendarChosen => !string.IsNullOrWhiteSpace(First(KindProposal)?.Config.CalendarCreateTargetCalendar),
        WaitCreateAdded => First(KindCreate) is not null,
        WaitCreateLinked => Linked(KindProposal, KindCreate),
        WaitEndLinked => Linked(KindCreate, KindEnd),
        WaitRunOk => _runOk,
        _ => false,
    };

    /// <summary>
    /// This yields the active editor only while it shows the tutorial workflow, so opening another
    /// workflow makes every editor-based check false.
    /// </summary>
    private WorkflowEditorViewModel? Editor =>
        _workflowId is not null && _host.ActiveEditor is { } e && e.Workflow.Id == _workflowId ? e : null;

    /// <summary>
    /// Only the first node of a kind is considered, and any duplicates are ignored.
    /// </summary>
    private WorkflowNode? First(string kind) => Editor?.Nodes.FirstOrDefault(n => n.NodeType.ToString() == kind);

    /// <summary>from 블록에서 to 블록으로 가는 연결이 있는지.</summary>
    private bool Linked(string fromKind, string toKind)
    {
        var e = Editor;
        if (e is null) return false;
        if (First(fromKind) is not { } a || First(toKind) is not { } b) return false;
        // Direction matters: a connection from b to a does not count.
        return e.Connections.Any(c => c.FromNodeId == a.Id && c.ToNodeId == b.Id);
    }

    private void OnRunOnceFinished(string workflowId, bool ok, WorkflowExecutionContext? context)
    {
        // Run results from other workflows are ignored.
        if (workflowId != _workflowId) return;
        Log.Information("[Tour/기본 튜토리얼] 1회 실행 결과 ok={Ok}", ok);
        if (!ok || context is null) return;
        // A non-string value or a missing key leaves null, and the later deletion is then skipped.
        _eventId = context.Retrieve("calendar_event_id") as string;
        _eventAccount = context.Retrieve("calendar_proposed_account") as string;
        _runOk = true;
    }

    /// <summary>이 튜토리얼이 만든 일정을 지운다. 리포지토리로 직접 조회해 캘린더 화면 모델로 삭제한다.</summary>
    private async Task DeleteTestEventAsync()
    {
        // With no recorded event, as when the run failed or never happened, nothing is deleted.
        if (string.IsNullOrEmpty(_eventId)) return;
        try
        {
            var repo = AppServices.Get<Lanrera.Windows.Calendar.CalendarRepository>();
            var calendarVm = AppServices.Get<Calendar.CalendarViewModel>();
            if (repo is null || calendarVm is null || string.IsNullOrEmpty(_eventAccount)) return;
            // The search covers yesterday through two days ahead, so an event created outside this
            // window is not found and stays in place.
            var items = await repo.GetItemsInRangeAsync(_eventAccount,
                DateTime.Today.AddDays(-1), DateTime.Today.AddDays(2));
            // Either the external id or the local id may match the value stored by the run.
            var item = items.FirstOrDefault(i => i.ExternalEventId == _eventId || i.Id == _eventId);
            if (item is null)
            {
                Log.Information("[Tour/기본 튜토리얼] 시험 일정을 찾지 못해 지우지 않음 id={Id}", _eventId);
                return;
            }
            await calendarVm.DeleteItemAsync(item);
            Log.Information("[Tour/기본 튜토리얼] 시험 일정 삭제 id={Id}", _eventId);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[Tour/기본 튜토리얼] 시험 일정 삭제 실패 id={Id}", _eventId);
        }
    }
}
