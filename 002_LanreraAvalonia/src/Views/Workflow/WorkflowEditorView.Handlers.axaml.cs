using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Primitives.PopupPositioning;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;
using Lanrera.Avalonia.Controls;
using Lanrera.Avalonia.Theme;
using Lanrera.Avalonia.Views.Workflow.NodeUI.ModuleViews;
using Lanrera.Windows.NetworkCanvas.Models;
using Lanrera.Windows.ViewModels;
using Lanrera.Windows.Views.Workflow.Model;
using Lanrera.Windows.Views.Workflow.SettingsPanels;
using Lanrera.Windows.Views.Workflow.ViewModels;
using Lanrera.Windows.WorkflowEngine.Core;
using WorkflowPoint = Lanrera.Windows.WorkflowEngine.Core.WorkflowPoint;
using Lanrera.Windows.Views.Onboarding;
using Lanrera.Windows.Views.Settings;
using Lanrera.Windows.Views.Tour;

namespace Lanrera.Avalonia.Views.Workflow;

public partial class WorkflowEditorView
{
    // A pointer originates from the edit overlay when its visual ancestry
    // passes through the ExpandedOverlay element.
    private bool IsFromExpandedCard(object source) =>
        _expandedView != null && AncestorWalk.AnyAncestor<StyledElement>(
            source as StyledElement,
            // Popup content sits on a PopupRoot, which is not part of the main
            // visual tree; its parent chain leads back to the overlay.
            cur => cur is PopupRoot or OverlayPopupHost ? cur.Parent :
                   cur is TopLevel ? null :
                   ((cur as Visual)?.GetVisualParent() ?? cur.Parent),
            cur => cur == ExpandedOverlay || cur == _expandedView,
            null, 256);

