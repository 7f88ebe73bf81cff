/*
 * Builds, in code, the visual tree for one account column and registers it under
 * "AcbAccountColumnTemplate", so markup can use it as a data template. Each column binds to its
 * data item. A title row shows a ratio caption on the right, with a coloured dot and the email on
 * the left. A header follows, rendered through "AcbAutoHeaderTemplate". Then come three row lists
 * rendered through "AcbAutoRowTemplate", with bound subtitles between them. FindResource runs each
 * time a column is built, so the converter and both templates must be resolvable from this control
 * at that point.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;

namespace Lanrera.Avalonia.Views.Insights;

public partial class AccountColorBreakdownView : UserControl
{
    public AccountColorBreakdownView()
    {
        InitializeComponent();
        // FuncDataTemplate<object> matches any item type, and the true argument lets Avalonia
        // recycle built columns instead of rebuilding them.
        Resources["AcbAccountColumnTemplate"] =
            new FuncDataTemplate<object>((_, _) => BuildAccountColumn(), true);
    }

    // One account column: caption and colour dot, header row, then three factor lists.
    private Control BuildAccountColumn()
    {
        var column = new StackPanel
        {
            Margin = new Thickness(0, 0, 0, 12)
        };

        var titleRow = new DockPanel();

        var caption = new TextBlock { FontSize = 11 };
        // The caption is docked right and added before the colour panel, so the panel is the last
        // child and fills the space that remains.
        DockPanel.SetDock(caption, Dock.Right);
        caption.Bind(TextBlock.TextProperty, new Binding("HeaderRatioText"));
        BindResource(caption, TextBlock.ForegroundProperty, "LanreraSystemSecondaryLabelBrush");
        titleRow.Children.Add(caption);

        var colorPanel = new StackPanel { Orientation = Orientation.Horizontal };

        var dot = new Ellipse
        {
            Width = 6,
            Height = 6,
            VerticalAlignment = VerticalAlignment.Center
        };
        // DotArgb passes through the ArgbBrushConv converter, which turns the bound value into the
        // brush the dot needs.
        dot.Bind(Shape.FillProperty, new Binding("DotArgb")
        {
            Converter = (IValueConverter)this.FindResource("ArgbBrushConv")!
        });
        colorPanel.Children.Add(dot);

        var colorName = new TextBlock
        {
            FontSize = 11,
            FontWeight = FontWeight.SemiBold,
            Margin = new Thickness(4, 0, 0, 0)
        };
        colorName.Bind(TextBlock.TextProperty, new Binding("Email"));
        BindResource(colorName, TextBlock.ForegroundProperty, "LanreraTextBrush");
        colorPanel.Children.Add(colorName);

        titleRow.Children.Add(colorPanel);
        column.Children.Add(titleRow);

        var header = new Border
        {
            Padding = new Thickness(10, 2, 10, 2),
            Margin = new Thickness(0, 4, 0, 0)
        };
        BindResource(header, Border.BackgroundProperty, "LanreraSurfaceBrush");
        var headerContent = new ContentControl
        {
            ContentTemplate = (IDataTemplate)this.FindResource("AcbAutoHeaderTemplate")!
        };
        // A Binding with no path passes the column's whole data item to the header template.
        headerContent.Bind(ContentControl.ContentProperty, new Binding());
        header.Child = headerContent;
        column.Children.Add(header);

        column.Children.Add(BuildRowList("InboxRows", new Thickness(10, 2, 10, 2)));
        column.Children.Add(BuildSubTitle("WeekdayReceivedLabel"));
        column.Children.Add(BuildRowList("WeekdayRows", new Thickness(10, 0, 10, 0)));
        column.Children.Add(BuildSubTitle("HourReceivedLabel"));
        column.Children.Add(BuildRowList("HourRows", new Thickness(10, 0, 10, 0)));

        return column;
    }

    private ItemsControl BuildRowList(string itemsPath, Thickness margin)
    {
        var list = new ItemsControl
        {
            ItemTemplate = (IDataTemplate)this.FindResource("AcbAutoRowTemplate")!,
            Margin = margin
        };
        list.Bind(ItemsControl.ItemsSourceProperty, new Binding(itemsPath));
        return list;
    }

    /// <summary>
    /// Static because it looks up no resources; its look comes from styles that target the
    /// acbSubTitle class.
    /// </summary>
    private static TextBlock BuildSubTitle(string textPath)
    {
        var subTitle = new TextBlock();
        subTitle.Bind(TextBlock.TextProperty, new Binding(textPath));
        subTitle.Classes.Add("acbSubTitle");
        return subTitle;
    }

    private static void BindResource(Control control, AvaloniaProperty property, string key)
    {
        // The resource observable supplies the current brush and pushes later changes, such as a
        // theme switch, into the bound property.
        control.Bind(property, control.GetResourceObservable(key));
    }
}
