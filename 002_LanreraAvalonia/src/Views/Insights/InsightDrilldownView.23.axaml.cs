/*
 * Builds, in code, the control trees for an insights drilldown view: a bordered info row, a spaced
 * panel for rows, and a warning row. Each row binds its text blocks to single properties of
 * whatever data context it receives, through the shared PathBinding helper. Brushes come from
 * resource lookups by key rather than fixed colours. The builders return detached controls, so
 * bindings and resources resolve only once a caller places them in a tree and supplies a data
 * context.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Core;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Media;

namespace Lanrera.Avalonia.Views.Insights;

public partial class InsightDrilldownView : UserControl
{
    /// <summary>
    /// Wraps one property in a compiled binding path; the INPC accessor listens for
    /// INotifyPropertyChanged, so bound text refreshes when the source raises a change for that
    /// property.
    /// </summary>
    private static BindingBase PathBinding(IPropertyInfo property) =>
        new CompiledBinding(new CompiledBindingPathBuilder()
            .Property(property, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
            .Build());

    /// <summary>
    /// Info row layout: a two-column grid, with the title and subtitle stack on the left and a note
    /// on the right, inside a rounded, padded border.
    /// </summary>
    private static Control BuildInfoRow()
    {
        // The title may wrap to two lines; anything beyond the second line is cut with an
        // ellipsis.
        var title = new Lanrera.Avalonia.Controls.KoreanTextBlock
        {
            FontSize = 12d,
            FontWeight = FontWeight.Medium,
            LineHeight = 15d,
            MaxLines = 2,
            TextWrapping = TextWrapping.Wrap,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        title.Bind(TextBlock.TextProperty, PathBinding(CompiledAvaloniaXaml.XamlIlHelpers.mnq()));
        // The brush follows the resource key, so it updates if the resource changes or once the
        // control joins a tree that defines it.
        title.Bind(TextBlock.ForegroundProperty, title.GetResourceObservable("LanreraSystemLabelBrush"));

        var subtitle = new TextBlock
        {
            FontSize = 11d,
            LineHeight = 14d,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        subtitle.Bind(TextBlock.TextProperty, PathBinding(CompiledAvaloniaXaml.XamlIlHelpers.mns()));
        subtitle.Bind(TextBlock.ForegroundProperty, subtitle.GetResourceObservable("LanreraSystemSecondaryLabelBrush"));

        var textStack = new StackPanel { Spacing = 2d };
        textStack.Children.Add(title);
        textStack.Children.Add(subtitle);

        var note = new TextBlock
        {
            Margin = new Thickness(16d, 0d, 0d, 0d),
            FontSize = 11d,
            FontWeight = FontWeight.SemiBold,
            LineHeight = 14d,
            VerticalAlignment = VerticalAlignment.Top,
        };
        // Column 1 is the Auto column; without this the note would sit in column 0 on top of the
        // text stack.
        Grid.SetColumn(note, 1);
        note.Bind(TextBlock.TextProperty, PathBinding(CompiledAvaloniaXaml.XamlIlHelpers.mnu()));
        note.Bind(TextBlock.ForegroundProperty, note.GetResourceObservable("LanreraInfoBrush"));

        // With "*,Auto" the note keeps its natural width and the text stack gets the rest, which
        // is why title and subtitle trim instead of pushing the note out.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        grid.Children.Add(textStack);
        grid.Children.Add(note);

        var border = new Border
        {
            CornerRadius = new CornerRadius(8d),
            Padding = new Thickness(10d),
            Margin = new Thickness(16d, 0d, 16d, 0d),
            Child = grid,
        };
        // The 16 horizontal margin insets the card from the panel edges, matching the warning
        // row's grid margin.
        border.Bind(Border.BackgroundProperty, border.GetResourceObservable("InsInfo05Brush"));
        return border;
    }

    private static Control BuildRowsPanel()
    {
        var panel = new StackPanel();
        // Spacing is set at Template priority, so a local value assigned later overrides it.
        panel.SetValue(StackPanel.SpacingProperty, 8d, BindingPriority.Template);
        return panel;
    }

    /// <summary>
    /// Warning row: same two-column split as the info row but with no border, and a right-hand
    /// stack of badge over detail.
    /// </summary>
    private static Control BuildWarningRow()
    {
        var title = new TextBlock
        {
            FontSize = 12d,
            FontWeight = FontWeight.Medium,
            LineHeight = 15d,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        title.Bind(TextBlock.TextProperty, PathBinding(CompiledAvaloniaXaml.XamlIlHelpers.mog()));
        title.Bind(TextBlock.ForegroundProperty, title.GetResourceObservable("LanreraSystemLabelBrush"));

        var subtitle = new TextBlock
        {
            FontSize = 11d,
            LineHeight = 14d,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        subtitle.Bind(TextBlock.TextProperty, PathBinding(CompiledAvaloniaXaml.XamlIlHelpers.moi()));
        subtitle.Bind(TextBlock.ForegroundProperty, subtitle.GetResourceObservable("LanreraSystemSecondaryLabelBrush"));

        // Centring both stacks vertically keeps them aligned when one side is taller than the
        // other.
        var textStack = new StackPanel
        {
            Spacing = 1d,
            VerticalAlignment = VerticalAlignment.Center,
        };
        textStack.Children.Add(title);
        textStack.Children.Add(subtitle);

        var badge = new TextBlock
        {
            FontSize = 11d,
            FontWeight = FontWeight.SemiBold,
            LineHeight = 14d,
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        // The badge uses the warning brush so it stands out from the secondary-coloured detail
        // line below it.
        badge.Bind(TextBlock.TextProperty, PathBinding(CompiledAvaloniaXaml.XamlIlHelpers.mok()));
        badge.Bind(TextBlock.ForegroundProperty, badge.GetResourceObservable("LanreraWarningBrush"));

        var detail = new TextBlock
        {
            FontSize = 11d,
            LineHeight = 14d,
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        detail.Bind(TextBlock.TextProperty, PathBinding(CompiledAvaloniaXaml.XamlIlHelpers.mom()));
        detail.Bind(TextBlock.ForegroundProperty, detail.GetResourceObservable("LanreraSystemSecondaryLabelBrush"));

        var sideStack = new StackPanel
        {
            Margin = new Thickness(16d, 0d, 0d, 0d),
            Spacing = 1d,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Puts the badge and detail stack in the Auto column, to the right of the text stack.
        Grid.SetColumn(sideStack, 1);
        sideStack.Children.Add(badge);
        sideStack.Children.Add(detail);

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(16d, 6d, 16d, 6d),
        };
        grid.Children.Add(textStack);
        grid.Children.Add(sideStack);
        return grid;
    }
}
