/*
 * Builds, in code rather than markup, the generated-layout panel: a rounded, padded card whose
 * header pairs a sparkles icon with a bold title, above a list of mail tables. Colors and icon
 * shape come from resource lookups that follow theme changes. The title text and table list are
 * bound by path to the inherited data context, so they fill in only once the returned control sits
 * under a context exposing those properties. BuildMailTableTemplate builds each table item.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Lanrera.Avalonia.Controls;
using Lanrera.Windows.Views.Insights;

namespace Lanrera.Avalonia.Views.Insights;

/// <summary>
/// Full-detail view for one insight. Header echoes the
/// card's title row + a separator; body renders the markdown snapshot via
/// <see cref="LanreraMarkdown"/> plus a copy button and, for <c>eta.generatedLayout</c>,
/// a rendered mail table reconstructed from <c>RawJson</c>.
/// </summary>
public partial class InsightDrilldownView : UserControl
{
    private static Control BuildGeneratedLayoutSection()
    {
        var section = new Border
        {
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12),
        };
        // The brush is bound through a resource observable rather than assigned once, so it
        // resolves when the control joins the tree and updates if the theme switches.
        section.Bind(Border.BackgroundProperty, section.GetResourceObservable("InsSecondary03Brush"));

        var body = new StackPanel { Spacing = 8 };
        section.Child = body;

        var header = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
        };
        body.Children.Add(header);

        var icon = new LanreraIcon
        {
            Size = 14,
            VerticalAlignment = VerticalAlignment.Center,
        };
        icon.Bind(LanreraIcon.DataProperty, icon.GetResourceObservable("LanreraIcon.Sparkles"));
        icon.Bind(LanreraIcon.BrushProperty, icon.GetResourceObservable("LanreraSystemPurpleBrush"));
        header.Children.Add(icon);

        var title = new TextBlock
        {
            FontSize = 14,
            FontWeight = FontWeight.Bold,
            LineHeight = 17,
            VerticalAlignment = VerticalAlignment.Center,
        };
        title.Bind(TextBlock.TextProperty, new Binding("GeneratedLayoutTitle"));
        title.Bind(TextBlock.ForegroundProperty, title.GetResourceObservable("LanreraSystemLabelBrush"));
        header.Children.Add(title);

        var tables = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Panel>(() => new StackPanel { Spacing = 8 }),
            ItemTemplate = new FuncDataTemplate<AiMailTableVm>((table, _) => BuildMailTableTemplate(table)),
        };
        tables.Bind(ItemsControl.ItemsSourceProperty, new Binding("GeneratedLayoutTables"));
        body.Children.Add(tables);

        return section;
    }
}
