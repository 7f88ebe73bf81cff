/*
 * Builds the editable card for the human approval workflow node. Build passes BuildCard to
 * ModuleHost.Create, which supplies the ModuleEditScope that the card reads from and writes to.
 * BuildCard reads the scope once to choose between the draft review panel and the proposal panel.
 * Each interactive piece sends its taps to a scope callback (an option's Apply,
 * SetProposalButtonName or SetProposalButtonColor). Selection highlights are computed only while
 * the card is built, so only the proposal preview text changes in place. Tappable gives every
 * control the same press-then-release-inside rule before its action runs.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Lanrera.Avalonia.Controls;
using Lanrera.Avalonia.Views.Workflow.SettingsPanels;
using Lanrera.Windows.Views.Workflow.NodeUI.ModuleViews;
using Lanrera.Windows.Views.Workflow.SettingsPanels;
using Lanrera.Windows.Views.Workflow.ViewModels;

namespace Lanrera.Avalonia.Views.Workflow.NodeUI.ModuleViews;

/// <summary>
/// Human Approval (human_approval) card. A mode segmented bar flips the content between the Email Draft
/// Review (account dots + "Linked Email Only" notice) and Proposal (button-name field + a preset color
/// palette + live preview + help).
/// </summary>
internal static class HumanApprovalModuleView
{
    public static Control Build(string nodeId, WorkflowEditorViewModel vm, bool isSelected)
    {
        // BuildCard is handed over as a callback rather than called here, so the scope and the
        // selection flag come from ModuleHost.Create.
        return ModuleHost.Create(nodeId, vm, isSelected, BuildCard);
    }

    private static Control BuildCard(ModuleEditScope ctx, bool isSelected)
    {
        // The system gray brush is the accent for the segment fill, the section icons and the
        // selected account rows.
        IBrush gray = NodeSettingsBuilder.Brush("LanreraSystemGrayBrush");
        StackPanel body = new() { Spacing = 14, Margin = new Thickness(14) };
        body.Children.Add(ModuleCardBits.Part(SegmentBar(ctx, gray), "actionHumanApproval.mode"));
        // Only one of the two panels is built, chosen by IsDraftReviewMode at build time, so a
        // mode switch shows here only when the card is built again.
        body.Children.Add(ctx.IsDraftReviewMode
            ? ModuleCardBits.Part(DraftContent(ctx, gray), "actionHumanApproval.draft")
            : ModuleCardBits.Part(ProposalContent(ctx, gray), "actionHumanApproval.proposal"));
        // Shell wraps the 14-padded body in the shared card chrome and receives isSelected for it.
        return ModuleCardBits.Shell(ctx, isSelected, body);
    }

    private static Control SegmentBar(ModuleEditScope ctx, IBrush accent)
    {
        var segOpts = ctx.ApprovalModes;
        Grid track = new() { ColumnDefinitions = new ColumnDefinitions("*,*") };
        // The icons are matched to the modes by position: the first mode gets the document icon
        // and the second gets the lightbulb.
        string[] sym = ["doc.text.fill", "lightbulb.fill"];
        // The loop stops at two because the grid has two star columns and sym has two entries.
        // With three modes the third is never shown. With one mode the right column stays empty.
        for (int j = 0; j < segOpts.Count && j < 2; j++)
        {
            Control seg = Segment(segOpts[j], sym[j], accent);
            Grid.SetColumn(seg, j);
            track.Children.Add(seg);
        }
        Border wrap = new()
        {
            Padding = new Thickness(2),
            CornerRadius = new CornerRadius(9),
            Background = ModuleCardChrome.FillQuaternary(),
            Child = track,
        };
        return wrap;
    }

    private static Control Segment(NodeOption o, string symbol, IBrush accent)
    {
        // A selected segment draws white icon and label over the accent fill. The others use
        // secondary label color over a transparent background.
        ISolidColorBrush sub = o.IsSelected ? Brushes.White : NodeSettingsBuilder.Brush("LanreraSystemSecondaryLabelBrush");
        StackPanel inner = new() { Orientation = Orientation.Horizontal, Spacing = 4, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        inner.Children.Add(ModuleCardBits.NativeIcon(symbol, 10, sub));
        inner.Children.Add(ModuleCardBits.SwiftUiBox(new TextBlock { Text = o.Label, FontSize = 10, FontWeight = FontWeight.Medium, Foreground = sub, VerticalAlignment = VerticalAlignment.Center }, 13));
        Border seg = new()
        {
            Margin = new Thickness(1),
            Padding = new Thickness(0, 7, 0, 7),
            CornerRadius = new CornerRadius(7),
            Background = o.IsSelected ? accent : Brushes.Transparent,
            Child = inner,
        };
        // A tap calls the option's own Apply, so the bar keeps no selection state of its own.
        return Tappable(seg, o.Apply);
    }

    // ---------- Email Draft Review ----------
    private static Control DraftContent(ModuleEditScope ctx, IBrush accent)
    {
        StackPanel col = new() { Spacing = 10 };
        col.Children.Add(Head(
            "envelope.badge.person.crop",
            WorkflowLocalizer.L("wf.module.action.draftAccount"),
            accent));
        var accts = ctx.DraftAccountOptions;
        // If there are no account options, the notice replaces the list. The description below is
        // added in both cases.
        if (accts.Count == 0)
        {
            col.Children.Add(NoLinkedEmailNotice());
        }
        else
        {
            StackPanel rows = new() { Spacing = 2 };
            foreach (NodeOption o in accts)
            {
                rows.Children.Add(AccountRow(o, accent));
            }
            col.Children.Add(rows);
        }
        col.Children.Add(Desc(WorkflowLocalizer.L("wf.module.action.draftReviewDesc")));
        return col;
    }

    private static Control AccountRow(NodeOption o, IBrush accent)
    {
        bool sel = o.IsSelected;
        DockPanel row = new() { LastChildFill = true };
        // A selected row shows a filled check in the accent color. The others show an empty circle
        // at 30% of the secondary label brush.
        Control dot = ModuleCardBits.NativeIcon(sel ? "checkmark.circle.fill" : "circle", 13, sel ? accent : ModuleCardBits.Fade(NodeSettingsBuilder.Brush("LanreraSystemSecondaryLabelBrush"), 0.3));
        dot.Margin = new Thickness(0, 0, 8, 0);
        DockPanel.SetDock(dot, Dock.Left);
        row.Children.Add(dot);
        TextBlock t = new() { Text = o.Label, FontSize = 11, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
        // The label brush tracks the selection too: full label color when selected, secondary
        // color otherwise.
        t.Foreground = NodeSettingsBuilder.Brush(sel ? "LanreraSystemLabelBrush" : "LanreraSystemSecondaryLabelBrush");
        row.Children.Add(ModuleCardBits.SwiftUiBox(t, 14));
        // Only the selected row gets an 8% accent band. Unselected rows stay transparent but are
        // still tappable across their full padded area.
        Border band = new()
        {
            Padding = new Thickness(10, 7, 10, 7),
            CornerRadius = new CornerRadius(7),
            Background = sel ? ModuleCardBits.Fade(accent, 0.08) : Brushes.Transparent,
            Child = row,
        };
        return Tappable(band, o.Apply);
    }

    /// <summary>No linked email account — orange notice.</summary>
    private static Control NoLinkedEmailNotice()
    {
        StackPanel row = new() { Orientation = Orientation.Horizontal, Spacing = 6 };
        row.Children.Add(ModuleCardBits.NativeIcon("exclamationmark.circle", 10, NodeSettingsBuilder.Brush("LanreraSystemOrangeBrush")));
        row.Children.Add(ModuleCardBits.SwiftUiBox(new TextBlock { Text = WorkflowLocalizer.L("wf.module.action.noLinkedEmail"), FontSize = 10, Foreground = NodeSettingsBuilder.Brush("LanreraSystemSecondaryLabelBrush"), VerticalAlignment = VerticalAlignment.Center }, 13));
        Border b = new()
        {
            Padding = new Thickness(8),
            CornerRadius = new CornerRadius(6),
            Background = ModuleCardBits.Fade(NodeSettingsBuilder.Brush("LanreraSystemOrangeBrush"), 0.06),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Child = row,
        };
        return b;
    }

    // ---------- Proposal ----------
    private static Control ProposalContent(ModuleEditScope ctx, IBrush accent)
    {
        StackPanel col = new() { Spacing = 10 };
        col.Children.Add(Head("sparkles", WorkflowLocalizer.L("wf.module.action.proposalButton"), accent));

        // The hex is read once and feeds both the preview text color and the pill fill, so picking
        // a palette color repaints the preview only when the card is rebuilt.
        string accent2 = ctx.ProposalPreviewColorHex;
        TextBlock previewText = ModuleCardBits.SwiftUiBox(new TextBlock { Text = ctx.ProposalPreviewName, FontSize = 11, FontWeight = FontWeight.Medium, Foreground = NodeSettingsBuilder.HexBrush(accent2) }, 14);

        // The box starts from ProposalButtonName and commits through SetProposalButtonName. The
        // same localized string it receives is also the preview fallback below.
        TextBox box = NodeSettingsBuilder.SingleCommit(ctx.ProposalButtonName, ctx.SetProposalButtonName, WorkflowLocalizer.L("wf.module.action.aiProposal"), false);
        // The following settings remove the TextBox padding, border, corners and fill, so it reads
        // as plain text inside nameWrap, which supplies the visible padding and background.
        box.Classes.Add("plainFill");
        box.FontSize = 11;
        box.LineHeight = 13;
        box.Padding = new Thickness(0);
        box.MinHeight = 0;
        box.Background = Brushes.Transparent;
        box.BorderThickness = new Thickness(0);
        box.CornerRadius = new CornerRadius(0);
        box.Foreground = NodeSettingsBuilder.Brush("LanreraSystemLabelBrush");
        box.PlaceholderForeground = NodeSettingsBuilder.Brush("LanreraSystemSecondaryLabelBrush");
        // The preview follows every keystroke, before any commit. Clearing the field shows the
        // default localized label in the pill instead of an empty pill.
        box.TextChanged += (_, _) => previewText.Text = string.IsNullOrEmpty(box.Text) ? WorkflowLocalizer.L("wf.module.action.aiProposal") : box.Text;

        Border nameWrap = new()
        {
            Padding = new Thickness(10, 8, 10, 8),
            CornerRadius = new CornerRadius(7),
            Background = ModuleCardChrome.FillTertiary(),
            Child = box,
        };
        col.Children.Add(nameWrap);

        StackPanel palette = new() { Orientation = Orientation.Horizontal, Spacing = 5 };
        palette.Children.Add(ModuleCardBits.SwiftUiBox(new TextBlock { Text = WorkflowLocalizer.L("wf.module.action.color"), FontSize = 10, Foreground = NodeSettingsBuilder.Brush("LanreraSystemSecondaryLabelBrush"), VerticalAlignment = VerticalAlignment.Center }, 13));
        // One dot is added per preset hex, and each dot's tap passes its own hex to
        // SetProposalButtonColor.
        foreach (string hex in ModuleEditScope.ProposalButtonColors)
        {
            palette.Children.Add(ColorDot(ctx, hex));
        }
        col.Children.Add(palette);

        Border previewRow = new() { Padding = new Thickness(8), CornerRadius = new CornerRadius(7), Background = ModuleCardChrome.FillQuaternary() };
        // A 999 radius is far more than half the pill's height, so both ends render fully round.
        Border pill = new()
        {
            Padding = new Thickness(12, 5, 12, 5),
            CornerRadius = new CornerRadius(999),
            Background = ModuleCardBits.Fade(NodeSettingsBuilder.HexBrush(accent2), 0.12),
            HorizontalAlignment = HorizontalAlignment.Left,
            Child = previewText,
        };
        previewRow.Child = pill;
        col.Children.Add(previewRow);
        col.Children.Add(Desc(WorkflowLocalizer.L("wf.module.action.proposalDesc")));
        return col;
    }

    private static Control ColorDot(ModuleEditScope ctx, string hex)
    {
        // The transparent background makes the whole 18x18 square respond to hits, not only the
        // painted circle.
        Panel host = new() { Width = 18, Height = 18, Background = Brushes.Transparent };
        host.Children.Add(new Ellipse { Width = 18, Height = 18, Fill = NodeSettingsBuilder.HexBrush(hex) });
        if (ctx.IsProposalColorSelected(hex))
        {
            // The ring is 20x20 with a -1 margin, so it extends one pixel past each side of the
            // 18-pixel swatch and stays centered on it.
            host.Children.Add(new Ellipse { Width = 20, Height = 20, Margin = new Thickness(-1), Stroke = ModuleCardBits.Fade(NodeSettingsBuilder.Brush("LanreraSystemLabelBrush"), 0.6), StrokeThickness = 2 });
        }
        return Tappable(host, () => ctx.SetProposalButtonColor(hex));
    }

    private static Control Head(string symbol, string text, IBrush accent)
    {
        // The heading for both panels is an accent-colored icon beside semibold label text.
        StackPanel row = new() { Orientation = Orientation.Horizontal, Spacing = 6 };
        row.Children.Add(ModuleCardBits.NativeIcon(symbol, 12, accent));
        row.Children.Add(ModuleCardBits.SwiftUiBox(new TextBlock { Text = text, FontSize = 11, FontWeight = FontWeight.SemiBold, Foreground = NodeSettingsBuilder.Brush("LanreraSystemLabelBrush"), VerticalAlignment = VerticalAlignment.Center }, 14));
        return row;
    }

    private static Control Desc(string text)
    {
        // Descriptions are 9-point wrapped text at 60% of the secondary label brush, so they sit
        // visually below the headings.
        return ModuleCardBits.SwiftUiBox(new KoreanTextBlock { Text = text, FontSize = 9, TextWrapping = TextWrapping.Wrap, Foreground = ModuleCardBits.Fade(NodeSettingsBuilder.Brush("LanreraSystemSecondaryLabelBrush"), 0.6) }, 11);
    }

    /// <summary>Pointer press-capture so a tap inside <paramref name="c"/> fires exactly once (commit-once; no double fire).</summary>
    private static Control Tappable(Control c, System.Action act)
    {
        // A single flag per control is shared by the three handlers through their closures.
        bool pressed = false;
        c.PointerPressed += (_, e) =>
        {
            // Only a left press starts a tap. Other buttons return without marking the event
            // handled, so it keeps routing.
            if (!e.GetCurrentPoint(c).Properties.IsLeftButtonPressed)
            {
                return;
            }
            pressed = true;
            // Capture makes sure the release reaches this control even if the pointer has moved
            // off it. The release handler then checks the position itself.
            e.Pointer.Capture(c);
            e.Handled = true;
        };
        c.PointerReleased += (_, e) =>
        {
            // The flag is copied and reset first, so one press fires at most once, and a release
            // with no press before it does nothing.
            bool wasPressed = pressed;
            pressed = false;
            var pos = e.GetPosition(c);
            // The test uses local coordinates against the control's bounds, with the edges counted
            // as inside. On an 18x18 dot, a release at (18,5) fires and a release at (19,5)
            // cancels.
            bool inside = pos.X >= 0 && pos.Y >= 0 && pos.X <= c.Bounds.Width && pos.Y <= c.Bounds.Height;
            // Capture is released and the event marked handled before the action runs.
            e.Pointer.Capture(null);
            e.Handled = true;
            if (wasPressed && inside)
            {
                act();
            }
        };
        // If capture is taken away, the pending press is dropped so a later release cannot fire
        // the action.
        c.PointerCaptureLost += (_, _) => pressed = false;
        return c;
    }
}
