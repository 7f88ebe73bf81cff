/*
 * Builds the sidebar's whole visual tree in code. InitializeComponent binds the view's background,
 * registers lazily created converters, brushes, color menus and node templates under string keys,
 * adds the styles, and only then sets Content. The styles give the sidebar's row buttons, header
 * buttons, chevrons, icon buttons, dot toggles and search-style fields their look, including
 * hover, pressed, checked and selected states. CreateContent assembles a scroll viewer holding a
 * collapsible aggregate section and a list of account sections. Both parts are driven by
 * string-path bindings against the DataContext.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Media;
using Avalonia.Styling;
using Lanrera.Avalonia.Controls;
using Lanrera.Avalonia.Views.MainUI.EmailList;
using FolderNode = Lanrera.Windows.Views.MainUI.Sidebar.FolderNode;
using AccountSectionVM = Lanrera.Windows.Views.MainUI.Sidebar.SidebarViewModel.AccountSectionVM;

namespace Lanrera.Avalonia.Views.MainUI.Sidebar;

public partial class SidebarView : UserControl
{
    /// <summary>
    /// Resources are registered before the styles and the content are built, so keys that the
    /// content and its templates look up already exist when first resolved. AddDeferred stores only
    /// the factory, which runs the first time its key is looked up. Entries that are never used are
    /// never created. The cast throws if Resources is not a ResourceDictionary.
    /// </summary>
    private void InitializeComponent()
    {
        BindResource(this, TemplatedControl.BackgroundProperty, "LanreraNavBackgroundBrush");

        var resources = (ResourceDictionary)Resources;
        resources.AddDeferred("ArgbBrushConv", CreateArgbBrushConverter);
        resources.AddDeferred("InboxIconConv", CreateInboxIconConverter);
        resources.AddDeferred("IndentConv", CreateIndentConverter);
        resources.AddDeferred("ImapLabelColorBrush", CreateImapLabelColorBrush);
        resources.AddDeferred("GmailLabelColorBrush", CreateGmailLabelColorBrush);
        resources.AddDeferred("MsCategoryColorBrush", CreateMsCategoryColorBrush);
        resources.AddDeferred("ImapColorMenu", CreateImapColorMenu);
        resources.AddDeferred("GmailColorMenu", CreateGmailColorMenu);
        resources.AddDeferred("ImapNoColorParam", CreateImapNoColorParam);
        resources.AddDeferred("GmailNoColorParam", CreateGmailNoColorParam);
        resources.AddDeferred("MsCategoryColorMenu", CreateMsCategoryColorMenu);
        resources.AddDeferred("MsCategoryNoColorParam", CreateMsCategoryNoColorParam);
        resources.AddDeferred("ImapFolderNodeTemplate", CreateImapFolderNodeTemplate);
        resources.AddDeferred("GmailLabelNodeTemplate", CreateGmailLabelNodeTemplate);
        resources.AddDeferred("CategoryNodeTemplate", CreateCategoryNodeTemplate);

        AddStyles();

        Content = CreateContent();
    }

    /// <summary>
    /// Most of these rules style the ContentPresenter inside a button's template as well as the
    /// button itself. The hover, pressed, checked and selected fills are set on that presenter.
    /// Rules with extra classes or pseudo-classes match more specifically and override the plainer
    /// rules for the same property.
    /// </summary>
    private void AddStyles()
    {
        // A single Hand cursor instance is shared by every rule below that sets a hand cursor.
        var hand = new Cursor(StandardCursorType.Hand);

        Styles.Add(CreateStyle(x => x.OfType<Button>().Class("navRow"),
            new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
            new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
            new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(6)),
            new Setter(TemplatedControl.PaddingProperty, new Thickness(8, 4, 8, 4)),
            new Setter(Layoutable.HeightProperty, 26d),
            new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
            new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch),
            new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
            new Setter(InputElement.CursorProperty, hand)));
        Styles.Add(CreateStyle(x => x.OfType<Button>().Class("navRow").Template().OfType<ContentPresenter>(),
            new Setter(ContentPresenter.BackgroundProperty, Brushes.Transparent)));
        // Hover and press use the same brush, so pressing a row does not change its fill beyond
        // the hover look.
        Styles.Add(CreateStyle(x => x.OfType<Button>().Class("navRow").Class(":pointerover").Template().OfType<ContentPresenter>(),
            new Setter(ContentPresenter.BackgroundProperty, new DynamicResourceExtension("LanreraNavRowHoverBrush"))));
        Styles.Add(CreateStyle(x => x.OfType<Button>().Class("navRow").Class(":pressed").Template().OfType<ContentPresenter>(),
            new Setter(ContentPresenter.BackgroundProperty, new DynamicResourceExtension("LanreraNavRowHoverBrush"))));
        // Rows with the extra "tinted" class take their hover fill from the NavRow.HoverBrush
        // value on the enclosing Button rather than from the shared theme brush. Because this
        // selector has one more class than the untinted hover rule, it takes precedence for tinted
        // rows.
        Styles.Add(CreateStyle(x => x.OfType<Button>().Class("navRow").Class("tinted").Class(":pointerover").Template().OfType<ContentPresenter>(),
            new Setter(ContentPresenter.BackgroundProperty, AncestorButtonBinding(NavRow.HoverBrushProperty))));
        Styles.Add(CreateStyle(x => x.OfType<Button>().Class("navRow").Class("tinted").Class(":pressed").Template().OfType<ContentPresenter>(),
            new Setter(ContentPresenter.BackgroundProperty, AncestorButtonBinding(NavRow.HoverBrushProperty))));
        Styles.Add(CreateStyle(x => x.OfType<Button>().Class("navRow").Class("selected").Template().OfType<ContentPresenter>(),
            new Setter(ContentPresenter.BackgroundProperty, new DynamicResourceExtension("LanreraNavRowSelectedBrush"))));
        // This selector matches more classes than the plain "selected" rule above, so for a
        // tinted, selected row it wins and shows the row's own SelectionBrush instead of
        // LanreraNavRowSelectedBrush.
        Styles.Add(CreateStyle(x => x.OfType<Button>().Class("navRow").Class("tinted").Class("selected").Template().OfType<ContentPresenter>(),
            new Setter(ContentPresenter.BackgroundProperty, AncestorButtonBinding(NavRow.SelectionBrushProperty))));
        // A selected row shows the arrow cursor, overriding the hand cursor set by the base navRow
        // rule.
        Styles.Add(CreateStyle(x => x.OfType<Button>().Class("navRow").Class("selected"),
            new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Arrow))));
        // Section headers reuse the navRow look but are taller, 29 instead of 26, with tighter
        // horizontal padding of 6 instead of 8.
        Styles.Add(CreateStyle(x => x.OfType<Button>().Class("navRow").Class("sectionHeader"),
            new Setter(Layoutable.HeightProperty, 29d),
            new Setter(TemplatedControl.PaddingProperty, new Thickness(6, 0, 6, 0))));
        // The extra "sectionHeader" class lets this rule override the generic navRow hover fill
        // with the header hover brush.
        Styles.Add(CreateStyle(x => x.OfType<Button>().Class("navRow").Class("sectionHeader").Class(":pointerover").Template().OfType<ContentPresenter>(),
            new Setter(ContentPresenter.BackgroundProperty, new DynamicResourceExtension("LanreraNavHeaderHoverBrush"))));
        Styles.Add(CreateStyle(x => x.OfType<Button>().Class("navRow").Class("sectionHeader").Class(":pressed").Template().OfType<ContentPresenter>(),
            new Setter(ContentPresenter.BackgroundProperty, new DynamicResourceExtension("LanreraNavHeaderHoverBrush"))));

        // navHeader buttons share the row geometry, but their presenter stays transparent in the
        // normal, hover and pressed states, so they never show a fill.
        Styles.Add(CreateStyle(x => x.OfType<Button>().Class("navHeader"),
            new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
            new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
            new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(6)),
            new Setter(TemplatedControl.PaddingProperty, new Thickness(6, 0, 0, 0)),
            new Setter(Layoutable.HeightProperty, 29d),
            new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
            new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
            new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch),
            new Setter(InputElement.CursorProperty, hand)));
        Styles.Add(CreateStyle(x => x.OfType<Button>().Class("navHeader").Template().OfType<ContentPresenter>(),
            new Setter(ContentPresenter.BackgroundProperty, Brushes.Transparent)));
        Styles.Add(CreateStyle(x => x.OfType<Button>().Class("navHeader").Class(":pointerover").Template().OfType<ContentPresenter>(),
            new Setter(ContentPresenter.BackgroundProperty, Brushes.Transparent)));
        Styles.Add(CreateStyle(x => x.OfType<Button>().Class("navHeader").Class(":pressed").Template().OfType<ContentPresenter>(),
            new Setter(ContentPresenter.BackgroundProperty, Brushes.Transparent)));

        Styles.Add(CreateStyle(x => x.OfType<TextBlock>().Class("navTitle"),
            new Setter(TextBlock.FontWeightProperty, FontWeight.Normal)));
        // Titles marked "selected" switch from Normal to SemiBold; the class has to be set on the
        // TextBlock itself for this rule to match.
        Styles.Add(CreateStyle(x => x.OfType<TextBlock>().Class("navTitle").Class("selected"),
            new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold)));

        Styles.Add(CreateStyle(x => x.OfType<Button>().Class("chevron"),
            new Setter(Layoutable.WidthProperty, 14d),
            new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
            new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
            new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
            new Setter(InputElement.CursorProperty, hand),
            new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
            new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center)));
        Styles.Add(CreateStyle(x => x.OfType<Button>().Class("chevron").Template().OfType<ContentPresenter>(),
            new Setter(ContentPresenter.BackgroundProperty, Brushes.Transparent)));
        Styles.Add(CreateStyle(x => x.OfType<Button>().Class("chevron").Class(":pointerover").Template().OfType<ContentPresenter>(),
            new Setter(ContentPresenter.BackgroundProperty, Brushes.Transparent)));
        Styles.Add(CreateStyle(x => x.OfType<Button>().Class("chevron").Class(":pressed").Template().OfType<ContentPresenter>(),
            new Setter(ContentPresenter.BackgroundProperty, Brushes.Transparent)));

        // Selectors.Or applies one sizing rule to both Button and ToggleButton. MinWidth and
        // MinHeight are reset to 0 so that the fixed 16 by 16 size is not enlarged by a larger
        // minimum from elsewhere.
        Styles.Add(CreateStyle(x => Selectors.Or(x.OfType<Button>().Class("plusIcon"), x.OfType<ToggleButton>().Class("plusIcon")),
            new Setter(Layoutable.WidthProperty, 16d),
            new Setter(Layoutable.HeightProperty, 16d),
            new Setter(Layoutable.MinWidthProperty, 0d),
            new Setter(Layoutable.MinHeightProperty, 0d),
            new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
            new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
            new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(0)),
            new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
            new Setter(InputElement.CursorProperty, hand),
            new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
            new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center)));
        Styles.Add(CreateStyle(x => x.OfType<Button>().Class("plusIcon").Template().OfType<ContentPresenter>(),
            new Setter(ContentPresenter.BackgroundProperty, Brushes.Transparent)));
        Styles.Add(CreateStyle(x => x.OfType<Button>().Class("plusIcon").Class(":pointerover").Template().OfType<ContentPresenter>(),
            new Setter(ContentPresenter.BackgroundProperty, Brushes.Transparent)));
        Styles.Add(CreateStyle(x => x.OfType<ToggleButton>().Class("plusIcon").Template().OfType<ContentPresenter>(),
            new Setter(ContentPresenter.BackgroundProperty, Brushes.Transparent)));
        Styles.Add(CreateStyle(x => x.OfType<ToggleButton>().Class("plusIcon").Class(":pointerover").Template().OfType<ContentPresenter>(),
            new Setter(ContentPresenter.BackgroundProperty, Brushes.Transparent)));
        // The checked state is pinned to transparent too, so a checked plus toggle looks the same
        // as an unchecked one.
        Styles.Add(CreateStyle(x => x.OfType<ToggleButton>().Class("plusIcon").Class(":checked").Template().OfType<ContentPresenter>(),
            new Setter(ContentPresenter.BackgroundProperty, Brushes.Transparent)));

        // Dot toggles keep a transparent presenter in the normal, hover and checked states, and
        // their minimum size is cleared so they can be as small as their content.
        Styles.Add(CreateStyle(x => x.OfType<ToggleButton>().Class("dotToggle"),
            new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
            new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
            new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
            new Setter(Layoutable.MinWidthProperty, 0d),
            new Setter(Layoutable.MinHeightProperty, 0d),
            new Setter(InputElement.CursorProperty, hand)));
        Styles.Add(CreateStyle(x => x.OfType<ToggleButton>().Class("dotToggle").Template().OfType<ContentPresenter>(),
            new Setter(ContentPresenter.BackgroundProperty, Brushes.Transparent)));
        Styles.Add(CreateStyle(x => x.OfType<ToggleButton>().Class("dotToggle").Class(":pointerover").Template().OfType<ContentPresenter>(),
            new Setter(ContentPresenter.BackgroundProperty, Brushes.Transparent)));
        Styles.Add(CreateStyle(x => x.OfType<ToggleButton>().Class("dotToggle").Class(":checked").Template().OfType<ContentPresenter>(),
            new Setter(ContentPresenter.BackgroundProperty, Brushes.Transparent)));

        // The hover fill border is always present but invisible at opacity 0. Revealing it only
        // changes opacity, so the row's layout does not shift.
        Styles.Add(CreateStyle(x => x.OfType<Border>().Class("headerHoverFill"),
            new Setter(Visual.OpacityProperty, 0d),
            new Setter(Border.CornerRadiusProperty, new CornerRadius(6)),
            new Setter(Border.BackgroundProperty, new DynamicResourceExtension("LanreraNavHeaderHoverBrush"))));
        // Hovering anywhere inside an accountHeaderRow border makes every headerHoverFill border
        // beneath it fully opaque.
        Styles.Add(CreateStyle(x => x.OfType<Border>().Class("accountHeaderRow").Class(":pointerover").Descendant().OfType<Border>().Class("headerHoverFill"),
            new Setter(Visual.OpacityProperty, 1d)));

        // The -1 top and bottom margins make the 24-high field take 22 units of vertical space
        // while it still draws at 24.
        Styles.Add(CreateStyle(x => x.OfType<Border>().Class("sbField"),
            new Setter(Layoutable.HeightProperty, 24d),
            new Setter(Layoutable.MarginProperty, new Thickness(0, -1, 0, -1)),
            new Setter(Border.CornerRadiusProperty, new CornerRadius(6)),
            new Setter(Border.BackgroundProperty, new DynamicResourceExtension("LanreraControlBackgroundBrush")),
            new Setter(Border.BoxShadowProperty, new DynamicResourceExtension("LanreraMacFieldRingShadow"))));
        // The focus ring shadow replaces the resting shadow while any element inside the field,
        // such as its TextBox, holds keyboard focus.
        Styles.Add(CreateStyle(x => x.OfType<Border>().Class("sbField").Class(":focus-within"),
            new Setter(Border.BoxShadowProperty, new DynamicResourceExtension("LanreraMacFieldFocusShadow"))));

        // MinHeight 0 lets the text box fit inside the 24-high field. Padding of 3 above and 3
        // below plus a 16 line height comes to 22.
        Styles.Add(CreateStyle(x => x.OfType<TextBox>().Class("sbFieldInput"),
            new Setter(Layoutable.MinHeightProperty, 0d),
            new Setter(TemplatedControl.PaddingProperty, new Thickness(6, 3, 6, 3)),
            new Setter(TemplatedControl.FontSizeProperty, 13d),
            new Setter(TextBox.LineHeightProperty, 16d),
            new Setter(TextBox.VerticalContentAlignmentProperty, VerticalAlignment.Center),
            new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("LanreraSystemLabelBrush")),
            new Setter(TextBox.PlaceholderForegroundProperty, new DynamicResourceExtension("LanreraSystemSecondaryLabelBrush"))));
    }

    /// <summary>
    /// All bindings here use string paths, so they resolve against whatever DataContext the view
    /// has at run time.
    /// </summary>
    private Control CreateContent()
    {
        // Two chevrons are stacked in one Panel. Their visibility is bound to IsAggregateExpanded
        // and its negation ("!"), so exactly one of them shows.
        var chevronDown = new LanreraIcon { Size = 17.5, StrokeThickness = 1.51 };
        BindResource(chevronDown, LanreraIcon.DataProperty, "LanreraIcon.ChevronDown");
        BindResource(chevronDown, LanreraIcon.BrushProperty, "LanreraNavSecondaryTextBrush");
        chevronDown.Bind(IsVisibleProperty, new Binding("IsAggregateExpanded"));

        var chevronRight = new LanreraIcon { Size = 17.5, StrokeThickness = 1.51 };
        BindResource(chevronRight, LanreraIcon.DataProperty, "LanreraIcon.ChevronRight");
        BindResource(chevronRight, LanreraIcon.BrushProperty, "LanreraNavSecondaryTextBrush");
        chevronRight.Bind(IsVisibleProperty, new Binding("!IsAggregateExpanded"));

        var chevronPanel = new Panel
        {
            Width = 13,
            VerticalAlignment = VerticalAlignment.Center,
            Children = { chevronDown, chevronRight }
        };
        DockPanel.SetDock(chevronPanel, Dock.Left);

        // MaxLines 1 with NoWrap keeps a long header on one line, and the trimming handles the
        // overflow.
        var title = new TextBlock
        {
            Margin = new Thickness(7, 0, 0, 0),
            FontSize = 14,
            FontWeight = FontWeight.Bold,
            MaxLines = 1,
            TextWrapping = TextWrapping.NoWrap,
            TextTrimming = MiddleEllipsisTrimming.Instance,
            VerticalAlignment = VerticalAlignment.Center
        };
        title.Bind(TextBlock.TextProperty, new Binding("AllMailHeader"));
        BindResource(title, TextBlock.ForegroundProperty, "LanreraNavTextBrush");

        // Clicking anywhere on the header runs ToggleAggregateExpandedCommand. The "sectionHeader"
        // class gives it the 29-high header style and its own hover brush.
        var header = new Button
        {
            Content = new DockPanel { Children = { chevronPanel, title } }
        };
        header.Classes.Add("navRow");
        header.Classes.Add("sectionHeader");
        header.Bind(Button.CommandProperty, new Binding("ToggleAggregateExpandedCommand"));

        // Each FolderNode from AggregateFolders is rendered by CreateFavoriteFolderItem inside the
        // panel from CreateFavoritesItemsPanel. The list is bound to the same flag as the down
        // chevron, so it collapses together with the chevron flip.
        var favoritesList = new ItemsControl
        {
            Margin = new Thickness(6, 0, 0, 6),
            ItemsPanel = new FuncTemplate<Panel>(CreateFavoritesItemsPanel),
            ItemTemplate = new FuncDataTemplate<FolderNode>(CreateFavoriteFolderItem)
        };
        favoritesList.Bind(ItemsControl.ItemsSourceProperty, new Binding("AggregateFolders"));
        favoritesList.Bind(IsVisibleProperty, new Binding("IsAggregateExpanded"));

        // The -2 top margin pulls the section slightly upward, and the 10 bottom margin separates
        // it from the account sections.
        var favoritesSection = new StackPanel
        {
            Margin = new Thickness(0, -2, 0, 10),
            Spacing = 1,
            Children = { header, favoritesList }
        };
        // ShowAggregateSection hides the header and list together, independently of whether the
        // section is expanded.
        favoritesSection.Bind(IsVisibleProperty, new Binding("ShowAggregateSection"));

        // One item is created per AccountSectionVM in AccountSections, each built by
        // CreateAccountSectionItem.
        var accountsList = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Panel>(CreateAccountSectionsItemsPanel),
            ItemTemplate = new FuncDataTemplate<AccountSectionVM>(CreateAccountSectionItem)
        };
        accountsList.Bind(ItemsControl.ItemsSourceProperty, new Binding("AccountSections"));

        // Vertical scrolling still works with the scrollbar hidden. Disabling horizontal scrolling
        // measures the content at the viewport's width, which is what lets long titles trim
        // instead of widening the sidebar.
        return new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Hidden,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Padding = new Thickness(10, 6, 10, 6),
            Content = new StackPanel { Children = { favoritesSection, accountsList } }
        };
    }

    /// <summary>
    /// The selector function is passed straight to the Style constructor. The setters are then
    /// added in the order given, so one call yields one complete style ready for Styles.Add.
    /// </summary>
    private static Style CreateStyle(Func<Selector?, Selector> selector, params Setter[] setters)
    {
        var style = new Style(selector);
        foreach (var setter in setters)
            style.Setters.Add(setter);
        return style;
    }

    /// <summary>
    /// The path starts at the nearest Button ancestor (level 0 means the first match going up) and
    /// reads the given Avalonia property from it. When used on a template's ContentPresenter, it
    /// reaches the button that owns that template.
    /// </summary>
    private static CompiledBindingExtension AncestorButtonBinding(AvaloniaProperty property) =>
        new(new CompiledBindingPathBuilder()
            .Ancestor(typeof(Button), 0)
            .Property(property, PropertyInfoAccessorFactory.CreateAvaloniaPropertyAccessor)
            .Build());
}
