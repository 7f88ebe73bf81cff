/*
 * Builds the card's layout rows in code: a one-pixel divider, a spacer whose height comes from the
 * data context, and a three-cell columns row. Each row binds its outer margin through the
 * CardLayout converter resource with the part name "top". The divider's inner margin uses the same
 * converter with the part name "divider".
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;

namespace Lanrera.Avalonia.Views.Insights;

public partial class InsightSectionCardView : UserControl
{
    private Control BuildDividerRow()
    {
        var row = new Border();
        // A Binding with no Path passes the whole data context to the converter, with the part
        // name as its parameter.
        row.Bind(Layoutable.MarginProperty, CreateLayoutBinding("top"));

        var divider = new Border();
        row.Child = divider;
        divider.Height = 1d;
        divider.Bind(Layoutable.MarginProperty, CreateLayoutBinding("divider"));
        // Binding to the resource observable updates the brush when the resource changes.
        divider.Bind(Border.BackgroundProperty, divider.GetResourceObservable("LanreraWorkspaceSeparatorBrush"));
        return row;
    }

    private Control BuildSpacerRow()
    {
        var row = new Border();
        row.Bind(Layoutable.MarginProperty, CreateLayoutBinding("top"));
        row.Bind(Layoutable.HeightProperty, new Binding("Height"));
        return row;
    }

    private Control BuildColumnsRow()
    {
        // Star columns 1 and 3 share the leftover width, so the cells in the Auto columns 0, 2 and
        // 4 keep their natural size.
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,*,Auto")
        };
        row.Bind(Layoutable.MarginProperty, CreateLayoutBinding("top"));

        row.Children.Add(CreateColumn(0, "Items"));

        var middle = CreateColumn(2, "Content");
        // When IsActive is false the hidden cell leaves Auto column 2 at zero width.
        middle.Bind(IsVisibleProperty, new Binding("IsActive"));
        row.Children.Add(middle);

        row.Children.Add(CreateColumn(4, "ActionContent"));
        return row;
    }

    private ContentControl CreateColumn(int column, string contentPath)
    {
        var cell = new ContentControl();
        Grid.SetColumn(cell, column);
        cell.Bind(ContentControl.ContentProperty, new Binding(contentPath));
        // The cast throws if the resource is anything other than an IDataTemplate.
        cell.ContentTemplate = (IDataTemplate?)this.FindResource("CardColumnTemplate");
        cell.VerticalAlignment = VerticalAlignment.Center;
        return cell;
    }

    private Binding CreateLayoutBinding(string part)
    {
        return new Binding
        {
            Converter = (IValueConverter?)this.FindResource("CardLayout"),
            ConverterParameter = part
        };
    }
}
