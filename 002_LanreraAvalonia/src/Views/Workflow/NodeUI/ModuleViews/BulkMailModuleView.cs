/*
 * Builds the workflow editor card for the bulk-mail module. Build hands BuildCard to
 * ModuleHost.Create, which calls it with an edit scope. BuildCard takes one accent color from that
 * scope and uses it for a tinted icon badge, a localized title and a framed block of three
 * localized rows, then wraps them in the shared card shell.
 */
using Avalonia.Controls;
using Lanrera.Avalonia.Controls;
using Lanrera.Avalonia.Platform;
using Lanrera.Avalonia.Views.Workflow.SettingsPanels;
using Lanrera.Windows.Views.Workflow.SettingsPanels;
using Lanrera.Windows.Views.Workflow.ViewModels;

namespace Lanrera.Avalonia.Views.Workflow.NodeUI.ModuleViews;

/// <summary>Card view for the bulkMail module.</summary>
internal static class BulkMailModuleView
{
    /// <summary>
    /// Build creates no controls itself: BuildCard produces the card through the host, which also
    /// gets the node id, view model and selection flag.
    /// </summary>
    public static Control Build(string nodeId, WorkflowEditorViewModel vm, bool isSelected)
        => ModuleHost.Create(nodeId, vm, isSelected, BuildCard);

    private static Control BuildCard(Windows.Views.Workflow.NodeUI.ModuleViews.ModuleEditScope ctx, bool isSelected)
    {
        string accent = ModuleCardChrome.AccentHex(ctx);
        // The accent is read once as hex and turned into a Color so the fills below can reuse its
        // RGB channels with their own alpha.
        var accentColor = NodeSettingsBuilder.HexBrush(accent).Color;

        var inner = new StackPanel();
        var head = new StackPanel { Spacing = 6, Margin = new global::Avalonia.Thickness(0, 14, 0, 10) };
        var badge = new Panel { Width = 38, Height = 38, HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Center };
        // The circle uses the accent at alpha 26 of 255 (about 10 percent), so the full-strength
        // icon added next stays readable on top.
        badge.Children.Add(new global::Avalonia.Controls.Shapes.Ellipse
        {
            Width = 38, Height = 38,
            Fill = new global::Avalonia.Media.SolidColorBrush(global::Avalonia.Media.Color.FromArgb(26, accentColor.R, accentColor.G, accentColor.B)),
        });
        badge.Children.Add(new SymbolIcon
        {
            Symbol = "paperplane.fill",
            PointSize = 16,
            FallbackSize = 18,
            Weight = SymbolWeight.Medium,
            Brush = NodeSettingsBuilder.HexBrush(accent),
            HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Center,
            VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center,
        });
        head.Children.Add(badge);
        head.Children.Add(new TextBlock
        {
            Text = WorkflowLocalizer.L("wf.module.action.bulkMail.title"),
            FontSize = 12,
            FontWeight = global::Avalonia.Media.FontWeight.Bold,
            Foreground = NodeSettingsBuilder.Brush("LanreraSystemLabelBrush"),
            HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Center,
        });
        inner.Children.Add(head);

        var lines = new StackPanel { Spacing = 5 };
        var softLabel = NodeSettingsBuilder.Brush("LanreraSystemSecondaryLabelBrush");
        // Only the first row uses the accent brush; the other two use the secondary label brush.
        lines.Children.Add(ModuleCardBits.IconLine("bolt.fill", NodeSettingsBuilder.HexBrush(accent), WorkflowLocalizer.L("wf.module.action.bulkMail.row1"), 8, 9.5, 12));
        lines.Children.Add(ModuleCardBits.IconLine("gearshape", softLabel, WorkflowLocalizer.L("wf.module.action.bulkMail.row2"), 8, 9.5, 12));
        lines.Children.Add(ModuleCardBits.IconLine("person.fill.checkmark", softLabel, WorkflowLocalizer.L("wf.module.action.bulkMail.row3"), 8, 9.5, 12));
        // The info block fills at alpha 10 (about 4 percent) and outlines at alpha 31 (about 12
        // percent); EdgeStroke and then Part wrap it under the key "actionBulkMail.info".
        inner.Children.Add(ModuleCardBits.Part(ModuleCardBits.EdgeStroke(new Border
        {
            Margin = new global::Avalonia.Thickness(10, 0, 10, 6),
            Padding = new global::Avalonia.Thickness(10, 8, 10, 8),
            CornerRadius = new global::Avalonia.CornerRadius(8),
            Background = new global::Avalonia.Media.SolidColorBrush(global::Avalonia.Media.Color.FromArgb(10, accentColor.R, accentColor.G, accentColor.B)),
            BorderBrush = new global::Avalonia.Media.SolidColorBrush(global::Avalonia.Media.Color.FromArgb(31, accentColor.R, accentColor.G, accentColor.B)),
            Child = lines,
        }), "actionBulkMail.info"));

        return ModuleCardBits.Shell(ctx, isSelected, inner);
    }
}
