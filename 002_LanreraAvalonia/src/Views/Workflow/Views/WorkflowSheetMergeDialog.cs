/*
 * Shows a modal card over a window that lists the sheets a source sheet can be merged into, and
 * resolves to the chosen sheet's id or null. PickAsync builds the card and fills a list area from
 * the view model's merge candidates. It rebuilds that list whenever the checkbox changes whether
 * other workflows are included. A row click stores its id and closes the overlay, while cancel
 * only closes it. The task completes when the overlay's Closed event fires, so the result is
 * whatever id was stored by then.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Lanrera.Avalonia.Controls;
using Lanrera.Avalonia.Platform;
using Lanrera.Avalonia.Views.Workflow.Views;
using Lanrera.Windows.Views.Workflow.Views;

namespace Lanrera.Avalonia.Views.Workflow.Views;

internal static class WorkflowSheetMergeDialog
{
    private const uint SheetScrim = 0x33000000;
    private const double SheetRadius = 26;
    private static readonly BoxShadows SheetShadow = BoxShadows.Parse("0 7 39 0 #42000000, 0 0 0 0.5 #0D000000");

    public static async Task<string?> PickAsync(
        global::Avalonia.Visual anchor, WorkflowDatabaseViewModel vm, string sourceId)
    {
        // Stays null unless a row is clicked, so cancel or any other way of closing the overlay
        // yields null.
        var picked = (string?)null;
        var showOthers = false;
        // RowLists reads this, so it must be assigned before RowLists first runs; the
        // null-forgiving initializer only satisfies the compiler until then.
        ContentControl listHost = null!;
        var secondary = WorkflowViewsUi.Brush("LanreraSystemSecondaryLabelBrush");
        // Row click handlers capture this variable, but it is only set once Present returns, which
        // is why those handlers use a null-conditional call.
        WindowOverlayHost? host = null;

        // Replaces the list area's whole content on each call, so toggling drops the old rows
        // along with their click handlers.
        void RowLists()
        {
            IReadOnlyList<SheetOption> items = vm.MergeCandidates(sourceId, showOthers);
            // With no candidates, a centred message takes the place of the scrolling list.
            if (items.Count == 0)
            {
                listHost.Content = new TextBlock
                {
                    Text = vm.MergeEmptyText,
                    FontSize = 11,
                    Foreground = secondary,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(0, 20)
                };
                return;
            }
            var stack = new StackPanel { Spacing = 2 };
            foreach (var target in items)
            {
                Button row = CandidateRow(target);
                // Copies the id into a per-iteration local so that each handler records its own
                // row's id.
                var id = target.Id;
                row.Click += (_, _) => { picked = id; host?.Close(); };
                stack.Children.Add(row);
            }
            listHost.Content = new ScrollViewer
            {
                Height = 220,
                Content = stack,
                VerticalScrollBarVisibility = global::Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = global::Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled
            };
        }

        var toggle = new CheckBox
        {
            Content = new TextBlock
            {
                Text = vm.MergeShowOthersLabel, FontSize = 11,
                Foreground = WorkflowViewsUi.Brush("LanreraSystemLabelBrush")
            },
            IsChecked = false, Padding = new Thickness(5, 0, 0, 0)
        };
        // IsChecked is nullable, and comparing with true maps null to false before the list is
        // rebuilt.
        toggle.IsCheckedChanged += (_, _) => { showOthers = toggle.IsChecked == true; RowLists(); };

        var sheet = new StackPanel { Margin = new Thickness(16), Spacing = 12, Width = 348 };
        sheet.Children.Add(new TextBlock
        {
            Text = vm.MergeTitle, FontSize = 14, FontWeight = FontWeight.SemiBold,
            Foreground = WorkflowViewsUi.Brush("LanreraSystemLabelBrush")
        });
        sheet.Children.Add(new KoreanTextBlock
        {
            Text = vm.MergeSubtitle(sourceId), FontSize = 11, Foreground = secondary,
            TextWrapping = TextWrapping.Wrap
        });
        sheet.Children.Add(toggle);
        sheet.Children.Add(new Border { Height = 1, Background = WorkflowViewsUi.Brush("LanreraWorkspaceSeparatorBrush") });
        listHost = new ContentControl();
        sheet.Children.Add(listHost);

        var cancel = new Button { Classes = { "macBordered" }, Content = vm.CancelLabel, HorizontalAlignment = HorizontalAlignment.Right };
        sheet.Children.Add(cancel);

        // Fills the list before the card is presented, so it never opens empty.
        RowLists();
        // Bridges the overlay's Closed event to an awaitable task.
        var closed = new TaskCompletionSource();
        // The outer border draws the shadow and leaves clipping off so the shadow stays visible,
        // while the inner border clips the content to the rounded corners. The background falls
        // back to white when the resource is missing or is not a Color.
        var card = new Border
        {
            CornerRadius = new CornerRadius(SheetRadius),
            BoxShadow = SheetShadow,
            ClipToBounds = false,
            Background = Application.Current?.TryGetResource(
                "LanreraCardBackground", Application.Current.ActualThemeVariant, out var bg) == true
                && bg is Color c ? new SolidColorBrush(c) : Brushes.White,
            Child = new Border
            {
                CornerRadius = new CornerRadius(SheetRadius),
                ClipToBounds = true,
                Child = sheet
            }
        };
        host = WindowOverlayHost.Present(anchor, card, SheetScrim);
        // If nothing could be presented, this returns null at once instead of waiting on a task
        // that would never complete.
        if (host is null) return null;
        // TrySetResult means a second Closed event does not throw.
        host.Closed += (_, _) => closed.TrySetResult();
        cancel.Click += (_, _) => host?.Close();
        await closed.Task;
        return picked;
    }

    /// <summary>
    /// Builds a full-width borderless button showing an icon, the sheet name and a subtitle. An
    /// extra glyph marks sheets from another workflow, and the tooltip holds the owner text.
    /// </summary>
    private static Button CandidateRow(SheetOption target)
    {
        var secondary = WorkflowViewsUi.Brush("LanreraSystemSecondaryLabelBrush");
        var label = WorkflowViewsUi.Brush("LanreraSystemLabelBrush");
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        row.Children.Add(WorkflowViewsUi.GlyphText("tablecells", 10, label));
        var column = new StackPanel { Spacing = 1 };
        var titleLine = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        titleLine.Children.Add(new TextBlock
        {
            Text = target.Name, FontSize = 11, Foreground = label,
            TextTrimming = TextTrimming.CharacterEllipsis
        });
        if (target.IsOtherWorkflow)
            titleLine.Children.Add(WorkflowViewsUi.GlyphText("arrow.up.right.square", 7, secondary));
        column.Children.Add(titleLine);
        column.Children.Add(new TextBlock { Text = target.Subtitle, FontSize = 9, Foreground = secondary });
        row.Children.Add(column);

        // A transparent background rather than none lets the whole padded cell receive pointer
        // hits, not just its text.
        var cell = new Border
        {
            Padding = new Thickness(8, 5), Child = row,
            Background = Brushes.Transparent
        };
        var button = WorkflowViewsUi.PlainButton(cell);
        button.HorizontalAlignment = HorizontalAlignment.Stretch;
        button.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        ToolTip.SetTip(button, target.OwnerTooltip);
        return button;
    }
}
