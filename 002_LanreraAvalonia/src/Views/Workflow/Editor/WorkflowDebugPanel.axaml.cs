/*
 * Shows the shared workflow debug log in a window and rebuilds the whole view from the store
 * whenever entries change, the phase filter changes or a row is expanded. The store subscription
 * is attached on Loaded and detached on Closed. Rebuild derives the phase chips and the filtered
 * rows. _phaseFilter and _expandedId carry the user's choices from one rebuild to the next.
 */
using System.Collections.Specialized;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Lanrera.Avalonia.Controls;
using Lanrera.Windows.Insights;
using Lanrera.Windows.WorkflowEngine.Store;

namespace Lanrera.Avalonia.Views.Workflow.Editor;

/// <summary>
/// Workflow phase debug panel — log viewer with phase filter chips and
/// expandable payloads. Read-only; entries land via
/// WorkflowDebugLogStore.Shared.
/// </summary>
public partial class WorkflowDebugPanel : Window
{
    /// <summary>
    /// At most one row is expanded at a time; null means every row is collapsed.
    /// </summary>
    private Guid? _expandedId;
    private readonly WorkflowDebugLogStore _store = WorkflowDebugLogStore.Shared;
    private string _phaseFilter = "all";

    public WorkflowDebugPanel()
    {
        InitializeComponent();
        LocalizeStaticStrings();
        // The first Rebuild runs before subscribing, and Closed removes the handler so the shared
        // store stops calling into this closed window.
        Loaded += (_, _) =>
        {
            Rebuild();
            _store.Entries.CollectionChanged += OnEntriesChanged;
        };
        Closed += (_, _) => _store.Entries.CollectionChanged -= OnEntriesChanged;
    }

    private void LocalizeStaticStrings()
    {
        Title = InsightLocalizer.L("wf.debug.title");
        DebugTitleText.Text = InsightLocalizer.L("wf.debug.title");
        EmptyStateText.Text = InsightLocalizer.L("wf.debug.emptyTitle") + "\n" + InsightLocalizer.L("wf.debug.emptyHint");
        ToolTip.SetTip(ClearButton, InsightLocalizer.L("wf.debug.clearLog"));
        ToolTip.SetTip(CloseButton, InsightLocalizer.L("common.close"));
    }

    private void OnEntriesChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // Rebuild sets control properties, so it is posted to the UI thread whichever thread
        // changed the store.
        Dispatcher.UIThread.Post(Rebuild);
    }

    private void Rebuild()
    {
        CountText.Text = InsightLocalizer.L("wf.debug.countSuffix", _store.Entries.Count);

        var phases = new List<string> { "all" };
        // "all" always comes first, then distinct phases sorted: entries aiResponse, aiRequest,
        // aiResponse give chips all, aiRequest, aiResponse.
        phases.AddRange(_store.Entries.Select(en => en.Phase).Distinct().OrderBy(p => p));
        FilterBar.ItemsSource = phases.Select(p => new DebugPhaseChip(p, p == _phaseFilter)).ToList();

        // Rows appear in reverse of store order.
        var rows = (_phaseFilter == "all" ? _store.Entries : _store.Entries.Where(en => en.Phase == _phaseFilter))
            .Reverse()
            .Select(RowOf)
            .ToList();

        EntryList.ItemsSource = rows;
        EmptyState.IsVisible = rows.Count == 0;
    }

    private DebugRow RowOf(WorkflowDebugEntry e) => new(
        e.Id, e.Phase, PhaseBrushKey(e.Phase),
        (e.NodeId.Length > 8 ? e.NodeId[..8] : e.NodeId) + "…",
        e.Timestamp.ToLocalTime().ToString("HH:mm:ss.fff"),
        e.DurationMs is { } ms ? $"{ms}ms" : string.Empty,
        e.Input, e.Output,
        _expandedId == e.Id);

    /// <summary>
    /// Any phase not listed falls back to the secondary text brush key.
    /// </summary>
    private static string PhaseBrushKey(string phase) => phase switch
    {
        "templateResolution" => "LanreraLinkBlueBrush",
        "aiRequest" => "LanreraWfPurpleBrush",
        "aiResponse" => "LanreraWfGreenBrush",
        "toolExecution" => "LanreraWarningBrush",
        _ => "LanreraTextSecondaryBrush",
    };

    private void OnPhaseFilter(object? sender, RoutedEventArgs e)
    {
        if ((sender as Control)?.Tag is not string phase) return;
        _phaseFilter = phase;
        Rebuild();
    }

    private void OnToggleExpand(object? sender, RoutedEventArgs e)
    {
        if ((sender as Control)?.Tag is not Guid id) return;
        // Clicking the expanded row collapses it, while clicking another row moves the expansion
        // there.
        _expandedId = _expandedId == id ? null : id;
        Rebuild();
    }

    /// <summary>
    /// No Rebuild is called here, so the view refreshes only through the store's CollectionChanged
    /// notification.
    /// </summary>
    private void OnClear(object? sender, RoutedEventArgs e) => _store.Clear();
    private void OnClose(object? sender, RoutedEventArgs e) => Close();
}
