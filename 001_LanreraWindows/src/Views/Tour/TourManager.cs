/*
 * Runs the screen tours and the workflow tutorials, and keeps the overlay host showing whichever
 * one is visible. The four screen tours are fixed TourState instances that are watched from
 * construction. A workflow tutorial gets a fresh TourState for each run, and only one is kept in
 * WorkflowTutorial at a time. Every state reports IsVisible changes to OnVisibilityChanged, which
 * attaches the overlay when a state shows and detaches it when a state hides. StepsFor builds each
 * tour's steps, and Route moves the app to the tour's screen before a tour starts.
 */
using Lanrera.Windows.ViewModels;
using Lanrera.Windows.Views.Workflow;
using Serilog;

namespace Lanrera.Windows.Views.Tour;

/// <summary>네트워크 투어의 단계 번호(<see cref="TourStep.Id"/>).</summary>
public enum NetworkTourStep
{
    /// <summary>
    /// The Network case of StepsFor adds its steps in this same order, and each step's Id is the
    /// list count at the moment it is added. So Canvas is 0 and OrgSelect is 6, and reordering the
    /// enum or those add calls on their own breaks the match.
    /// </summary>
    Canvas,
    PersonSelect,
    Lasso,
    MailScope,
    PersonMailView,
    OrgFilterMenu,
    OrgSelect,
}

/// <summary>
/// 화면 투어(메일·캘린더·네트워크·워크플로우)와 워크플로우 튜토리얼을 한 곳에서 돌린다.
/// 투어가 보이면 오버레이 호스트에 붙이고, 닫히면 뗀다.
/// </summary>
public sealed class TourManager
{
    /// <summary>
    /// The only instance; the constructor is private.
    /// </summary>
    public static TourManager Shared { get; } = new();

    /// <summary>
    /// Stays null until SetOverlayHost is called, and until then every visibility change is
    /// ignored.
    /// </summary>
    private ITourOverlayHost? _overlayHost;
    /// <summary>
    /// Kept only for the basic tutorial, so EndWorkflowTutorial can finish it; node tutorials leave
    /// it null.
    /// </summary>
    private BasicWorkflowTutorial? _basicTutorial;

    /// <summary>
    /// The four screen tours, each tagged with its kind; the constructor wires their visibility to
    /// the overlay.
    /// </summary>
    public TourState MainUI { get; } = new(TourKind.MainUI);
    public TourState Calendar { get; } = new(TourKind.Calendar);
    public TourState Network { get; } = new(TourKind.Network);
    public TourState Workflow { get; } = new(TourKind.Workflow);

    /// <summary>지금 돌고 있는 워크플로우 튜토리얼(기본 튜토리얼 또는 노드 튜토리얼). 없으면 null.</summary>
    public TourState? WorkflowTutorial { get; private set; }

    /// <summary>워크플로우 튜토리얼의 단계가 바뀔 때 — 편집기가 그 단계의 대상을 보여 준다.</summary>
    public event Action<TourStep>? WorkflowTutorialStepChanged;

