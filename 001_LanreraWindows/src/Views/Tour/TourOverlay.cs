/*
 * Shared vocabulary for guided tours: a host contract for attaching and detaching the overlay,
 * tour kinds, step motion styles, and string keys naming UI targets and step actions. Steps refer
 * to controls only through these strings, so views and step data must spell them identically.
 * Three constants end in a dot and are prefixes rather than complete keys.
 */
namespace Lanrera.Windows.Views.Tour;

public interface ITourOverlayHost
{
    /// <summary>
    /// Returns a bool so the host can report whether the overlay attached to the given tour state.
    /// </summary>
    bool Attach(TourState state);

    void Detach();
}

public enum TourKind
{
    MainUI,
    Calendar,
    Network,
    Workflow,
}

public static class TourStepActions
{
    /// <summary>
    /// Step actions are compared as strings, so this exact spelling must match wherever a step
    /// names it.
    /// </summary>
    public const string StartWorkflowTutorial = "startWorkflowTutorial";
}

public enum TourStepMotion
{
    None,
    EaseInOut,
    Spring,
}

public static class TourTargetKeys
{
    public const string MainNavigator = "mainNavigator";
    public const string MainList = "mainList";
    public const string MainReadingPane = "mainReadingPane";
    public const string MainTopBar = "mainTopBar";
    public const string AiSummaryCard = "aiSummaryCard";
    public const string ThreadHistoryCard = "threadHistoryCard";
    public const string ReadingPaneReplyArrows = "readingPaneReplyArrows";
    public const string ReadingPaneOpenButton = "readingPaneOpenButton";
    public const string WorkspacePrevNextArrows = "workspacePrevNextArrows";
    public const string WorkspacePersonaSidebar = "workspacePersonaSidebar";
    public const string WorkspaceComposeArea = "workspaceComposeArea";
    public const string WorkspaceBusinessCard = "workspaceBusinessCard";
    public const string CalendarSidebar = "calendarSidebar";
    public const string CalendarBody = "calendarBody";
    public const string CalendarViewToggle = "calendarViewToggle";
    public const string NetworkBubbles = "networkBubbles";
    public const string NetworkColorMode = "networkColorMode";
    public const string NetworkRightTabs = "networkRightTabs";
    public const string NetworkDashboard = "networkDashboard";
    public const string WorkflowSidebar = "workflowSidebar";
    public const string WorkflowChat = "workflowChat";
    public const string WorkflowTopBar = "workflowTopBar";
    public const string WorkflowMain = "workflowMain";
    public const string WorkflowPalette = "workflowPalette";
    public const string WorkflowTutorialCard = "workflowTutorialCard";
    /// <summary>
    /// A prefix, not a whole key; something must follow the dot to form a full key.
    /// </summary>
    public const string NodePartPrefix = "wfPart.";
    public const string WorkflowTitleBox = "workflowTitleBox";
    public const string WorkflowRunOnce = "workflowRunOnce";
    public const string PaletteItemPrefix = "wfPaletteItem.";
    public const string LinkPrefix = "wfLink.";
}