    void OnExpandedCardPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only a fresh left press starts a drag; right presses are left for the context menu.
        if (e.GetCurrentPoint(CanvasHost).Properties.PointerUpdateKind != PointerUpdateKind.LeftButtonPressed)
            return;
        if (Vm is not { } vm || _expandedNodeId is not { } id || vm.NodeFor(id) is not { } node)
            return;
        _cardDragStart = e.GetPosition(CanvasHost);
        _cardDragging = false;
        // The model position is saved at press so every move is computed from this origin rather
        // than accumulated, which avoids drift.
        _cardDragModelStart = new Vector(node.Position.X, node.Position.Y);
    }

    void OnExpandedCardPointerMoved(object? sender, PointerEventArgs e)
    {
        if (_cardDragStart is not { } origin || !e.GetCurrentPoint(CanvasHost).Properties.IsLeftButtonPressed)
            return;
        if (Vm is not { } vm || _expandedNodeId is not { } nodeId)
            return;
        var pos = e.GetPosition(CanvasHost);
        double dx = pos.X - origin.X, dy = pos.Y - origin.Y;
        if (!_cardDragging)
        {
            if (Math.Sqrt(dx * dx + dy * dy) <= 4) return; // below the 4px click threshold
            _cardDragging = true;
            var card = _expandedView;
            // Capture keeps move and release events coming to the card even when the pointer
            // leaves it during a fast drag.
            if (card != null) e.Pointer.Capture(card);
            // Selection happens when the drag starts, so pressing a node that is not selected and
            // dragging it selects it first.
            SelectFromExpandedCard(nodeId, e.KeyModifiers);
        }
        // The node can vanish mid-drag (undo, delete); skip updates once it is gone.
        if (!vm.HasNode(nodeId)) return;
        var start = _cardDragModelStart;
        // Pointer deltas are in screen pixels; dividing by _scale turns them into model units. At
        // scale 2, a 40px drag moves the node 20 units from its position at press.
        vm.SetNodePositionLive(nodeId, start.X + dx / _scale, start.Y + dy / _scale);
        RenderFrame();
    }

    void OnExpandedCardPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        // Release the card's capture first; drag state is cleared at the end either way.
        if (_expandedView is { } card &&
            ReferenceEquals(e.Pointer.Captured, card))
            e.Pointer.Capture(null);
        if (_cardDragging)
        {
            if (_expandedNodeId is { } id && Vm is { } vm && vm.HasNode(id))
            {
                // Read the live position the pointer moves left behind; it is the final position
                // passed to EndNodeDrag.
                var (x, y) = vm.NodePosition(id);
                // Rewind to the drag origin before committing, so the drag records the move from
                // where it started to where it ended, not a zero-length move from the live
                // position.
                vm.SetNodePositionLive(id, _cardDragModelStart.X, _cardDragModelStart.Y);
                vm.EndNodeDrag(id, x, y);
                RenderFrame();
            }
        }
        else if (_cardDragStart != null && _expandedNodeId is { } nid &&
                 !IsInsideCardControl(e.Source))
        {
            SelectFromExpandedCard(nid, e.KeyModifiers);
        }
        // Always cleared, so the next move without a press does not resume an old drag.
        _cardDragStart = null;
        _cardDragging = false;
    }

    void SelectFromExpandedCard(string nodeId, KeyModifiers modifiers)
    {
        if (Vm is not { } vm || !vm.HasNode(nodeId)) return;
        if (modifiers.HasFlag(KeyModifiers.Shift))
            vm.ToggleNodeSelection(nodeId);
        else
            vm.SelectNode(nodeId);
        RenderFrame();
    }

    // Interactive controls inside the card keep their own clicks.
    bool IsInsideCardControl(object? source)
    {
        for (Visual? cur = source as Visual; cur != null && cur != _expandedView; cur = cur.GetVisualParent())
        {
            // A hand cursor marks custom clickable elements that are not one of these control
            // types.
            if (cur is TextBox or Button or ComboBox or Thumb
                || (cur is InputElement input && input.Cursor?.ToString().Contains("Hand", StringComparison.Ordinal) == true))
                return true;
        }
        return false;
    }

    void OnDataNodeButtonClick(object? sender, RoutedEventArgs e)
    {
        _dataNodeMenu.Vm = Vm;
        DataNodePopup.IsOpen = !DataNodePopup.IsOpen;
    }

    void OnPaletteItemClick(object? sender, PointerReleasedEventArgs e)
    {
        // Releasing a drag drops the node at the release point instead.
        if (_paletteDragging)
        {
            // The key and drop point are read before EndPaletteDrag, which clears the key and
            // releases capture.
            string? dragKey = _paletteDragKey;
            var drop = PaletteDropPoint(e);
            EndPaletteDrag(e.Pointer);
            if (dragKey != null && drop is { } point && Vm is { } vm)
                vm.AddNode(dragKey, point.Item1, point.Item2);
            return;
        }
        // Without a drag, only a left-button release counts as a click.
        if (e.InitialPressMouseButton != MouseButton.Left) return;
        if (sender is not Control item || item.Tag is not string key) return;
        // While the node picker is open, a click adds the node through the picker instead of
        // expanding the item.
        if (Vm is { ShowNodePicker: true } vm2) { vm2.AddNodeFromPicker(key); return; }
        // Remove returns true if the item was expanded, so the set toggles membership in one step.
        bool open = _expandedPaletteKeys.Remove(key);
        if (!open) _expandedPaletteKeys.Add(key);
        ApplyPaletteExpansion(item, !open);
    }

    // Learn button: add the node at the canvas center and step through its
    // tutorial scripts. The temp node is dropped again if no tutorial runs.
    void OnPaletteTutorialClick(object? sender, RoutedEventArgs e)
    {
        if (sender is not Control { DataContext: NodePaletteItem item } || Vm is not { } vm)
            return;
        e.Handled = true;
        // The canvas center is converted to model space with the current zoom and pan, so the node
        // appears in the middle of the visible area.
        var (mx, my) = vm.ScreenToModel(ToModel(new global::Avalonia.Point(CanvasW / 2, CanvasH / 2)), _scale, ToModel(_offset));
        var tempId = vm.AddTutorialNode(item.Key, mx, my);
        if (tempId == null) return;
        _tutorialTempNodeId = tempId;
        if (!Lanrera.Windows.Views.Tour.TourManager.Shared.StartNodeTutorial(item.Key, tempId))
        {
            vm.RemoveTutorialNode();   // no tutorial to run
            _tutorialTempNodeId = null;
        }
    }

    // The description card and chevron live inside the item's own panel
    // (DataTemplate instances have no name scope, so the view's typed
    // lookup would collide across items).
    static void ApplyPaletteExpansion(Control item, bool open)
    {
        if (item.Parent is Panel panel &&
            panel.Children.OfType<Border>().FirstOrDefault(b => b.Classes.Contains("paletteDesc")) is { } desc)
            desc.IsVisible = open;
        if (item.GetVisualDescendants().OfType<SymbolIcon>().FirstOrDefault(s => s.Classes.Contains("paletteChevron")) is { } chevron)
        {
            string symbol = open ? "chevron.down" : "chevron.right";
            chevron.Symbol = symbol;
            chevron.FallbackData = IconLibrary.Drawing(symbol);
        }
    }

    // Records the press origin; a drag starts only once the pointer has
    // moved past the threshold.
    void OnPaletteItemPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is not Control item) return;
        // Clear any earlier drag flag so a new press always starts as a possible click.
        _paletteDragging = false;
        _paletteDragOrigin = e.GetPosition(item);
        // The palette sits on the canvas: handling the press keeps the canvas from capturing the
        // pointer for a box selection, so the release and the drag come back to this item.
        e.Handled = true;
    }

    void OnPaletteItemPointerMoved(object? sender, PointerEventArgs e)
    {
        if (sender is not Control item || item.Tag is not string key) return;
        if (_paletteDragging)
        {
            MoveDragGhost(e, item);
            return;
        }
        if (!e.GetCurrentPoint(item).Properties.IsLeftButtonPressed) return;
        var point = e.GetPosition(item);
        // Either axis moving 4px or more starts the drag; smaller jitter stays a click.
        if (System.Math.Abs(point.X - _paletteDragOrigin.X) < 4 &&
            System.Math.Abs(point.Y - _paletteDragOrigin.Y) < 4) return;
        _paletteDragging = true;
        _paletteDragKey = key;
        // Capture keeps move and release events coming to the palette item while the pointer is
        // over the canvas.
        e.Pointer.Capture(item);
        DragGhost.DataContext = item.DataContext;
        DragGhost.IsVisible = true;
        MoveDragGhost(e, item);
    }

    // Capture can be lost for reasons other than our EndPaletteDrag: another
    // capture, a pointer leaving the window. Tear the drag down rather than
    // carrying a stale ghost into the next press.
    void OnPaletteItemCaptureLost(object? sender, PointerCaptureLostEventArgs e)
    {
        if (_paletteDragging)
            EndPaletteDrag(null);
    }

    void MoveDragGhost(PointerEventArgs e, Control source)
    {
        var p = e.GetPosition(DragGhostLayer);
        var size = DragGhost.Bounds.Size;
        // On the first move the ghost has not been laid out yet and its bounds are zero, so its
        // desired size is measured so it can be centered on the pointer.
        if (size.Width <= 0)
        {
            DragGhost.Measure(Size.Infinity);
            size = DragGhost.DesiredSize;
        }
        Canvas.SetLeft(DragGhost, p.X - size.Width / 2);
        Canvas.SetTop(DragGhost, p.Y - size.Height / 2);
        // Signal whether releasing here creates a node; the cursor is cleared
        // when the drag ends.
        source.Cursor = PaletteDropPoint(e) != null ? new Cursor(StandardCursorType.DragCopy) : null;
    }

    // Model position a palette drop here would create, when the pointer is
    // over the canvas; null when it is over the palette or outside the panel.
    (double X, double Y)? PaletteDropPoint(PointerEventArgs e)
    {
        if (Vm is not { } vm) return null;
        var canvasPoint = e.GetPosition(CanvasHost);
        // Points outside the canvas bounds never produce a drop, even when the hit test would
        // reach something.
        if (canvasPoint.X < 0 || canvasPoint.Y < 0 ||
            canvasPoint.X > CanvasHost.Bounds.Width || canvasPoint.Y > CanvasHost.Bounds.Height)
            return null;
        // The pointer must be over the canvas itself or its content layer,
        // not over something stacked on top of it.
        var hit = this.InputHitTest(e.GetPosition(this)) as Visual;
        // Either the canvas itself (its host or the drawn graph: a link or a step) was hit or
        // something inside its content layer; anything else over it blocks the drop.
        if (hit != CanvasHost && hit != GraphCanvas && (hit == null || !CanvasContentLayer.IsVisualAncestorOf(hit)))
            return null;
        var (sx, sy) = vm.ScreenToModel(ToModel(canvasPoint), _scale, ToModel(_offset));
        return (sx, sy);
    }

    void EndPaletteDrag(IPointer? pointer)
    {
        _paletteDragging = false;
        _paletteDragKey = null;
        DragGhost.IsVisible = false;
        DragGhost.DataContext = null;
        // Clear the drag cursor set on the captured source.
        if ((pointer?.Captured as Control) is { } source)
            source.Cursor = null;
        pointer?.Capture(null);
    }

    void ShowCanvasContextMenu(global::Avalonia.Point at)
    {
        if (Vm is not { } vm) return;
        var point = ToModel(at);
        var offset = ToModel(_offset);
        var menu = new ContextMenu();
        // A node hit takes priority over an edge hit, and the expanded node is passed so its card
        // counts as part of it.
        if (vm.NodeIdAt(point, _scale, offset, _expandedNodeId) is { } nodeId)
        {
            menu.Items.Add(MenuEntry(WorkflowLocalizer.L("wf.editorView.deleteSelected"), "trash", true, () =>
            {
                // Right-clicking a node narrows the selection first, so the delete acts on what
                // the menu was opened on.
                vm.NarrowSelectionForContextMenu(nodeId);
                DeleteSelectedItemsSafely();
            }));
        }
        else if (vm.EdgeIdAt(point, _scale, offset) is { } edgeId)
        {
            // Binding edges and edges with no insert point get no add-node entry; only deleting is
            // offered.
            if (!vm.IsBindingEdge(edgeId) && vm.EdgeInsertPoint(edgeId) is { } mid)
            {
                menu.Items.Add(AddNodeSubmenu(key => vm.AddNode(key, mid.X, mid.Y)));
                menu.Items.Add(new Separator());
            }
            menu.Items.Add(MenuEntry(WorkflowLocalizer.L("wf.editorView.deleteConnection"), "trash", true, () => vm.DeleteConnectionFromMenu(edgeId)));
        }
        else
        {
            var (mx, my) = vm.ScreenToModel(point, _scale, offset);
            menu.Items.Add(AddNodeSubmenu(key => vm.AddNode(key, mx, my)));
            menu.Items.Add(new Separator());
            menu.Items.Add(MenuEntry(WorkflowLocalizer.L("wf.editorView.selectAll"), "checkmark.circle", false, vm.SelectAllItems));
            if (vm.HasAnySelection)
                menu.Items.Add(MenuEntry(WorkflowLocalizer.L("wf.editorView.deleteSelected"), "trash", true, DeleteSelectedItemsSafely));
            bool hasUndo = vm.UndoManager.CanUndo;
            bool hasRedo = vm.UndoManager.CanRedo;
            if (hasUndo || hasRedo)
                menu.Items.Add(new Separator());
            if (hasUndo)
                menu.Items.Add(MenuEntry(WorkflowLocalizer.L("wf.editorView.undo"), "arrow.uturn.backward", false, vm.Undo));
            if (hasRedo)
                menu.Items.Add(MenuEntry(WorkflowLocalizer.L("wf.editorView.redo"), "arrow.uturn.forward", false, vm.Redo));
        }
        menu.Placement = PlacementMode.AnchorAndGravity;
        // A 1x1 rect at the click point anchors the menu's top-left corner on the pointer and lets
        // it open down and to the right.
        menu.PlacementRect = new global::Avalonia.Rect(at, new global::Avalonia.Size(1, 1));
        menu.PlacementAnchor = PopupAnchor.TopLeft;
        menu.PlacementGravity = PopupGravity.BottomRight;
        // Return focus to the canvas on close so its keyboard shortcuts keep
        // working after a menu interaction.
        menu.Closed += (_, _) => CanvasHost.Focus();
        menu.Open(CanvasHost);
    }

    MenuItem AddNodeSubmenu(Action<string> add)
    {
        var root = new MenuItem { Header = WorkflowLocalizer.L("wf.editorView.addNode"), Icon = MenuIcon("plus.circle", false) };
        // A separator goes between groups, never before the first.
        bool first = true;
        foreach (var group in WorkflowNodeTypeUI.PaletteGroups)
        {
            if (!first) root.Items.Add(new Separator());
            first = false;
            var header = new TextBlock { Text = group.Title, FontSize = 11, FontWeight = FontWeight.SemiBold };
            header.Bind(TextBlock.ForegroundProperty, header.GetResourceObservable("LanreraTextSecondaryBrush"));
            // A disabled item serves as a group header that cannot be clicked.
            root.Items.Add(new MenuItem { Header = header, IsEnabled = false });
            foreach (var palette in group.Items)
            {
                // The key is copied into a local so each closure adds its own node type.
                string key = palette.Key;
                root.Items.Add(MenuEntry(palette.Name, palette.Symbol, false, () => add(key)));
            }
        }
        return root;
    }

    MenuItem MenuEntry(string label, string symbol, bool destructive, Action apply)
    {
        var entry = new MenuItem { Header = label, Icon = MenuIcon(symbol, destructive) };
        if (destructive)
            entry.Bind(TemplatedControl.ForegroundProperty, entry.GetResourceObservable("LanreraDestructiveBrush"));
        // Each entry redraws after it runs, so changes from the menu show up at once.
        entry.Click += (_, _) => { apply(); RenderFrame(); };
        return entry;
    }

    static Control? MenuIcon(string symbol, bool destructive)
    {
        var geometry = IconLibrary.Drawing(symbol);
        // An unknown symbol gives an entry with no icon rather than failing.
        if (geometry == null) return null;
        var icon = new LanreraIcon { Data = geometry, Size = 14, VerticalAlignment = VerticalAlignment.Center };
        icon.Bind(LanreraIcon.BrushProperty, icon.GetResourceObservable(destructive ? "LanreraDestructiveBrush" : "LanreraTextBrush"));
        return icon;
    }

    // Panel geometry: anchored above the settings card. Sized on open from
    // the pane width and the available height and kept fixed while the panel
    // is open; the issue list scrolls internally.
    double ValidationPanelWidth
    {
        get
        {
            double pane = CanvasHost.Bounds.Width;
            // Before layout the pane width is zero; a default width is used.
            if (pane <= 0) return 260;
            // Clamped to 360: it anchors above the settings card and must
            // not grow to cover it on wide windows.
            return Math.Round(Math.Clamp(pane * 0.2, 220, 360) / 4) * 4;
        }
    }

    double ValidationPanelHeight
    {
        get
        {
            double paneHeight = CanvasHost.Bounds.Height;
            // Before layout the pane height is zero; a default height is used.
            if (paneHeight <= 0) return 320;
            // Leaves a 12px gutter at the bottom and snaps to a 4px grid.
            double bottom = paneHeight - 12;
            // Both steps have a floor of 100, so a short pane still leaves room for a small list.
            double snappedBottom = Math.Round(Math.Max(100, bottom - TutorialCardLeft) / 4) * 4;
            return Math.Max(100, snappedBottom - TutorialCardTop);
        }
    }

    static IBrush Tint(IBrush source, double opacity)
    {
        Color color = (source as ISolidColorBrush)?.Color ?? Colors.Gray;
        // Keeps the color and replaces its alpha; 0.08 opacity gives alpha 20. A brush that is not
        // a solid color falls back to gray.
        return new SolidColorBrush(Color.FromArgb((byte)Math.Round(255 * opacity), color.R, color.G, color.B));
    }

    void UpdateValidationPanel()
    {
        if (Vm is not { } vm)
        {
            ValidationPanel.IsVisible = false;
            return;
        }
        var rows = vm.ValidationRows;
        if (rows.Count == 0)
        {
            ValidationPanel.IsVisible = false;
            return;
        }
        int errors = vm.ValidationErrorCount;
        int warnings = vm.ValidationWarningCount;
        ValidationPanel.IsVisible = true;
        // Errors override warnings: the accent is critical if any errors exist.
        IBrush accent = ResourceKeyBrushConverter.Lookup(errors > 0 ? "LanreraCriticalBrush" : "LanreraWarningBrush");
        ValidationGlyph.Brush = accent;
        ValidationHeader.Background = Tint(accent, 0.08);
        ValidationErrorBadge.IsVisible = errors > 0;
        ValidationErrorCount.Text = errors.ToString();
        ValidationWarnBadge.IsVisible = warnings > 0;
        ValidationWarnCount.Text = warnings.ToString();
        ValidationChevron.Symbol = _validationCollapsed ? "chevron.right" : "chevron.down";
        ValidationTitle.Text = WorkflowLocalizer.L("wf.editorView.needsFix");
        ValidationTitle.IsVisible = !_validationCollapsed;
        ValidationList.IsVisible = !_validationCollapsed;
        // NaN lets the collapsed panel size to its header; the fixed size applies only when
        // expanded.
        ValidationPanel.Width = _validationCollapsed ? double.NaN : ValidationPanelWidth;
        ValidationPanel.Height = _validationCollapsed ? double.NaN : ValidationPanelHeight;
        ValidationBackdrop.Refresh();
        ValidationItems.ItemsSource = rows;
    }

    void OnValidationPanelPointerPressed(object? sender, PointerPressedEventArgs e)
        => e.Handled = true;

    void OnValidationHeaderClick(object? sender, PointerReleasedEventArgs e)
    {
        if (e.InitialPressMouseButton != MouseButton.Left) return;
        _validationCollapsed = !_validationCollapsed;
        UpdateValidationPanel();
    }

    // Selecting an issue selects its node on the canvas.
    void OnValidationIssueClick(object? sender, PointerReleasedEventArgs e)
    {
        if (e.InitialPressMouseButton != MouseButton.Left) return;
        if (sender is not Control { Tag: string nodeId }) return;
        // An issue may point to a node deleted since validation ran; such clicks are ignored.
        if (Vm is not { } vm || !vm.HasNode(nodeId)) return;
        vm.SelectNode(nodeId);
        RenderFrame();
    }

    public void RenameWorkflow(string? name) => Vm?.UpdateWorkflowName(name);

    void OnCloseEditor(object? sender, RoutedEventArgs e)
    {
        // Save runs before the host closes the editor, so pending edits are written while the view
        // model is still in use.
        Vm?.SaveIfNeeded();
        FindHostViewModel()?.CloseEditor();
    }
}
