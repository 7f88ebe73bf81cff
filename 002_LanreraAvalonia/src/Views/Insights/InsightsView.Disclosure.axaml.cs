using Avalonia.Controls;
using Avalonia.Interactivity;
using Lanrera.Windows.Views.Insights;

namespace Lanrera.Avalonia.Views.Insights;

public partial class InsightsView : UserControl
{
    private void OnDisclosureTapped(object? sender, RoutedEventArgs e)
    {
        // The tapped part sits in an analysis item's row; its description opens or closes as the row's tooltip.
        ((sender as Control)?.DataContext as InsightSectionSelection)?.ToggleDescription();
        // Marks the press handled so it stops bubbling to the RadioButton and outer controls after
        // toggling.
        e.Handled = true;
    }
}
