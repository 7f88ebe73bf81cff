/*
 * Draws the sender-account choice for a mail node as a vertical list of tappable rows, one per
 * address in the view model's available emails. A row is checked when its address equals the
 * node's saved draft account. A left click on a row saves that address through the commit callback
 * and then calls the rebuild callback so the panel redraws with the new check mark.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Lanrera.Avalonia.Controls;
using Lanrera.Avalonia.Platform;
using Lanrera.Avalonia.Views.Workflow.NodeUI.ModuleViews;
using Lanrera.Windows.Views.Workflow.ViewModels;
using Lanrera.Windows.WorkflowEngine.Config;
using Lanrera.Windows.WorkflowEngine.Core;

namespace Lanrera.Avalonia.Views.Workflow.SettingsPanels;

/// <summary>
/// The sender-account choice of a mail node's settings panel: one row per connected account,
/// the saved <see cref="WorkflowNodeConfig.DraftAccountEmail"/> checked. A tap saves the account
/// and redraws the panel body.
/// </summary>
internal static class MailSenderAccountPicker
{
    public static void Build(StackPanel host, WorkflowNode node, WorkflowEditorViewModel vm,
        Action<Action<WorkflowNodeConfig>> commit, Action rebuildBody)
    {
        // Clearing first lets a later Build on the same host replace the rows instead of appending
        // a second list.
        host.Children.Clear();
        var accent = NodeSettingsBuilder.Brush("LanreraSemanticAccentBrush", "LanreraAccentColorBrush");
        var list = new StackPanel { Spacing = 2 };
        foreach (var email in vm.AvailableEmails)
        {
            // This is plain string equality, so an address that differs only in letter case is not
            // shown as checked.
            var selected = node.Config.DraftAccountEmail == email;
            // The click handler below saves this row's own address.
            var captured = email;
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            row.Children.Add(new SymbolIcon
            {
                Symbol = selected ? "checkmark.circle.fill" : "circle",
                Weight = SymbolWeight.Regular,
                FallbackData = ModuleCardChrome.Fallback(selected ? "checkmark.circle.fill" : "circle"),
                FallbackSize = 15,
                PointSize = 13,
                Brush = selected ? accent : NodeSettingsBuilder.Brush("LanreraSystemSecondaryLabelBrush"),
                VerticalAlignment = VerticalAlignment.Center,
            });
            row.Children.Add(new TextBlock
            {
                Text = captured,
                FontSize = 12,
                Foreground = NodeSettingsBuilder.Brush(selected ? "LanreraSystemLabelBrush" : "LanreraSystemSecondaryLabelBrush"),
                VerticalAlignment = VerticalAlignment.Center,
            });
            var choice = new Border
            {
                CornerRadius = new CornerRadius(7),
                Padding = new Thickness(10, 7),
                Cursor = NodeSettingsBuilder.Hand,
                Background = selected
                    ? new SolidColorBrush(Color.FromArgb(20, accent.Color.R, accent.Color.G, accent.Color.B))
                    : Brushes.Transparent,
                Child = row,
            };
            choice.PointerPressed += (_, e) =>
            {
                // Only a left press selects; other buttons fall through unhandled.
                if (!e.GetCurrentPoint(choice).Properties.IsLeftButtonPressed) return;
                e.Handled = true;
                // Saving comes before the rebuild, so the redrawn body reads the new account and
                // moves the check mark.
                commit(cfg => cfg.DraftAccountEmail = captured);
                rebuildBody();
            };
            list.Children.Add(choice);
        }
        host.Children.Add(list);
    }
}
