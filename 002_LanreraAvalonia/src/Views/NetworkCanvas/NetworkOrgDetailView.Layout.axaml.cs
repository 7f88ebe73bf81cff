/*
 * Builds the whole organization detail view in code and does not load it from markup. The root
 * grid stacks a header, a one-pixel divider and a scrolling body holding the color panel, three
 * summary cards, a relation-flow card and the member list. Most visible state comes from path
 * bindings against the inherited DataContext, and brushes come from resource observables. Named
 * elements are collected in one NameScope, which is attached to this control and completed only
 * after every element has been registered.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Lanrera.Avalonia.Controls;
using Lanrera.Avalonia.Platform;
using Lanrera.Avalonia.Views.MainUI.ColorPicker;
using Lanrera.Windows.Views.NetworkCanvas;

namespace Lanrera.Avalonia.Views.NetworkCanvas;

/// <summary>조직도 상세 뷰. 헤더(뒤로/색상/메뉴/제목), 색상 편집 패널, 요약 카드, 관계 흐름, 구성원 목록을 그린다.</summary>
public partial class NetworkOrgDetailView : UserControl {
  /// <summary>화면 레이아웃을 구성하고 이름 있는 요소를 이름 범위에 등록한다.</summary>
  private void BuildLayout() {
    // Every Register call below targets this scope, and it is attached and completed only at the
    // end of the method, so any new named element must be registered before that point.
    var nameScope = new NameScope();
    // Both converters are put into this control's own Resources, so a resource lookup by these
    // keys from inside the view finds them.
    Resources["ArgbBrushConv"] = BuildArgbBrushConverter();
    Resources["HexBrushConv"] = BuildHexBrushConverter();
    // This one converter instance is shared by every binding below that turns "ColorArgb" into a
    // brush.
    var argbBrushConv = (IValueConverter)Resources["ArgbBrushConv"]!;

    // Row heights: "Auto" sizes to the header, "1" gives the divider a fixed one-pixel row, and
    // "*" gives the scrolling body all remaining height.
    var root = new Grid { RowDefinitions = new RowDefinitions("Auto,1,*") };
    Content = root;

    // 상단 헤더
    var header = new DockPanel { Margin = new Thickness(16, 11), Height = 19 };
    // The header sits in row 0 of the root grid.
    Grid.SetRow(header, 0);
    root.Children.Add(header);

    // The back button is the first left-docked child, so it sits at the far left of the header.
    var backButton = new Button { Name = "BackButton", Padding = new Thickness(0), VerticalAlignment = VerticalAlignment.Center };
    nameScope.Register("BackButton", backButton);
    DockPanel.SetDock(backButton, Dock.Left);
    backButton.Classes.Add("macPlain");
    // The command path resolves against the DataContext inherited by the button.
    BindPath(backButton, Button.CommandProperty, "CloseCommand");
    var backContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
    var backIcon = new SymbolIcon {
      Symbol = "chevron.left", PointSize = 12, Weight = SymbolWeight.Semibold,
      Width = 9.5, Height = 13, VerticalAlignment = VerticalAlignment.Center, FallbackSize = 14.5
    };
    // The icon brush comes from a resource observable, so it follows later changes to that
    // resource, such as a theme switch.
    BindResource(backIcon, SymbolIcon.BrushProperty, "NetSecondaryTextBrush");
    BindResource(backIcon, SymbolIcon.FallbackDataProperty, "LanreraIcon.ChevronLeft");
    backContent.Children.Add(backIcon);
    // No text is set or bound here, so the label stays empty until something else fills it through
    // its registered name.
    var backLabel = new TextBlock { Name = "BackLabel", FontSize = 12, FontWeight = FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center };
    nameScope.Register("BackLabel", backLabel);
    BindResource(backLabel, TextBlock.ForegroundProperty, "NetSecondaryTextBrush");
    backContent.Children.Add(backLabel);
    backButton.Content = backContent;
    header.Children.Add(backButton);

    // The dot button is docked left after the back button, so it sits just to its right with a
    // 7-unit gap.
    var colorDotButton = new Button {
      Name = "ColorDotButton", Padding = new Thickness(3), Margin = new Thickness(7, 0, 0, 0),
      VerticalAlignment = VerticalAlignment.Center, Cursor = new Cursor(StandardCursorType.Hand)
    };
    nameScope.Register("ColorDotButton", colorDotButton);
    DockPanel.SetDock(colorDotButton, Dock.Left);
    colorDotButton.Classes.Add("macPlain");
    // The dot button and the palette menu item bind the same command path, so both open the color
    // editor.
    BindPath(colorDotButton, Button.CommandProperty, "BeginColorEditCommand");
    var colorDot = new Ellipse { Width = 11, Height = 11 };
    // The dot's fill follows the organization's "ColorArgb" through the shared converter, so a recolor
    // updates it at once.
    colorDot.Bind(Shape.FillProperty, new Binding("ColorArgb") { Converter = argbBrushConv });
    colorDotButton.Content = colorDot;
    header.Children.Add(colorDotButton);

    // The menu button is docked right and added before the title. It takes its space from the
    // right edge before the title fills what is left.
    var menuButton = new Button { Name = "MenuButton", Padding = new Thickness(1.75, 0, 6, 0), Height = 15, VerticalAlignment = VerticalAlignment.Center };
    nameScope.Register("MenuButton", menuButton);
    DockPanel.SetDock(menuButton, Dock.Right);
    menuButton.Classes.Add("macPlain");
    // The flyout is set as the button's Flyout, so it opens when the button is clicked.
    var menu = new MenuFlyout();

    var renameItem = new MenuItem { Name = "RenameMenuItem" };
    nameScope.Register("RenameMenuItem", renameItem);
    BindPath(renameItem, MenuItem.CommandProperty, "RenameCommand");
    var renameIcon = new SymbolIcon { Symbol = "pencil", PointSize = 13, FallbackSize = 13 };
    BindResource(renameIcon, SymbolIcon.BrushProperty, "LanreraSystemLabelBrush");
    renameItem.Icon = renameIcon;
    menu.Items.Add(renameItem);

    var colorItem = new MenuItem { Name = "ColorMenuItem" };
    nameScope.Register("ColorMenuItem", colorItem);
    BindPath(colorItem, MenuItem.CommandProperty, "BeginColorEditCommand");
    var colorIcon = new SymbolIcon { Symbol = "paintpalette", PointSize = 13, FallbackSize = 13 };
    BindResource(colorIcon, SymbolIcon.BrushProperty, "LanreraSystemLabelBrush");
    BindResource(colorIcon, SymbolIcon.FallbackDataProperty, "LanreraIcon.Paintpalette");
    colorItem.Icon = colorIcon;
    menu.Items.Add(colorItem);

    // The delete item and its icon use a fixed brush and not a resource binding, so their color
    // does not follow resource changes.
    var deleteItem = new MenuItem { Name = "DeleteMenuItem", Foreground = new ImmutableSolidColorBrush(0xFFE5484D) };
    nameScope.Register("DeleteMenuItem", deleteItem);
    BindPath(deleteItem, MenuItem.CommandProperty, "DeleteCommand");
    var deleteIcon = new SymbolIcon { Symbol = "trash", PointSize = 13, FallbackSize = 13, Brush = new ImmutableSolidColorBrush(0xFFE5484D) };
    BindResource(deleteIcon, SymbolIcon.FallbackDataProperty, "LanreraIcon.Trash");
    deleteItem.Icon = deleteIcon;
    menu.Items.Add(deleteItem);

    menuButton.Flyout = menu;
    var menuContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 1.25 };
    var moreIcon = new SymbolIcon { Symbol = "ellipsis.circle", PointSize = 15, FallbackSize = 15, VerticalAlignment = VerticalAlignment.Center };
    BindResource(moreIcon, SymbolIcon.BrushProperty, "LanreraSystemLabelBrush");
    BindResource(moreIcon, SymbolIcon.FallbackDataProperty, "LanreraIcon.Circle");
    menuContent.Children.Add(moreIcon);
    var dropIcon = new SymbolIcon {
      Symbol = "chevron.down", PointSize = 8, Weight = SymbolWeight.Bold, FallbackSize = 9.5,
      Width = 7, Height = 5.5, VerticalAlignment = VerticalAlignment.Center
    };
    BindResource(dropIcon, SymbolIcon.BrushProperty, "LanreraSystemLabelBrush");
    BindResource(dropIcon, SymbolIcon.FallbackDataProperty, "LanreraIcon.ChevronDown");
    menuContent.Children.Add(dropIcon);
    menuButton.Content = menuContent;
    header.Children.Add(menuButton);

    // The title is the last child of the header DockPanel, so it fills the width left between the
    // docked buttons. Character-ellipsis trimming shortens a long name there instead of pushing
    // the menu button out.
    var titleText = new TextBlock {
      FontSize = 15, FontWeight = FontWeight.Bold, Margin = new Thickness(7, 0, 8, 0),
      VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis
    };
    BindPath(titleText, TextBlock.TextProperty, "Name");
    BindResource(titleText, TextBlock.ForegroundProperty, "NetPrimaryTextBrush");
    header.Children.Add(titleText);

    // 구분선
    var divider = new Border();
    Grid.SetRow(divider, 1);
    BindResource(divider, Border.BackgroundProperty, "LanreraPaneDividerBrush");
    var dividerInner = new Border();
    BindResource(dividerInner, Border.BackgroundProperty, "NetDividerBrush");
    divider.Child = dividerInner;
    root.Children.Add(divider);

    // 본문
    var scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    Grid.SetRow(scroll, 2);
    root.Children.Add(scroll);
    var body = new StackPanel { Margin = new Thickness(16) };
    scroll.Content = body;

    // 색상 편집 패널
    var colorPanel = new Border { Margin = new Thickness(0, 0, 0, 18), CornerRadius = new CornerRadius(10), Padding = new Thickness(12), BorderThickness = new Thickness(1) };
    BindResource(colorPanel, Border.BackgroundProperty, "NetPanelBrush");
    BindResource(colorPanel, Border.BorderBrushProperty, "NetDividerBrush");
    // The colour panel occupies space only while "IsEditingColor" is true.
    BindPath(colorPanel, Visual.IsVisibleProperty, "IsEditingColor");
    var colorPanelContent = new StackPanel();
    var colorPanelHeader = new DockPanel();
    // The cancel button is docked right and added before the title label, so the title fills the
    // rest of the panel header.
    var colorCancelButton = new Button { Padding = new Thickness(8, 4) };
    DockPanel.SetDock(colorCancelButton, Dock.Right);
    colorCancelButton.Classes.Add("ghost");
    BindPath(colorCancelButton, Button.CommandProperty, "CancelColorEditCommand");
    var colorCancelLabel = new TextBlock { Name = "ColorCancelLabel", FontSize = 12 };
    nameScope.Register("ColorCancelLabel", colorCancelLabel);
    BindResource(colorCancelLabel, TextBlock.ForegroundProperty, "NetSecondaryTextBrush");
    colorCancelButton.Content = colorCancelLabel;
    colorPanelHeader.Children.Add(colorCancelButton);
    var colorTitleLabel = new TextBlock { Name = "ColorTitleLabel", FontSize = 12, FontWeight = FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center };
    nameScope.Register("ColorTitleLabel", colorTitleLabel);
    BindResource(colorTitleLabel, TextBlock.ForegroundProperty, "NetPrimaryTextBrush");
    colorPanelHeader.Children.Add(colorTitleLabel);
    colorPanelContent.Children.Add(colorPanelHeader);
    var colorPicker = new ColorPickerView { Margin = new Thickness(0, 10, 0, 0) };
    // The picker's DataContext is the "ColorPicker" property of the view's DataContext, so the
    // picker's own bindings resolve against that object.
    BindPath(colorPicker, StyledElement.DataContextProperty, "ColorPicker");
    colorPanelContent.Children.Add(colorPicker);
    colorPanel.Child = colorPanelContent;
    body.Children.Add(colorPanel);

    // 요약 카드
    var stats = new Grid { ColumnDefinitions = new ColumnDefinitions("*,10,*,10,*") };
    // Builds one summary card. The caller passes in the icon, and the card binds its brush. The
    // label is registered in the scope under the given name but gets no text here. The value text
    // binds to the given path with ellipsis trimming.
    Border StatCard(int column, SymbolIcon icon, string labelName, string valuePath) {
      var card = new Border { CornerRadius = new CornerRadius(10), Padding = new Thickness(11), BorderThickness = new Thickness(1) };
      Grid.SetColumn(card, column);
      BindResource(card, Border.BackgroundProperty, "NetPanelBrush");
      BindResource(card, Border.BorderBrushProperty, "NetDividerBrush");
      var cardContent = new StackPanel();
      var caption = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
      BindResource(icon, SymbolIcon.BrushProperty, "NetSecondaryTextBrush");
      caption.Children.Add(icon);
      var label = new TextBlock { Name = labelName, FontSize = 11, FontWeight = FontWeight.Medium, VerticalAlignment = VerticalAlignment.Center };
      // Each card needs a distinct labelName, because the same scope cannot hold one name twice.
      nameScope.Register(labelName, label);
      BindResource(label, TextBlock.ForegroundProperty, "NetSecondaryTextBrush");
      caption.Children.Add(label);
      cardContent.Children.Add(caption);
      var value = new TextBlock { FontSize = 18, FontWeight = FontWeight.Bold, Margin = new Thickness(0, 6, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis };
      BindPath(value, TextBlock.TextProperty, valuePath);
      BindResource(value, TextBlock.ForegroundProperty, "NetPrimaryTextBrush");
      cardContent.Children.Add(value);
      card.Child = cardContent;
      return card;
    }
    // The member count card uses column 0, with its value bound to "MemberCountText".
    stats.Children.Add(StatCard(0, new SymbolIcon {
      Symbol = "person.2.fill", PointSize = 11, Weight = SymbolWeight.Medium, FallbackSize = 14.5,
      Width = 17.5, Height = 12.5, FallbackFilled = true, FallbackStrokeThickness = 1, VerticalAlignment = VerticalAlignment.Center
    }, "MemberLabel", "MemberCountText"));
    // The mail total card uses column 2, the middle star column.
    stats.Children.Add(StatCard(2, new SymbolIcon {
      Symbol = "envelope.fill", PointSize = 11, Weight = SymbolWeight.Medium, FallbackSize = 14,
      Width = 16.5, Height = 11.5, FallbackFilled = true, VerticalAlignment = VerticalAlignment.Center
    }, "TotalMailLabel", "TotalMailText"));
    // The last-activity card uses column 4, the rightmost column.
    stats.Children.Add(StatCard(4, new SymbolIcon {
      Symbol = "clock.fill", PointSize = 11, Weight = SymbolWeight.Medium, FallbackSize = 13,
      Width = 13.5, Height = 13.5, FallbackFilled = true, FallbackStrokeThickness = 0, VerticalAlignment = VerticalAlignment.Center
    }, "LastActivityLabel", "LastActivityText"));
    body.Children.Add(stats);

    // 관계 흐름
    var flowCard = new Border { Margin = new Thickness(0, 18, 0, 0), CornerRadius = new CornerRadius(10), Padding = new Thickness(13), BorderThickness = new Thickness(1) };
    BindResource(flowCard, Border.BackgroundProperty, "NetPanelBrush");
    BindResource(flowCard, Border.BorderBrushProperty, "NetDividerBrush");
    var flowContent = new StackPanel();
    var relationFlowLabel = new TextBlock { Name = "RelationFlowLabel", FontSize = 13, FontWeight = FontWeight.Bold };
    nameScope.Register("RelationFlowLabel", relationFlowLabel);
    BindResource(relationFlowLabel, TextBlock.ForegroundProperty, "NetPrimaryTextBrush");
    flowContent.Children.Add(relationFlowLabel);

    // The bottom margin of 6 keeps the bar away from the narrative text that follows.
    var flowBarSection = new StackPanel { Margin = new Thickness(0, 10, 0, 6) };
    // The bar section appears only when "HasRelationFlow" is true. The caption and bar are shown or
    // hidden together.
    BindPath(flowBarSection, Visual.IsVisibleProperty, "HasRelationFlow");
    var flowBarCaption = new DockPanel();
    // The counts text is docked right and added before the direction label, so the label fills the
    // rest of the caption row.
    var flowRatioText = new TextBlock { FontSize = 11, FontWeight = FontWeight.SemiBold };
    DockPanel.SetDock(flowRatioText, Dock.Right);
    BindPath(flowRatioText, TextBlock.TextProperty, "FlowCountsText");
    // The counts text is drawn in the organization's color through the shared converter.
    flowRatioText.Bind(TextBlock.ForegroundProperty, new Binding("ColorArgb") { Converter = argbBrushConv });
    flowBarCaption.Children.Add(flowRatioText);
    var flowSummaryText = new TextBlock { FontSize = 11, FontWeight = FontWeight.Medium };
    BindPath(flowSummaryText, TextBlock.TextProperty, "DirectionLabel");
    BindResource(flowSummaryText, TextBlock.ForegroundProperty, "NetSecondaryTextBrush");
    flowBarCaption.Children.Add(flowSummaryText);
    flowBarSection.Children.Add(flowBarCaption);
    // The frame clips to its bounds, so the rectangles inside stay within the 6-high rounded
    // strip.
    var flowBarFrame = new Border { CornerRadius = new CornerRadius(3), ClipToBounds = true, Height = 6, Margin = new Thickness(0, 5, 0, 0) };
    var flowBarHost = new Grid { Name = "FlowBarHost" };
    nameScope.Register("FlowBarHost", flowBarHost);
    // A change in the host grid's size runs OnFlowBarSizeChanged.
    flowBarHost.SizeChanged += OnFlowBarSizeChanged;
    // The track fills the whole host in the organization's color at 30% opacity and forms the
    // background of the bar.
    var flowBarTrack = new Rectangle { Opacity = 0.3 };
    flowBarTrack.Bind(Shape.FillProperty, new Binding("ColorArgb") { Converter = argbBrushConv });
    flowBarHost.Children.Add(flowBarTrack);
    // The inbound rectangle is left-aligned and starts at width 0, so none of it shows until its
    // Width is set. It lies over the track because it is added after it.
    var flowBarInbound = new Rectangle { Name = "FlowBarInbound", HorizontalAlignment = HorizontalAlignment.Left, Width = 0 };
    nameScope.Register("FlowBarInbound", flowBarInbound);
    flowBarInbound.Bind(Shape.FillProperty, new Binding("ColorArgb") { Converter = argbBrushConv });
    flowBarHost.Children.Add(flowBarInbound);
    flowBarFrame.Child = flowBarHost;
    flowBarSection.Children.Add(flowBarFrame);
    flowContent.Children.Add(flowBarSection);

    // Wrapping lets a long narrative flow over several lines within the card width.
    var flowDescription = new KoreanTextBlock { FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 2) };
    BindPath(flowDescription, TextBlock.TextProperty, "FlowNarrative");
    BindResource(flowDescription, TextBlock.ForegroundProperty, "NetPrimaryTextBrush");
    // The text is hidden when "FlowNarrative" is null or empty, so an empty block adds no extra
    // margin.
    flowDescription.Bind(Visual.IsVisibleProperty, new Binding("FlowNarrative") { Converter = StringConverters.IsNotNullOrEmpty });
    flowContent.Children.Add(flowDescription);

    // Left alignment keeps the 16x16 spinner at its own size instead of stretching it across the
    // card.
    var flowSpinner = new MacSpinner { Width = 16, Height = 16, Margin = new Thickness(0, 10, 0, 0), HorizontalAlignment = HorizontalAlignment.Left };
    BindPath(flowSpinner, Visual.IsVisibleProperty, "ShowFlowLoading");
    // Visibility and spinning share one source, so the spinner only runs while it is shown.
    BindPath(flowSpinner, MacSpinner.IsSpinningProperty, "ShowFlowLoading");
    flowContent.Children.Add(flowSpinner);

    // This label is shown while "ShowFlowEmpty" is true. Like the other registered labels, it gets
    // no text here.
    var noFlowEmailsLabel = new TextBlock { Name = "NoFlowEmailsLabel", FontSize = 12, Margin = new Thickness(0, 10, 0, 0) };
    nameScope.Register("NoFlowEmailsLabel", noFlowEmailsLabel);
    BindResource(noFlowEmailsLabel, TextBlock.ForegroundProperty, "NetSecondaryTextBrush");
    BindPath(noFlowEmailsLabel, Visual.IsVisibleProperty, "ShowFlowEmpty");
    flowContent.Children.Add(noFlowEmailsLabel);

    // Items come from "MonthlyFlow", and the list shows only while "ShowFlowTimeline" is true.
    var flowEntries = new ItemsControl { Margin = new Thickness(0, 10, 0, 0) };
    BindPath(flowEntries, ItemsControl.ItemsSourceProperty, "MonthlyFlow");
    BindPath(flowEntries, Visual.IsVisibleProperty, "ShowFlowTimeline");
    // The template builds a new control for each item and ignores the item and scope arguments.
    // Each row gets its data through the DataContext that ItemsControl gives to the item
    // container.
    flowEntries.ItemTemplate = new FuncDataTemplate<OrgFlowEntryItem>((_, _) => (Control?)BuildFlowEntryTemplate());
    flowContent.Children.Add(flowEntries);
    flowCard.Child = flowContent;
    body.Children.Add(flowCard);

    // 구성원 목록
    var people = new StackPanel { Margin = new Thickness(0, 18, 0, 0) };
    var peopleLabel = new TextBlock { Name = "PeopleLabel", FontSize = 13, FontWeight = FontWeight.Bold };
    nameScope.Register("PeopleLabel", peopleLabel);
    BindResource(peopleLabel, TextBlock.ForegroundProperty, "NetPrimaryTextBrush");
    people.Children.Add(peopleLabel);
    var noMembersLabel = new TextBlock { Name = "NoMembersLabel", FontSize = 12, Margin = new Thickness(0, 22, 0, 12) };
    nameScope.Register("NoMembersLabel", noMembersLabel);
    BindResource(noMembersLabel, TextBlock.ForegroundProperty, "NetSecondaryTextBrush");
    // The empty label and the member list bind to the same flag with opposite senses, so exactly
    // one of them shows at a time.
    BindPath(noMembersLabel, Visual.IsVisibleProperty, "ShowMembersEmpty");
    people.Children.Add(noMembersLabel);
    var members = new ItemsControl { Margin = new Thickness(0, 10, 0, 0) };
    BindPath(members, ItemsControl.ItemsSourceProperty, "Members");
    // The "!" prefix in the binding path negates the value, so the list is visible only when
    // "ShowMembersEmpty" is false.
    BindPath(members, Visual.IsVisibleProperty, "!ShowMembersEmpty");
    // Member rows are built the same way as the flow rows, one new control per item.
    members.ItemTemplate = new FuncDataTemplate<OrgMemberRowItem>((_, _) => (Control?)BuildMemberRowTemplate());
    people.Children.Add(members);
    body.Children.Add(people);

    // The scope is attached to this control so that name lookups from here find the registered
    // elements.
    NameScope.SetNameScope(this, nameScope);
    // Complete marks registration as finished, so this call must stay after the last Register.
    nameScope.Complete();
  }

  /// <summary>
  /// Creates a plain binding against the target's DataContext. The path may use binding syntax such
  /// as a leading "!".
  /// </summary>
  private static void BindPath(AvaloniaObject target, AvaloniaProperty property, string path) =>
    target.Bind(property, new Binding(path));

  /// <summary>
  /// Binds the property to the observable for the resource key, looked up from the target's
  /// position in the tree. The value updates whenever that resource changes.
  /// </summary>
  private static void BindResource(StyledElement target, AvaloniaProperty property, string key) =>
    target.Bind(property, target.GetResourceObservable(key));
}
