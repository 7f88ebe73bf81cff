/*
 * Builds, in code rather than markup, the rows of the per-contact drilldown: a six-column grid
 * whose cells bind by property name to whatever row object becomes their data context, plus a data
 * template that creates content for each ContactCommRow item. Colours come from theme resources or
 * from a converter looked up when the row is built.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Media;
using Lanrera.Windows.Views.Insights;

namespace Lanrera.Avalonia.Views.Insights;

/// <summary>
/// Per-contact drilldown.
/// </summary>
public partial class InsightDrilldownView : UserControl
{
    // One drilldown row: label, figures, colour-coded score, trailing value.
    private Grid BuildDrillRow()
    {
        // Only the first column stretches; the five figure columns have fixed widths (45, 45, 50,
        // 45, 60), so cells line up across rows.
        var grid = new Grid
        {
            Margin = new Thickness(0, 3, 0, 3),
            ColumnDefinitions = new ColumnDefinitions("*,45,45,50,45,60"),
        };

        var label = new TextBlock { FontSize = 11 };
        Grid.SetColumn(label, 0);
        label.Bind(TextBlock.TextProperty, new Binding("Label"));
        // A resource observable rather than a one-time lookup, so the brush follows theme changes.
        label.Bind(TextBlock.ForegroundProperty, label.GetResourceObservable("LanreraSystemLabelBrush"));
        grid.Children.Add(label);

        var sent = new TextBlock();
        Grid.SetColumn(sent, 1);
        sent.Bind(TextBlock.TextProperty, new Binding("SentText"));
        sent.Classes.Add("drillCell");
        grid.Children.Add(sent);

        var received = new TextBlock();
        Grid.SetColumn(received, 2);
        received.Bind(TextBlock.TextProperty, new Binding("ReceivedText"));
        received.Classes.Add("drillCell");
        grid.Children.Add(received);

        var score = new TextBlock
        {
            FontSize = 11,
            FontWeight = FontWeight.SemiBold,
            TextAlignment = TextAlignment.Right,
        };
        Grid.SetColumn(score, 3);
        score.Bind(TextBlock.TextProperty, new Binding("ScoreText"));
        // The converter is resolved once per row; if the resource is missing or is not an
        // IValueConverter, the binding gets no converter.
        score.Bind(TextBlock.ForegroundProperty, new Binding("ScoreArgb")
        {
            Converter = this.FindResource("ArgbBrushConv") as IValueConverter,
        });
        grid.Children.Add(score);

        var ratio = new TextBlock();
        Grid.SetColumn(ratio, 4);
        ratio.Bind(TextBlock.TextProperty, new Binding("RatioText"));
        ratio.Classes.Add("drillCell");
        grid.Children.Add(ratio);

        var last = new TextBlock();
        Grid.SetColumn(last, 5);
        last.Bind(TextBlock.TextProperty, new Binding("LastText"));
        last.Classes.Add("drillCell");
        last.Bind(TextBlock.ForegroundProperty, last.GetResourceObservable("LanreraSystemSecondaryLabelBrush"));
        grid.Children.Add(last);

        return grid;
    }

    /// <summary>
    /// Both template arguments, the item and the name scope, are ignored, and each item gets
    /// freshly built content.
    /// </summary>
    private IDataTemplate CreateContactCommRowTemplate() =>
        new FuncDataTemplate<ContactCommRow>((_, _) => BuildContactCommRowContent());
}
