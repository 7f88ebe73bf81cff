/*
 * Builds, in code, the data templates for the rows of the account colour breakdown view. Each
 * template returns a fresh control tree per item, and values reach it only through bindings on the
 * item's DataContext. The ratio row and the account header share a four-column grid so that
 * headers and values line up.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Media;
using Lanrera.Avalonia.Converters;
using Lanrera.Windows.Views.Insights;

namespace Lanrera.Avalonia.Views.Insights;

public partial class AccountColorBreakdownView : UserControl
{
    /// <summary>
    /// Returns a new ArgbBrushConverter on each call; nothing is cached or shared between callers.
    /// </summary>
    private static ArgbBrushConverter CreateArgbBrushConverter() => new ArgbBrushConverter();

    /// <summary>
    /// Row template for one category: name, automated count, total count and ratio, laid out on
    /// the same four columns as the account header so the values line up under it.
    /// </summary>
    private FuncDataTemplate<AutoRatioRowVm> CreateRatioRowTemplate()
    {
        // Both lambda parameters are ignored, so the tree is the same for every item and only the
        // bindings tell the rows apart.
        return new FuncDataTemplate<AutoRatioRowVm>((_, _) =>
        {
            // The label is created apart from the grid because its foreground is bound after
            // construction. The other cells get their look from the acbCell class or from literal
            // settings.
            var label = new TextBlock
            {
                [Grid.ColumnProperty] = 0,
                [!TextBlock.TextProperty] = new Binding("Label"),
                FontSize = 11,
            };
            // Bound as a resource observable so the label follows a later change of
            // LanreraTextBrush, such as a theme switch.
            label.Bind(TextBlock.ForegroundProperty, label.GetResourceObservable("LanreraTextBrush"));

            // Column widths "*,70,70,70" give the label whatever the three 70-wide columns leave;
            // a 400-wide row gives it 190. The ratio brush converter is looked up on this view
            // when a row is built, and a failed lookup leaves the binding with no converter.
            return new Grid
            {
                Margin = new Thickness(0, 1, 0, 1),
                ColumnDefinitions = new ColumnDefinitions("*,70,70,70"),
                Children =
                {
                    label,
                    new TextBlock
                    {
                        [Grid.ColumnProperty] = 1,
                        [!TextBlock.TextProperty] = new Binding("AutoText"),
                        Classes = { "acbCell" },
                        FontWeight = FontWeight.Medium,
                    },
                    new TextBlock
                    {
                        [Grid.ColumnProperty] = 2,
                        [!TextBlock.TextProperty] = new Binding("TotalText"),
                        Classes = { "acbCell" },
                    },
                    new TextBlock
                    {
                        [Grid.ColumnProperty] = 3,
                        [!TextBlock.TextProperty] = new Binding("RatioText"),
                        FontSize = 11,
                        FontWeight = FontWeight.Bold,
                        [!TextBlock.ForegroundProperty] = new Binding("RatioArgb")
                        {
                            Converter = this.FindResource("ArgbBrushConv") as IValueConverter,
                        },
                        TextAlignment = TextAlignment.Right,
                    },
                },
            };
        });
    }

    /// <summary>
    /// Static because it uses no resources of the view. If its column string changes, the ratio row
    /// must change to match.
    /// </summary>
    private static FuncDataTemplate<AutoMailAccountVm> CreateAccountHeaderTemplate()
    {
        return new FuncDataTemplate<AutoMailAccountVm>((_, _) => new Grid
        {
            Margin = new Thickness(0, 2, 0, 2),
            ColumnDefinitions = new ColumnDefinitions("*,70,70,70"),
            Children =
            {
                new TextBlock
                {
                    // Column 0 is left empty, so the header labels sit only over the three value
                    // columns.
                    [Grid.ColumnProperty] = 1,
                    [!TextBlock.TextProperty] = new Binding("ColAutoMailLabel"),
                    Classes = { "acbColHeader" },
                },
                new TextBlock
                {
                    [Grid.ColumnProperty] = 2,
                    [!TextBlock.TextProperty] = new Binding("ColTotalLabel"),
                    Classes = { "acbColHeader" },
                },
                new TextBlock
                {
                    [Grid.ColumnProperty] = 3,
                    [!TextBlock.TextProperty] = new Binding("ColRatioLabel"),
                    Classes = { "acbColHeader" },
                },
            },
        });
    }

    private FuncDataTemplate<CrossGridRowVm> CreateCrossGridRowTemplate()
    {
        // The row content comes from BuildCrossGridRow, which is called once for each item the
        // template builds.
        return new FuncDataTemplate<CrossGridRowVm>((_, _) => BuildCrossGridRow());
    }
}
