/*
 * Builds one workflow-editor palette entry entirely in code as a control tree whose bindings
 * resolve against the entry's data context (Key, TourKey, ColorHex, Symbol, Name, Description,
 * HasTutorial, TutorialLabel). A root StackPanel stacks a clickable header Border over a
 * description Border that starts hidden. Pointer press, move, release and capture-loss on the
 * header, plus clicks on the tutorial button, are forwarded to handlers on this view.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Lanrera.Avalonia.Controls;
using Lanrera.Avalonia.Platform;
using Lanrera.Avalonia.Views.Tour;

namespace Lanrera.Avalonia.Views.Workflow;

public partial class WorkflowEditorView : UserControl
{
    /// <summary>
    /// Direct covers events raised on the element itself, and Bubble catches pointer events that
    /// start on child icons or text and climb up to the header.
    /// </summary>
    private const RoutingStrategies PaletteRouting = RoutingStrategies.Direct | RoutingStrategies.Bubble;

    /// <summary>
    /// Looks the key up in this view's resources when called; anything that is not an
    /// IValueConverter yields null, and the binding then passes the raw value through unconverted.
    /// </summary>
    private IValueConverter? FindConverter(string key) => this.FindResource(key) as IValueConverter;

    // 팔레트 항목 — 색 배지 + 아이콘, 제목, 추가/펼침 표시, 접힌 설명과 튜토리얼 버튼
    private Control BuildPaletteItem()
    {
        var root = new StackPanel();

        var item = new Border();
        item.Classes.Add("paletteItem");
        // Exposes the entry's Key on the header's Tag so the event handlers can see which entry
        // the event came from.
        item.Bind(Control.TagProperty, new Binding("Key"));
        // Registers the header as a tour frame under the entry's TourKey.
        item.Bind(TourFrameRegistry.FrameKeyProperty, new Binding("TourKey"));
        item.AddHandler(InputElement.PointerPressedEvent, OnPaletteItemPointerPressed, PaletteRouting);
        item.AddHandler(InputElement.PointerMovedEvent, OnPaletteItemPointerMoved, PaletteRouting);
        // Release goes to the click handler, so press, move and release together form one gesture
        // on the header.
        item.AddHandler(InputElement.PointerReleasedEvent, OnPaletteItemClick, PaletteRouting);
        item.AddHandler(InputElement.PointerCaptureLostEvent, OnPaletteItemCaptureLost, PaletteRouting);
        root.Children.Add(item);

        var row = new DockPanel();
        item.Child = row;

        var badge = new Border
        {
            Width = 24,
            Height = 24,
            CornerRadius = new CornerRadius(6),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 10, 0),
        };
        // Left docking puts the colour badge first in the row; its ColorHex string becomes a brush
        // through the HexBrushConv resource.
        DockPanel.SetDock(badge, Dock.Left);
        badge.Bind(Border.BackgroundProperty,
            new Binding("ColorHex") { Converter = FindConverter("HexBrushConv") });
        row.Children.Add(badge);

        var icon = new SymbolIcon
        {
            PointSize = 11,
            Weight = SymbolWeight.Regular,
            Brush = Brushes.White,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            FallbackSize = 13,
        };
        icon.Bind(SymbolIcon.SymbolProperty, new Binding("Symbol"));
        // Feeds the same Symbol through SymbolFallbackConv to fill FallbackData, which the icon
        // uses alongside its symbol name.
        icon.Bind(SymbolIcon.FallbackDataProperty,
            new Binding("Symbol") { Converter = FindConverter("SymbolFallbackConv") });
        badge.Child = icon;

        var chevron = new SymbolIcon { Symbol = "chevron.right" };
        chevron.Classes.Add("paletteChevron");
        // Right-docked children stack inward in insertion order: the chevron is added first and
        // takes the far right edge, and the plus icon added next sits just left of it.
        DockPanel.SetDock(chevron, Dock.Right);
        // A resource observable, unlike a one-time lookup, pushes a new value whenever the
        // resource changes, such as on a theme switch.
        chevron.Bind(SymbolIcon.FallbackDataProperty, chevron.GetResourceObservable("LanreraIcon.ChevronRight"));
        row.Children.Add(chevron);

        var add = new SymbolIcon { Symbol = "plus.circle.fill" };
        add.Classes.Add("paletteAdd");
        DockPanel.SetDock(add, Dock.Right);
        row.Children.Add(add);

        var title = new TextBlock
        {
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        title.Bind(TextBlock.TextProperty, new Binding("Name"));
        title.Bind(TextBlock.ForegroundProperty, title.GetResourceObservable("LanreraSystemLabelBrush"));
        // Added last so, with DockPanel filling its last child by default, the title takes
        // whatever width the badge and icons leave and trims with an ellipsis.
        row.Children.Add(title);

        // Begins hidden, so only the header row shows until IsVisible is set to true.
        var description = new Border { IsVisible = false };
        description.Classes.Add("paletteDesc");
        root.Children.Add(description);

        var descriptionPanel = new StackPanel { Spacing = 8 };
        description.Child = descriptionPanel;

        var descriptionText = new KoreanTextBlock
        {
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap,
        };
        descriptionText.Bind(TextBlock.TextProperty, new Binding("Description"));
        descriptionText.Bind(TextBlock.ForegroundProperty,
            descriptionText.GetResourceObservable("LanreraSystemSecondaryLabelBrush"));
        descriptionPanel.Children.Add(descriptionText);

        var tutorial = new Button();
        tutorial.Classes.Add("paletteTutorial");
        // The tutorial button appears only when the entry's HasTutorial is true.
        tutorial.Bind(Visual.IsVisibleProperty, new Binding("HasTutorial"));
        tutorial.AddHandler(Button.ClickEvent, OnPaletteTutorialClick, PaletteRouting);
        descriptionPanel.Children.Add(tutorial);

        var tutorialContent = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 5,
        };
        tutorial.Content = tutorialContent;

        var playIcon = new SymbolIcon
        {
            Symbol = "play.circle",
            PointSize = 11,
            Weight = SymbolWeight.Semibold,
            Width = 13,
            Height = 13,
            VerticalAlignment = VerticalAlignment.Center,
            FallbackSize = 13,
        };
        // Icon shape and accent brush both come from resources that update live, matching the
        // label's accent colour.
        playIcon.Bind(SymbolIcon.FallbackDataProperty, playIcon.GetResourceObservable("LanreraIcon.PlayCircle"));
        playIcon.Bind(SymbolIcon.BrushProperty, playIcon.GetResourceObservable("LanreraAccentBrush"));
        tutorialContent.Children.Add(playIcon);

        var tutorialLabel = new TextBlock
        {
            FontSize = 11,
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
        };
        tutorialLabel.Bind(TextBlock.TextProperty, new Binding("TutorialLabel"));
        tutorialLabel.Bind(TextBlock.ForegroundProperty, tutorialLabel.GetResourceObservable("LanreraAccentBrush"));
        tutorialContent.Children.Add(tutorialLabel);

        return root;
    }
}
