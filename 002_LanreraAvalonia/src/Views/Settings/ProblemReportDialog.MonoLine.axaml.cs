using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Media;

namespace Lanrera.Avalonia.Views.Settings;

/// <summary>
/// A form for reporting problems.
/// </summary>
public partial class ProblemReportDialog : UserControl
{
    /// <summary>
    /// Builds one selectable, wrapping monospace line bound to the current item.
    /// </summary>
    private static Control CreateMonoLine()
    {
        var line = new SelectableTextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 1, 0, 1),
            FontSize = 10,
        };

        // An empty Binding has no path, so the text is the bound item itself, taken from the
        // line's DataContext.
        line.Bind(TextBlock.TextProperty, new Binding());
        // Resource observables resolve once the line joins the tree and follow theme changes, so
        // font and brush stay current.
        line.Bind(TextBlock.FontFamilyProperty, line.GetResourceObservable("LanreraFontMonoFamily"));
        line.Bind(TextBlock.ForegroundProperty, line.GetResourceObservable("LanreraTextSecondaryBrush"));

        return line;
    }
}
