/*
 * Builds in code the visual row for one snippet item in the persona sidebar: a button holding an
 * icon, a title, an optional field badge and a two-line body preview, with a context menu for
 * insert, edit and delete. Tooltip, headers and commands are bound through FromAncestor to the
 * DataContext of an enclosing control. The row's own DataContext, the snippet, supplies Name and
 * Body and is passed as every command parameter. Converters are looked up by resource key on this
 * view once, while the row is built, so they need to be resolvable from here at that moment.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using Lanrera.Avalonia.Controls;
using Lanrera.Avalonia.Platform;

namespace Lanrera.Avalonia.Views.EmailControl;

public partial class PersonaSidebarView : UserControl
{
    /// <summary>
    /// Builds one snippet row: the button inserts the snippet, and its context
    /// menu offers insert, edit and delete on the same item.
    /// </summary>
    private Button BuildTemplateRow()
    {
        var row = new Button();
        row.Classes.Add("personaRow");
        // The tooltip and click command come from the DataContext of the nearest enclosing
        // ItemsControl, not from the snippet itself.
        row.Bind(ToolTip.TipProperty, FromAncestor(typeof(ItemsControl), "ApplyToComposeText"));
        row.Bind(Button.CommandProperty, FromAncestor(typeof(ItemsControl), "InsertCommand"));
        // An empty Binding yields the row's own DataContext, so the command receives the snippet
        // that was clicked.
        row.Bind(Button.CommandParameterProperty, new Binding());

        var menu = new ContextMenu();
        row.ContextMenu = menu;

        var insertItem = new MenuItem();
        menu.Items.Add(insertItem);
        // Menu items look for the PersonaSidebarView ancestor instead, and still pass the snippet
        // as their parameter.
        insertItem.Bind(MenuItem.HeaderProperty, FromAncestor(typeof(PersonaSidebarView), "ApplyToComposeText"));
        insertItem.Bind(MenuItem.CommandProperty, FromAncestor(typeof(PersonaSidebarView), "InsertCommand"));
        insertItem.Bind(MenuItem.CommandParameterProperty, new Binding());

        var editItem = new MenuItem();
        menu.Items.Add(editItem);
        editItem.Bind(MenuItem.HeaderProperty, FromAncestor(typeof(PersonaSidebarView), "ContextEditText"));
        editItem.Bind(MenuItem.CommandProperty, FromAncestor(typeof(PersonaSidebarView), "EditCommand"));
        editItem.Bind(MenuItem.CommandParameterProperty, new Binding());

        menu.Items.Add(new Separator());

        var deleteItem = new MenuItem();
        menu.Items.Add(deleteItem);
        // The "destructive" class is a style hook that marks delete apart from the other items.
        deleteItem.Classes.Add("destructive");
        deleteItem.Bind(MenuItem.HeaderProperty, FromAncestor(typeof(PersonaSidebarView), "DeleteText"));
        deleteItem.Bind(MenuItem.CommandProperty, FromAncestor(typeof(PersonaSidebarView), "DeleteCommand"));
        deleteItem.Bind(MenuItem.CommandParameterProperty, new Binding());

        // "16,*" keeps a fixed 16-pixel icon column and gives all remaining width to the text.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("16,*"),
        };
        row.Content = grid;

        var icon = new SymbolIcon
        {
            Symbol = "text.quote",
            PointSize = 12,
            Weight = SymbolWeight.Medium,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 2, 0, 0),
        };
        grid.Children.Add(icon);
        Grid.SetColumn(icon, 0);
        // Both resources are observed rather than read once, so the brush and fallback follow
        // resource changes such as a theme switch.
        icon.Bind(SymbolIcon.BrushProperty, icon.GetResourceObservable("LanreraAccentColorBrush"));
        icon.Bind(SymbolIcon.FallbackDataProperty, icon.GetResourceObservable("LanreraIcon.Document"));
        icon.FallbackSize = 12;

        var body = new StackPanel
        {
            Margin = new Thickness(10, 0, 0, 0),
            Spacing = 3,
        };
        grid.Children.Add(body);
        Grid.SetColumn(body, 1);

        var header = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
        };
        body.Children.Add(header);

        var title = new TextBlock
        {
            FontSize = 12.5,
            FontWeight = FontWeight.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        header.Children.Add(title);
        title.Bind(TextBlock.ForegroundProperty, title.GetResourceObservable("LanreraNavTextBrush"));
        // NameOrFallbackConv receives the snippet's Name and the list's NoSubjectText together and
        // decides what the title shows.
        title.Bind(TextBlock.TextProperty, new MultiBinding
        {
            Converter = this.FindResource("NameOrFallbackConv") as IMultiValueConverter,
            Bindings =
            {
                new Binding("Name"),
                FromAncestor(typeof(ItemsControl), "NoSubjectText"),
            },
        });

        // A corner radius of 999 exceeds half of any realistic height, giving a pill shape
        // whatever the text size.
        var badge = new Border
        {
            CornerRadius = new CornerRadius(999),
            Padding = new Thickness(5, 1, 5, 1),
            VerticalAlignment = VerticalAlignment.Center,
        };
        header.Children.Add(badge);
        badge.Bind(Border.BackgroundProperty, badge.GetResourceObservable("LanreraAccentTint14Brush"));
        // Visibility and text of the badge are both derived from Body, each through its own
        // converter.
        badge.Bind(Visual.IsVisibleProperty, new Binding("Body")
        {
            Converter = this.FindResource("HasFieldsConv") as IValueConverter,
        });

        var badgeText = new TextBlock();
        badge.Child = badgeText;
        badgeText.Bind(TextBlock.TextProperty, new Binding("Body")
        {
            Converter = this.FindResource("FieldBadgeConv") as IValueConverter,
        });
        badgeText.FontSize = 9;
        badgeText.FontWeight = FontWeight.SemiBold;
        badgeText.Bind(TextBlock.ForegroundProperty, badgeText.GetResourceObservable("LanreraAccentColorBrush"));

        // The preview shows Body in at most two wrapped lines, ending in an ellipsis, and is
        // hidden through NotEmptyConv.
        var preview = new KoreanTextBlock();
        body.Children.Add(preview);
        preview.Bind(TextBlock.TextProperty, new Binding("Body"));
        preview.FontSize = 11;
        preview.MaxLines = 2;
        preview.TextWrapping = TextWrapping.Wrap;
        preview.TextTrimming = TextTrimming.CharacterEllipsis;
        preview.Bind(TextBlock.ForegroundProperty, preview.GetResourceObservable("LanreraNavSecondaryTextBrush"));
        preview.Bind(Visual.IsVisibleProperty, new Binding("Body")
        {
            Converter = this.FindResource("NotEmptyConv") as IValueConverter,
        });

        return row;
    }

    /// <summary>
    /// Binds to DataContext.path of the nearest ancestor of the given type. For example,
    /// (ItemsControl, "InsertCommand") resolves ItemsControl.DataContext.InsertCommand. The logical
    /// tree is searched because a ContextMenu opens in a popup outside the row's visual tree.
    /// </summary>
    private static Binding FromAncestor(Type ancestorType, string path) =>
        new Binding("DataContext." + path)
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = ancestorType,
                Tree = TreeType.Logical,
            },
        };
}
