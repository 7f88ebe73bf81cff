/*
 * Draws the network canvas by clearing CanvasHost and adding one ellipse per bubble, a name label
 * on bubbles large enough to hold one, and organisation names in Organization colour mode. Screen
 * positions are world coordinates times a scale (the fit scale times _zoom) plus a translate that
 * BubbleViewport derives from the content midpoint and _pan; ToWorld inverts this for hit tests. A
 * pointer press records its state in the shared fields, and each pointer move then pans, starts a
 * bubble drag, draws a lasso or updates the hover tip. AttachVmEvents hooks the view model and
 * workspace events, and a graph change repacks on the UI thread and then redraws.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Lanrera.Avalonia.Platform;
using Lanrera.Windows.Views.NetworkCanvas;

namespace Lanrera.Avalonia.Views.NetworkCanvas;

/// <summary>Canvas drawing: world/screen transform from pan and zoom, bubble hit test, repacking and VM wiring.</summary>
public partial class NetworkCanvasView
{
    // Screen = world * scale + translate; the fit scale of the packed content times the user zoom.
    private double CurrentScale(Size view) =>
        Vm is { } vm ? BubbleViewport.FitScale(view.Width, view.Height, vm.ContentWidth, vm.ContentHeight) * _zoom : _zoom;

    /// <summary>
    /// Without a view model the pan alone is the translate.
    /// </summary>
    private (double X, double Y) CurrentTranslate(Size view, double scale) =>
        Vm is { } vm ? BubbleViewport.Translate(view.Width, view.Height, vm.ContentMidX, vm.ContentMidY, scale, _pan.X, _pan.Y) : (_pan.X, _pan.Y);

    private Point ToWorld(Point screen)
    {
        var size = CanvasHost.Bounds.Size;
        var scale = CurrentScale(size);
        var (tx, ty) = CurrentTranslate(size, scale);
        // This inverts screen = world × scale + translate. With scale 2 and translate (100, 50),
        // screen point (300, 250) maps to world point (100, 100).
        return new Point((screen.X - tx) / scale, (screen.Y - ty) / scale);
    }

    /// <summary>The bubble under a canvas point, as (name, email); empty canvas gives null.</summary>
    private (string Name, string Email)? BubbleAt(Point screen)
    {
        var w = ToWorld(screen);
        return Vm?.BubbleAt(w.X, w.Y) is { } hit ? (hit.Name, hit.Email) : null;
    }

    private void Repack(bool initial)
    {
        // Repacking comes first so the redraw uses the new positions; without a view model the
        // redraw only clears the canvas.
        Vm?.Repack(initial);
        RenderFrame();
    }

    /// <summary>Redraws every bubble (with its selection ring and label) and, by organisation, each organisation's name over its members.</summary>
    private void RenderFrame()
    {
        // Each frame rebuilds every child from scratch, so nothing from the previous frame
        // remains.
        CanvasHost.Children.Clear();
        if (Vm is not { } vm) return;
        var size = CanvasHost.Bounds.Size;
        var scale = CurrentScale(size);
        var (tx, ty) = CurrentTranslate(size, scale);
        // The set ignores case, so a selected email matches its bubble whatever its casing.
        var selected = vm.Workspace.SelectedContactEmails.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var text = this.FindResource("NetPrimaryTextBrush") as IBrush ?? Brushes.Black;
        foreach (var b in vm.RenderBubbles)
        {
            // The radius in screen pixels; Canvas places the top-left corner, so left and top are
            // the centre minus r.
            var r = b.Radius * scale;
            var circle = new Ellipse
            {
                Width = r * 2,
                Height = r * 2,
                Fill = new SolidColorBrush(AvaloniaColorBridge.ToColor(b.Argb)),
                Stroke = selected.Contains(b.Email) ? this.FindResource("LanreraSemanticAccentBrush") as IBrush ?? Brushes.DodgerBlue : new SolidColorBrush(AvaloniaColorBridge.ToColor(b.Argb2)),
                StrokeThickness = selected.Contains(b.Email) ? BubbleViewport.SelectionRingWidth(r) : BubbleViewport.EdgeWidth(r),
                IsHitTestVisible = false,
            };
            // For centre (10, 20), scale 2, translate (100, 50) and world radius 5, r is 10, so
            // left is 10×2+100−10 = 110 and top is 20×2+50−10 = 80.
            Canvas.SetLeft(circle, b.CenterX * scale + tx - r);
            Canvas.SetTop(circle, b.CenterY * scale + ty - r);
            CanvasHost.Children.Add(circle);
            // Bubbles smaller than the minimum label radius are drawn without a name.
            if (r < BubbleViewport.LabelMinRadius) continue;
            var maxWidth = BubbleViewport.LabelMaxWidth(r);
            var label = new TextBlock
            {
                Text = b.Name,
                FontSize = BubbleViewport.LabelFontPx(r),
                Width = maxWidth,
                TextAlignment = TextAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Foreground = Brushes.White,
                IsHitTestVisible = false,
            };
            Canvas.SetLeft(label, b.CenterX * scale + tx - maxWidth / 2);
            // Raising the top by 0.6 of the font size puts the text line about the circle's
            // centre.
            Canvas.SetTop(label, b.CenterY * scale + ty - label.FontSize * 0.6);
            CanvasHost.Children.Add(label);
        }
        // Only the Organization mode packs each organisation's members together; elsewhere they are scattered.
        if (vm.Workspace.ColorMode != Lanrera.Windows.NetworkCanvas.PeopleColorMode.Organization) return;
        foreach (var org in vm.OrganizationNodes)
        {
            // Organisations with no drawn member get no name.
            var members = vm.RenderBubbles.Where(b => org.MemberEmails.Contains(b.Email, StringComparer.OrdinalIgnoreCase)).ToList();
            if (members.Count == 0) continue;
            var name = new TextBlock { Text = org.Name, FontSize = 12, FontWeight = FontWeight.SemiBold, Foreground = text, IsHitTestVisible = false };
            // The name sits at the left edge of its members' bounding box and 18 pixels above its
            // top.
            Canvas.SetLeft(name, members.Min(b => b.CenterX - b.Radius) * scale + tx);
            Canvas.SetTop(name, members.Min(b => b.CenterY - b.Radius) * scale + ty - 18);
            CanvasHost.Children.Add(name);
        }
    }

    // Press: a bubble under the pointer becomes the click target; a right or middle button pans.
    private void OnCanvasPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        var point = e.GetCurrentPoint(CanvasHost);
        e.Pointer.Capture(CanvasHost);
        // Any press without the left button pans; a left press either targets a bubble or starts
        // on empty canvas.
        _panning = !point.Properties.IsLeftButtonPressed;
        _dragStart = point.Position;
        _didDrag = false;
        _pressedEmail = _panning ? null : BubbleAt(point.Position)?.Email;
        // The press event is kept only when a bubble was hit, because a later bubble drag must
        // start from it.
        _bubblePress = _pressedEmail == null ? null : e;
    }

    private PointerPressedEventArgs? _bubblePress;

    // Dragging a bubble carries its email (or the whole selection it belongs to) to an organisation card.
    private async void StartBubbleDrag(string email)
    {
        // A press that has already started a drag is cleared, so one press starts at most one
        // drag.
        if (Vm is not { } vm || _bubblePress is not { } press) return;
        var selected = vm.Workspace.SelectedContactEmails;
        // Dragging a selected bubble carries the whole selection; an unselected bubble carries
        // only its own email.
        var emails = selected.Contains(email, StringComparer.OrdinalIgnoreCase) ? selected.ToList() : [email];
        // These are cleared before the await, so moves during the drag take the hover path and
        // cannot start another drag.
        _bubblePress = null;
        _pressedEmail = null;
        _dragStart = null;
        var data = new DataTransfer();
        // The emails are joined one per line under OrgDropFormat.
        data.Add(DataTransferItem.Create(OrgDropFormat, string.Join('\n', emails)));
        ShowDragAdorner(email, emails.Count);
        try
        {
            // ConfigureAwait(true) resumes on the captured context, so HideDragAdorner runs where
            // the controls were touched.
            await DragDrop.DoDragDropAsync(press, data, DragDropEffects.Copy).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            // A failed drag is logged, and the finally block still removes the adorner.
            Serilog.Log.Warning(ex, "[NetworkCanvasView] bubble drag failed");
        }
        finally
        {
            HideDragAdorner();
        }
    }

    // Move: pans, sweeps the lasso from empty canvas, or updates the hover tip.
    private void OnCanvasPointerMoved(object? sender, PointerEventArgs e)
    {
        var p = e.GetPosition(CanvasHost);
        // With no press in progress, a move only updates the hover tip.
        if (_dragStart is not { } start) { UpdateHover(p); return; }
        if (_panning)
        {
            // The pan grows by the movement since the last event; moving the start point to here
            // keeps each step incremental.
            _pan += p - start;
            _dragStart = p;
            RenderFrame();
            return;
        }
        if (_pressedEmail is { } pressed)
        {
            // Uses a 4-pixel Manhattan distance: a move of (3, 2) from the press sums to 5 and
            // starts the drag. A bubble press returns either way, so it never draws a lasso.
            if (Math.Abs(p.X - start.X) + Math.Abs(p.Y - start.Y) >= 4) StartBubbleDrag(pressed);
            return;
        }
        // Moves under 4 pixels are ignored until the threshold is first crossed; after that, every
        // move redraws the lasso.
        if (!_didDrag && Math.Abs(p.X - start.X) + Math.Abs(p.Y - start.Y) < 4) return;
        _didDrag = true;
        ShowLasso(start, p);
    }

    private void AttachVmEvents(NetworkCanvasViewModel vm)
    {
        // Unsubscribing first keeps a single handler when the view is attached again.
        vm.PropertyChanged -= OnVmPropertyChanged;
        vm.PropertyChanged += OnVmPropertyChanged;
        vm.Workspace.PropertyChanged -= OnWorkspacePropertyChanged;
        vm.Workspace.PropertyChanged += OnWorkspacePropertyChanged;
        vm.Workspace.SelectedContactEmails.CollectionChanged -= OnSelectionChangedForMailPool;
        vm.Workspace.SelectedContactEmails.CollectionChanged += OnSelectionChangedForMailPool;
        vm.GraphChanged -= OnVmGraphChanged;
        vm.GraphChanged += OnVmGraphChanged;
        vm.Workspace.ExitPromptRequested -= OnExitPromptRequested;
        vm.Workspace.ExitPromptRequested += OnExitPromptRequested;
        // The palette is applied at attach time, before any later property change arrives.
        ApplyCanvasPalette(vm.CanvasPalette);

        // The same remove-then-add keeps a single drag-over handler on the view.
        RemoveHandler(DragDrop.DragOverEvent, OnRootDragOver);
        AddHandler(DragDrop.DragOverEvent, OnRootDragOver);
        // The templates are replaced on each attach, and their items are built in code.
        OrgCardList.ItemTemplate = new FuncDataTemplate<OrganizationCardItem>((_, _) => BuildOrgCard());
        ColorModePillList.ItemTemplate = new FuncDataTemplate<CanvasPillItem>((_, _) => BuildCanvasPill());
        RightTabPillList.ItemTemplate = new FuncDataTemplate<CanvasPillItem>((_, _) => BuildCanvasPill());
    }

    /// <summary>
    /// Posting runs the repack and redraw on the UI thread, whichever thread raises GraphChanged.
    /// </summary>
    private void OnVmGraphChanged() => Dispatcher.UIThread.Post(() => Repack(false));
}
