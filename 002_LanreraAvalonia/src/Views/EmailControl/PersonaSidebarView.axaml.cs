/*
 * Builds the persona sidebar's whole visual tree in code and binds it by path to whatever
 * DataContext the view gets. Grid row 0 holds a header with a badge, a title and subtitle, and a
 * plus button that opens an add menu; row 1 holds a one-pixel divider; row 2 holds an empty-state
 * panel and a scrolling template list. HasTemplates shows one of the two row 2 children and hides
 * the other, and AiAvailable shows or hides every AI entry point. Colours come from theme
 * resources through live resource bindings, and named controls are gathered in a NameScope that is
 * attached and completed at the end of InitializeComponent.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using Lanrera.Avalonia.Controls;
using Lanrera.Avalonia.Platform;
using Lanrera.Windows.EmailControl;

namespace Lanrera.Avalonia.Views.EmailControl;

public partial class PersonaSidebarView : UserControl
{
    /// <summary>
    /// Set in CreateHeader, so it stays null until InitializeComponent has run; OnAddMenuRowClick
    /// reads it to close the add menu's flyout.
    /// </summary>
    internal Button AddButton = null!;

    /// <summary>
    /// The converters go into Resources before any builder runs, because CreateEmptyState reads
    /// "InvBoolConv" back out of Resources by key. The styles are added before the tree is built.
    /// </summary>
    private void InitializeComponent()
    {
        var nameScope = new NameScope();

        BindResource(this, TemplatedControl.BackgroundProperty, "LanreraWorkspaceChromeBrush");

        Resources.Add("FieldBadgeConv", TemplateFieldBadge);
        Resources.Add("HasFieldsConv", TemplateHasFields);
        Resources.Add("InvBoolConv", InverseBoolean);
        Resources.Add("NotEmptyConv", StringNotEmpty);
        Resources.Add("NameOrFallbackConv", NameOrFallback);

        AddStyles();

        var root = new Grid { RowDefinitions = new RowDefinitions("Auto,1,*") };
        Content = root;

        root.Children.Add(CreateHeader(nameScope));

        var divider = new Border();
        Grid.SetRow(divider, 1);
        BindResource(divider, Border.BackgroundProperty, "LanreraWorkspaceSeparatorBrush");
        root.Children.Add(divider);

        root.Children.Add(CreateEmptyState());
        root.Children.Add(CreateTemplateList());

        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }

    /// <summary>
    /// Each style matches a Button or MenuItem carrying a given style class, which the builders add
    /// through Classes.Add. Backgrounds set with DynamicResourceExtension follow theme resource
    /// changes rather than freezing the first value.
    /// </summary>
    private void AddStyles()
    {
        Styles.Add(new Style(x => x.OfType<Button>().Class("personaPlus"))
        {
            Setters =
            {
                new Setter(Layoutable.WidthProperty, 28d),
                new Setter(Layoutable.HeightProperty, 28d),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
                new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("LanreraWorkspaceControlFillBrush")),
                new Setter(TemplatedControl.TemplateProperty, PlusTemplate),
            }
        });

        Styles.Add(new Style(x => x.OfType<Button>().Class("personaMenuRow"))
        {
            Setters =
            {
                new Setter(TemplatedControl.PaddingProperty, new Thickness(8, 7)),
                new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(Colors.Transparent)),
                new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch),
                new Setter(TemplatedControl.TemplateProperty, MenuRowTemplate),
            }
        });

        Styles.Add(new Style(x => x.OfType<Button>().Class("personaCapsule"))
        {
            Setters =
            {
                new Setter(TemplatedControl.PaddingProperty, new Thickness(14, 8)),
                new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("LanreraAccentTint15Brush")),
                new Setter(TemplatedControl.TemplateProperty, CapsuleTemplate),
            }
        });

        // With ClipToBounds false, a row's content can draw past its own bounds instead of being
        // cut off at the border.
        Styles.Add(new Style(x => x.OfType<Button>().Class("personaRow"))
        {
            Setters =
            {
                new Setter(Visual.ClipToBoundsProperty, false),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(10)),
                new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("LanreraPersonaRowFillBrush")),
                new Setter(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("LanreraPersonaRowStrokeBrush")),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
                new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch),
                new Setter(TemplatedControl.TemplateProperty, RowTemplate),
            }
        });

        Styles.Add(new Style(x => x.OfType<MenuItem>().Class("destructive"))
        {
            Setters =
            {
                new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("LanreraDestructiveBrush")),
            }
        });
    }

    /// <summary>
    /// Columns "Auto,*,Auto" give the badge and the add button their natural widths. The middle
    /// title column takes the remaining width, so a long title or subtitle is trimmed with an
    /// ellipsis rather than pushing the button off the edge.
    /// </summary>
    private Grid CreateHeader(NameScope nameScope)
    {
        var header = new Grid
        {
            Margin = new Thickness(12, 10),
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
        };
        Grid.SetRow(header, 0);

        var badge = new Border
        {
            Width = 28,
            Height = 28,
            CornerRadius = new CornerRadius(7),
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(badge, 0);
        BindResource(badge, Border.BackgroundProperty, "LanreraAccentTint14Brush");
        // The icon's brush and its fallback data are both resolved by resource key; 13 is the
        // symbol's point size and 14 is the fallback size.
        badge.Child = CreateIcon("person.crop.rectangle.stack", 13, SymbolWeight.Semibold, "LanreraAccentColorBrush", "LanreraIcon.People", 14);
        header.Children.Add(badge);

        var titles = new StackPanel
        {
            Margin = new Thickness(9, 0, 0, 0),
            Spacing = 1,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(titles, 1);

        var title = CreateText<TextBlock>("SidebarTitleText", 13, "LanreraNavTextBrush");
        title.FontWeight = FontWeight.SemiBold;
        title.LineHeight = 16;
        title.TextTrimming = TextTrimming.CharacterEllipsis;
        titles.Children.Add(title);

        var subtitle = CreateText<TextBlock>("SidebarSubtitleText", 11, "LanreraNavSecondaryTextBrush");
        subtitle.LineHeight = 13;
        subtitle.TextTrimming = TextTrimming.CharacterEllipsis;
        titles.Children.Add(subtitle);

        header.Children.Add(titles);

        AddButton = new Button
        {
            Name = "AddButton",
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Registering the button in the scope lets a lookup by the name "AddButton" find it once
        // the scope is attached and completed in InitializeComponent.
        nameScope.Register("AddButton", AddButton);
        Grid.SetColumn(AddButton, 2);
        AddButton.Classes.Add("personaPlus");
        AddButton.Bind(ToolTip.TipProperty, new Binding("AddHelpText"));
        AddButton.Flyout = CreateAddMenu();
        AddButton.Content = CreateIcon("plus", 13, SymbolWeight.Semibold, "LanreraNavTextBrush", "LanreraIcon.Plus", 14);
        header.Children.Add(AddButton);

        return header;
    }

    /// <summary>
    /// The manual-entry row is always shown. The separator and the AI row are both bound to
    /// AiAvailable, so when AI is off the menu has one row and no stray divider line. The popover's
    /// arrow is on its top edge because the flyout opens below the button.
    /// </summary>
    private Flyout CreateAddMenu()
    {
        var menu = new StackPanel
        {
            Width = 236,
            Spacing = 2,
            Margin = new Thickness(6),
        };

        menu.Children.Add(CreateMenuRow("square.and.pencil", "LanreraNavTextBrush", "LanreraIcon.Pencil",
            "NewTemplateCommand", "AddManualText", "AddManualSubText"));

        var separator = new Border
        {
            Height = 1,
            Margin = new Thickness(0, 2),
        };
        BindResource(separator, Border.BackgroundProperty, "LanreraWorkspaceSeparatorBrush");
        separator.Bind(IsVisibleProperty, new Binding("AiAvailable"));
        menu.Children.Add(separator);

        var generateRow = CreateMenuRow("sparkles", "LanreraAccentColorBrush", "LanreraIcon.Sparkles",
            "OpenAIBuilderCommand", "AddAIText", "AddAISubText");
        generateRow.Bind(IsVisibleProperty, new Binding("AiAvailable"));
        menu.Children.Add(generateRow);

        var chrome = new MacPopoverChrome
        {
            ArrowEdge = MacPopoverEdge.Top,
            Child = menu,
        };
        chrome.Classes.Add("macPopover");

        var flyout = new Flyout
        {
            Placement = PlacementMode.Bottom,
            Content = chrome,
        };
        // Adding the class to the flyout's presenter, not only to the chrome, lets "macPopover"
        // styles reach the presenter that hosts the content.
        flyout.FlyoutPresenterClasses.Add("macPopover");
        return flyout;
    }

    /// <summary>
    /// The three path arguments are bindings on the DataContext: one for the command and two for
    /// the text lines. The two brush arguments are resource keys. The 20-pixel first column keeps
    /// the icons lined up across rows.
    /// </summary>
    private Button CreateMenuRow(string symbol, string iconBrushKey, string fallbackKey,
        string commandPath, string titlePath, string descriptionPath)
    {
        var row = new Button();
        row.Classes.Add("personaMenuRow");
        row.Bind(Button.CommandProperty, new Binding(commandPath));
        // This handler is attached alongside the command binding, so every menu row closes the
        // flyout after its command has run.
        row.Click += OnAddMenuRowClick;

        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("20,*") };

        var icon = CreateIcon(symbol, 14, null, iconBrushKey, fallbackKey, 14);
        Grid.SetColumn(icon, 0);
        grid.Children.Add(icon);

        var texts = new StackPanel
        {
            Margin = new Thickness(10, 0, 0, 0),
            Spacing = 1,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(texts, 1);

        var title = CreateText<TextBlock>(titlePath, 12.5, "LanreraNavTextBrush");
        title.FontWeight = FontWeight.Medium;
        texts.Children.Add(title);

        texts.Children.Add(CreateText<TextBlock>(descriptionPath, 10.5, "LanreraNavSecondaryTextBrush"));

        grid.Children.Add(texts);
        row.Content = grid;
        return row;
    }

    /// <summary>A menu row ran its command: the add menu closes. Hidden after the click, since hiding
    /// unparents the menu and drops the row's bound command before the button runs it.</summary>
    private void OnAddMenuRowClick(object? sender, RoutedEventArgs e) =>
        global::Avalonia.Threading.Dispatcher.UIThread.Post(() => AddButton.Flyout?.Hide());

    /// <summary>
    /// The panel is shown only while HasTemplates is false. The emblem stacks either a sparkles
    /// icon or a document icon on a tinted circle. The capsule button runs the same
    /// OpenAIBuilderCommand as the add menu's AI row.
    /// </summary>
    private StackPanel CreateEmptyState()
    {
        // This reads the converter InitializeComponent registered, so it depends on the resources
        // being added before this method is called.
        var invertBool = (IValueConverter)Resources["InvBoolConv"]!;

        var emptyState = new StackPanel
        {
            Margin = new Thickness(24),
            Spacing = 12,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetRow(emptyState, 2);
        // HasTemplates is inverted here, so true hides the empty state while the list, bound to
        // the same value without inversion, is shown.
        emptyState.Bind(IsVisibleProperty, new Binding("HasTemplates") { Converter = invertBool });

        var emblem = new Panel
        {
            Width = 52,
            Height = 52,
            HorizontalAlignment = HorizontalAlignment.Center,
        };

        var circle = new Ellipse();
        BindResource(circle, Shape.FillProperty, "LanreraAccentTint10Brush");
        emblem.Children.Add(circle);

        var sparkles = CreateIcon("sparkles", 22, SymbolWeight.Medium, "LanreraAccentColorBrush", "LanreraIcon.Sparkles", 24);
        sparkles.Bind(IsVisibleProperty, new Binding("AiAvailable"));
        emblem.Children.Add(sparkles);

        var document = CreateIcon("doc.text", 22, SymbolWeight.Medium, "LanreraAccentColorBrush", "LanreraIcon.Document", 24);
        // The inverse of the sparkles binding: AiAvailable true shows sparkles, false shows the
        // document icon, and only one of them is ever visible.
        document.Bind(IsVisibleProperty, new Binding("AiAvailable") { Converter = invertBool });
        emblem.Children.Add(document);

        emptyState.Children.Add(emblem);

        var texts = new StackPanel { Spacing = 4 };

        var title = CreateText<TextBlock>("EmptyTitleText", 12.5, "LanreraNavTextBrush");
        title.FontWeight = FontWeight.SemiBold;
        title.HorizontalAlignment = HorizontalAlignment.Center;
        texts.Children.Add(title);

        // The description uses KoreanTextBlock through the same generic helper, which works
        // because that type derives from TextBlock.
        var description = CreateText<KoreanTextBlock>("EmptyDescText", 11, "LanreraNavSecondaryTextBrush");
        description.TextWrapping = TextWrapping.Wrap;
        description.TextAlignment = TextAlignment.Center;
        description.HorizontalAlignment = HorizontalAlignment.Center;
        texts.Children.Add(description);

        emptyState.Children.Add(texts);

        var capsule = new Button
        {
            Margin = new Thickness(0, 2, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        capsule.Classes.Add("personaCapsule");
        capsule.Bind(Button.CommandProperty, new Binding("OpenAIBuilderCommand"));
        capsule.Bind(IsVisibleProperty, new Binding("AiAvailable"));

        var capsuleContent = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
        };
        // Passing centerHorizontally false keeps the icon from being centred on its own, so it
        // sits next to the label in the horizontal stack.
        capsuleContent.Children.Add(CreateIcon("sparkles", 12, SymbolWeight.Semibold, "LanreraAccentColorBrush", "LanreraIcon.Sparkles", 13, centerHorizontally: false));

        var capsuleText = CreateText<TextBlock>("MakeWithAIText", 12, "LanreraAccentColorBrush");
        capsuleText.FontWeight = FontWeight.SemiBold;
        capsuleText.VerticalAlignment = VerticalAlignment.Center;
        capsuleContent.Children.Add(capsuleText);

        capsule.Content = capsuleContent;
        emptyState.Children.Add(capsule);

        return emptyState;
    }

    /// <summary>
    /// The item template ignores both lambda arguments and builds a new row for each ReplyTemplate.
    /// Each row gets its data from the DataContext its item container inherits, which is the item
    /// itself.
    /// </summary>
    private ScrollViewer CreateTemplateList()
    {
        var scrollViewer = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        };
        Grid.SetRow(scrollViewer, 2);
        scrollViewer.Bind(IsVisibleProperty, new Binding("HasTemplates"));

        var items = new ItemsControl
        {
            Padding = new Thickness(12),
            ItemsPanel = SpacedItemsPanel,
            ItemTemplate = new FuncDataTemplate<ReplyTemplate>((_, _) => BuildTemplateRow()),
        };
        items.Bind(ItemsControl.ItemsSourceProperty, new Binding("Templates"));

        scrollViewer.Content = items;
        return scrollViewer;
    }

    /// <summary>
    /// The weight is set only when one is passed, so null keeps SymbolIcon's default weight; the
    /// menu rows use this. Icons are centred horizontally unless the caller opts out.
    /// </summary>
    private static SymbolIcon CreateIcon(string symbol, double pointSize, SymbolWeight? weight,
        string brushKey, string fallbackKey, double fallbackSize, bool centerHorizontally = true)
    {
        var icon = new SymbolIcon
        {
            Symbol = symbol,
            PointSize = pointSize,
            VerticalAlignment = VerticalAlignment.Center,
            FallbackSize = fallbackSize,
        };
        if (weight is { } value)
            icon.Weight = value;
        if (centerHorizontally)
            icon.HorizontalAlignment = HorizontalAlignment.Center;
        BindResource(icon, SymbolIcon.BrushProperty, brushKey);
        BindResource(icon, SymbolIcon.FallbackDataProperty, fallbackKey);
        return icon;
    }

    /// <summary>
    /// T must be a TextBlock type with a public parameterless constructor. The text is bound by
    /// path to the DataContext and the foreground by resource key.
    /// </summary>
    private static T CreateText<T>(string path, double fontSize, string brushKey) where T : TextBlock, new()
    {
        var text = new T { FontSize = fontSize };
        text.Bind(TextBlock.TextProperty, new Binding(path));
        BindResource(text, TextBlock.ForegroundProperty, brushKey);
        return text;
    }

    /// <summary>
    /// GetResourceObservable keeps pushing values when the resource found under the key changes,
    /// for example on a theme switch. A one-time lookup would keep the old brush.
    /// </summary>
    private static void BindResource(Control target, AvaloniaProperty property, string key) =>
        target.Bind(property, target.GetResourceObservable(key));
}
