using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Lanrera.Windows.WorkflowEngine.Core;

namespace Lanrera.Avalonia.Views.Crew;

public partial class CrewSettingsSheet
{
    /// <summary>
    /// One monitored account: its address (and name) on a header that expands or collapses the
    /// permission editor; a card whose expansion just flipped open grows in.
    /// </summary>
    private Control BuildAccountCard(WorkflowMonitoredAccount account, bool expansionChanged)
    {
        bool expanded = _vm?.ExpandedAccountId == account.Id;

        var header = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Background = Brushes.Transparent,
        };
        header.Classes.Add("sheetBare");
        header.Click += (_, _) => _vm?.ToggleAccountExpandedCommand.Execute(account);
        var title = new StackPanel();
        title.Children.Add(new TextBlock { Text = account.Email, FontWeight = FontWeight.SemiBold, Foreground = ThemeBrush("LanreraTextBrush") });
        if (!string.IsNullOrEmpty(account.DisplayName))
            title.Children.Add(new TextBlock { Text = account.DisplayName, FontSize = 11, Foreground = ThemeBrush("LanreraTextSecondaryBrush") });
        var chevron = new TextBlock
        {
            Text = "›",
            VerticalAlignment = VerticalAlignment.Center,
            RenderTransform = Rotate(expanded ? 90 : 0),
            Foreground = ThemeBrush("LanreraTextSecondaryBrush"),
        };
        var row = new DockPanel();
        DockPanel.SetDock(chevron, Dock.Right);
        row.Children.Add(chevron);
        row.Children.Add(title);
        header.Content = row;

        var body = new StackPanel();
        body.Children.Add(header);
        if (expanded)
        {
            var editor = BuildPermissionsEditor(account);
            if (expansionChanged) AnimateExpandIn(editor);
            body.Children.Add(editor);
        }

        return new Border
        {
            CornerRadius = new CornerRadius(10),
            BorderThickness = new Thickness(1),
            BorderBrush = ThemeBrush("LanreraBorderBrush"),
            Padding = new Thickness(4),
            Child = body,
        };
    }
}