    private TourManager()
    {
        // Tutorial states are created for each run, so they are wired in RunWorkflowTutorial
        // instead of here.
        foreach (var state in new[] { MainUI, Calendar, Network, Workflow })
        {
            var s = state;
            s.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(TourState.IsVisible)) OnVisibilityChanged(s);
            };
        }
    }

    /// <summary>
    /// A later call replaces the earlier host.
    /// </summary>
    public void SetOverlayHost(ITourOverlayHost host) => _overlayHost = host;

    /// <summary>설정의 "투어 다시 보기" — 마침 기록을 지우고 그 화면으로 가서 처음부터 보인다.</summary>
    public void RestartAndRoute(TourKind kind)
    {
        var state = StateOf(kind);
        // Closes a running copy first, so its overlay detaches before the tour starts again.
        if (state.IsVisible) state.Skip();
        state.ResetCompletion();
        // The app navigates before Start, so the overlay attaches over the tour's own screen.
        Route(kind);
        Log.Information("[Tour] 다시 시작 kind={Kind}", kind);
        state.Start(StepsFor(kind));
    }

    /// <summary>단계의 행동 버튼 — 지금은 워크플로우 튜토리얼 시작 하나.</summary>
    public void RunStepAction(TourState state, TourStep step)
    {
        // Skip hides the tour and marks it completed, which detaches its overlay before the
        // tutorial's state becomes visible and attaches.
        if (step.ActionId == TourStepActions.StartWorkflowTutorial)
        {
            state.Skip();
            StartWorkflowTutorial();
            return;
        }
        // A step with no ActionId is logged as "-".
        Log.Debug("[Tour] 알 수 없는 단계 행동 action={Action}", step.ActionId ?? "-");
    }

    /// <summary>기본 워크플로우 튜토리얼을 시작한다 — 워크플로우 화면으로 가서 튜토리얼 워크플로우를 만든다.</summary>
    public void StartWorkflowTutorial()
    {
        // The tutorial works on the workflow view model; without one nothing starts and any
        // running tutorial is left alone.
        var host = AppServices.Get<WorkflowViewModel>();
        if (host is null)
        {
            Log.Warning("[Tour] 기본 튜토리얼 시작 안 함 reason=no_workflow_vm");
            return;
        }
        // Ends any earlier tutorial before _basicTutorial and WorkflowTutorial are replaced.
        EndWorkflowTutorial();
        Route(TourKind.Workflow);
        // The two callbacks let the tutorial move the app to the calendar and back to the workflow
        // screen.
        var tutorial = new BasicWorkflowTutorial(host,
            () => Route(TourKind.Calendar),
            () => Route(TourKind.Workflow));
        // No kind, so a failed overlay attach logs this state as "tutorial".
        var state = new TourState();
        _basicTutorial = tutorial;
        tutorial.Attach(state);
        // The handlers are added before Start, which raises OnStepChanged for the first step;
        // adding them afterwards would miss that step.
        state.OnStepChanged += tutorial.OnStepEntered;
        state.OnDismiss += tutorial.Finish;
        RunWorkflowTutorial(state, BasicWorkflowTutorial.BuildSteps());
    }

    /// <summary>노드 하나의 튜토리얼 — 그 노드에 쓸 단계가 없으면 false.</summary>
    public bool StartNodeTutorial(string nodeKey, string nodeId)
    {
        var steps = NodeTutorialSteps.For(nodeKey, nodeId);
        // Returns false for a null or empty step list, and a running tutorial then keeps running.
        if (steps is null || steps.Count == 0) return false;
        EndWorkflowTutorial();
        // Node tutorials have no companion object, so only the shared wiring in
        // RunWorkflowTutorial applies.
        RunWorkflowTutorial(new TourState(), steps);
        return true;
    }

    /// <summary>튜토리얼 단계의 대상이 화면에 없을 때 — 그 단계를 건너뛴다.</summary>
    public void SkipMissingTutorialStep()
    {
        // Does nothing unless a tutorial is visible. On its last step, Next finishes the tutorial.
        if (WorkflowTutorial is not { IsVisible: true } state) return;
        Log.Information("[Tour] 대상 없는 튜토리얼 단계 건너뜀 step={Step}", state.CurrentStep.TitleKey);
        // Next does not check IsWaiting, so a waiting step is passed as well; Enter then sets
        // IsWaiting from the new step.
        state.Next();
    }

    private void RunWorkflowTutorial(TourState state, IReadOnlyList<TourStep> steps)
    {
        // Set before Start, so this state is already the current tutorial when the first step
        // event is raised.
        WorkflowTutorial = state;
        // Forwards every step of this state, the first one included, to the editor's subscribers.
        state.OnStepChanged += step => WorkflowTutorialStepChanged?.Invoke(step);
        state.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(TourState.IsVisible)) OnVisibilityChanged(state);
        };
        state.OnDismiss += () =>
        {
            // A newer tutorial may already have replaced this state, and the check keeps a late
            // dismissal from clearing it.
            if (ReferenceEquals(WorkflowTutorial, state)) WorkflowTutorial = null;
        };
        state.Start(steps);
    }

    private void EndWorkflowTutorial()
    {
        // Skip ends in Finish, which raises OnDismiss. For the basic tutorial, that handler
        // already runs tutorial.Finish before the call below.
        if (WorkflowTutorial is { IsVisible: true } running) running.Skip();
        _basicTutorial?.Finish();
        _basicTutorial = null;
        WorkflowTutorial = null;
    }

    private void OnVisibilityChanged(TourState state)
    {
        // Without a host the states still advance, but nothing is drawn.
        if (_overlayHost is null) return;
        if (state.IsVisible)
        {
            // A failed attach is logged only; the state stays visible.
            if (!_overlayHost.Attach(state))
                Log.Warning("[Tour] 오버레이를 붙이지 못함 kind={Kind}", state.Kind?.ToString() ?? "tutorial");
        }
        else
        {
            // Detach takes no state, so a state that hides removes whatever overlay is attached at
            // that moment.
            _overlayHost.Detach();
        }
    }

    /// <summary>
    /// Any kind that is not listed falls back to the Workflow tour.
    /// </summary>
    private TourState StateOf(TourKind kind) => kind switch
    {
        TourKind.MainUI => MainUI,
        TourKind.Calendar => Calendar,
        TourKind.Network => Network,
        _ => Workflow,
    };

    /// <summary>
    /// Only navigates; it is a no-op when AppStateViewModel cannot be had.
    /// </summary>
    private static void Route(TourKind kind)
    {
        var app = AppServices.Get<AppStateViewModel>();
        if (app is null) return;
        switch (kind)
        {
            case TourKind.MainUI: app.GoToMain(); break;
            case TourKind.Calendar: app.GoToCalendar(); break;
            case TourKind.Network: app.GoToNetworkCanvas(); break;
            case TourKind.Workflow: app.GoToWorkflow(); break;
        }
    }

    /// <summary>투어의 단계 목록 — 글은 "tour.&lt;종류&gt;.&lt;이름&gt;.title/body" 키로 찾는다.</summary>
    internal static IReadOnlyList<TourStep> StepsFor(TourKind kind)
    {
        var steps = new List<TourStep>();
        // For example, Calendar gives "tour.calendar.", so the step "sidebar" reads
        // "tour.calendar.sidebar.title" and "tour.calendar.sidebar.body".
        var prefix = "tour." + kind switch
        {
            TourKind.MainUI => "mainUI",
            TourKind.Calendar => "calendar",
            TourKind.Network => "network",
            _ => "workflow",
        } + ".";
        // Each step's Id is the count before it is added, so Ids run 0, 1, 2 and so on in call
        // order. An action label key is set only when an action is given, for example
        // "tour.workflow.chat.action".
        void add(string name, string target, string icon, bool inWorkspace = false, string? action = null) =>
            steps.Add(new TourStep(steps.Count, target, icon, prefix + name + ".title", prefix + name + ".body",
                inWorkspace, ActionId: action, ActionLabelKey: action is null ? null : prefix + name + ".action"));

        switch (kind)
        {
            case TourKind.MainUI:
                add("intro", "", "LanreraIcon.WandAndStars");
                add("navigator", TourTargetKeys.MainNavigator, "LanreraIcon.Checklist");
                add("list", TourTargetKeys.MainList, "LanreraIcon.Checklist");
                add("topBar", TourTargetKeys.MainTopBar, "LanreraIcon.Checklist");
                add("readingPane", TourTargetKeys.MainReadingPane, "LanreraIcon.Checklist");
                add("aiSummary", TourTargetKeys.AiSummaryCard, "LanreraIcon.Lightbulb");          // 5
                add("threadSummary", TourTargetKeys.ThreadHistoryCard, "LanreraIcon.Lightbulb");  // 6
                add("actionTags", TourTargetKeys.MainReadingPane, "LanreraIcon.Bolt");            // 7
                add("schedule", TourTargetKeys.MainReadingPane, "LanreraIcon.CheckCircle");       // 8
                add("replyArrows", TourTargetKeys.ReadingPaneReplyArrows, "LanreraIcon.Checklist");
                add("openWorkspace", TourTargetKeys.ReadingPaneOpenButton, "LanreraIcon.Checklist");
                // The first in-workspace step follows openWorkspace, so entering it raises
                // OnNeedsOpenWorkspace once. The three steps after it follow an in-workspace step
                // and raise nothing.
                add("prevNext", TourTargetKeys.WorkspacePrevNextArrows, "LanreraIcon.Checklist", inWorkspace: true);
                add("persona", TourTargetKeys.WorkspacePersonaSidebar, "LanreraIcon.Checklist", inWorkspace: true);
                add("compose", TourTargetKeys.WorkspaceComposeArea, "LanreraIcon.Checklist", inWorkspace: true);
                add("businessCard", TourTargetKeys.WorkspaceBusinessCard, "LanreraIcon.Checklist", inWorkspace: true);
                break;
            case TourKind.Calendar:
                add("intro", "", "LanreraIcon.WandAndStars");
                add("sidebar", TourTargetKeys.CalendarSidebar, "LanreraIcon.Checklist");
                add("month", TourTargetKeys.CalendarBody, "LanreraIcon.Checklist");              // 2 월
                add("viewToggle", TourTargetKeys.CalendarViewToggle, "LanreraIcon.Checklist");
                add("week", TourTargetKeys.CalendarBody, "LanreraIcon.Checklist");               // 4 주
                add("done", TourTargetKeys.CalendarBody, "LanreraIcon.CheckCircle");             // 5 월
                break;
            case TourKind.Network:
                // nameof keeps the enum's casing in the keys, for example
                // "tour.network.Canvas.title".
                add(nameof(NetworkTourStep.Canvas), TourTargetKeys.NetworkBubbles, "LanreraIcon.Point3ConnectedTriangle");
                add(nameof(NetworkTourStep.PersonSelect), TourTargetKeys.NetworkBubbles, "LanreraIcon.Checklist");
                add(nameof(NetworkTourStep.Lasso), TourTargetKeys.NetworkBubbles, "LanreraIcon.Checklist");
                add(nameof(NetworkTourStep.MailScope), TourTargetKeys.NetworkRightTabs, "LanreraIcon.Checklist");
                add(nameof(NetworkTourStep.PersonMailView), TourTargetKeys.NetworkRightTabs, "LanreraIcon.Checklist");
                add(nameof(NetworkTourStep.OrgFilterMenu), TourTargetKeys.NetworkColorMode, "LanreraIcon.Checklist");
                add(nameof(NetworkTourStep.OrgSelect), TourTargetKeys.NetworkDashboard, "LanreraIcon.CheckCircle");
                break;
            default:
                add("intro", "", "LanreraIcon.WandAndStars");
                add("sidebar", TourTargetKeys.WorkflowSidebar, "LanreraIcon.Checklist");
                add("topBar", TourTargetKeys.WorkflowTopBar, "LanreraIcon.Checklist");
                add("main", TourTargetKeys.WorkflowMain, "LanreraIcon.Checklist");
                add("palette", TourTargetKeys.WorkflowPalette, "LanreraIcon.Checklist");
                // This ActionId is the one RunStepAction handles, so this step's button hands over
                // to the basic tutorial.
                add("chat", TourTargetKeys.WorkflowChat, "LanreraIcon.Lightbulb", action: TourStepActions.StartWorkflowTutorial);
                break;
        }
        // Each call builds a new list.
        return steps;
    }
}
