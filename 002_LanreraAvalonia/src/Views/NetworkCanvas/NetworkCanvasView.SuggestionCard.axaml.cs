/*
 * Builds the network canvas's suggestion card in code and wires its dynamic values through
 * bindings. CreateSuggestionCard layers a dashed frame under a StackPanel holding the header,
 * chips, tags, member toggle, member list and actions. The helpers CreateChip, CreateSymbol and
 * CreateButtonLabel produce the repeated pieces. Theme brushes, icon geometry and localized text
 * come through BindResource, which follows resource changes. Data bindings give no source, so they
 * resolve against whatever DataContext the card inherits, such as SourceLabel, Name, IsAddToOrg,
 * Tags, Members and the two commands.
 */
using Avalonia;
using Avalonia.Collections;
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
using Lanrera.Avalonia.Platform;
using Lanrera.Windows.Views.NetworkCanvas;
using SymbolIcon = Lanrera.Avalonia.Controls.SymbolIcon;

namespace Lanrera.Avalonia.Views.NetworkCanvas;

public partial class NetworkCanvasView : UserControl
{
    /// <summary>
    /// Builds the card of a pending suggestion: dashed accent frame, editable name, info chips,
    /// tags, a collapsible member list and the reject / accept (or add) actions.
    /// </summary>
    private Control CreateSuggestionCard()
    {
        // The Grid has no rows or columns, so the frame and the content share one cell. Because
        // the frame is added first, it is drawn behind the content. The bottom margin of 12 spaces
        // consecutive cards apart.
        var card = new Grid { Margin = new Thickness(0, 0, 0, 12) };

        var frame = new Rectangle
        {
            RadiusX = 12,
            RadiusY = 12,
            StrokeThickness = 1.5,
            StrokeDashArray = new AvaloniaList<double> { 5, 4 },
        };
        card.Children.Add(frame);
        // The fill follows the resource through BindResource. The stroke is instead read once from
        // the view's resources when the card is built. A brush is used as is, and a Color is
        // wrapped in an immutable solid brush. Any other value leaves Stroke null, so no dashed
        // outline is drawn.
        BindResource(frame, Shape.FillProperty, "LocalAccentGhostFill");
        if (this.TryFindResource("LocalAccent50", out var accent))
            frame.Stroke = accent as IBrush ?? (accent is Color color ? new ImmutableSolidColorBrush(color) : null);

        var content = new StackPanel { Margin = new Thickness(13), Spacing = 8 };
        card.Children.Add(content);

        // Header: icon, editable name and source label.
        var header = new DockPanel();
        // Docking order matters in this header. The left icon and the right source label are added
        // before the name box, so the name, as the last child, fills the width left between them.
        content.Children.Add(header);

        var sparkles = CreateSymbol("sparkles", "LanreraIcon.Sparkles", "LanreraAccentBrush", 11, SymbolWeight.Regular, 12.5, 12, 14.5);
        sparkles.Margin = new Thickness(0, 0, 6, 0);
        DockPanel.SetDock(sparkles, Dock.Left);
        header.Children.Add(sparkles);

        var source = new TextBlock
        {
            FontSize = 11,
            FontWeight = FontWeight.Medium,
            VerticalAlignment = VerticalAlignment.Center,
        };
        DockPanel.SetDock(source, Dock.Right);
        // The source label sits at the right edge; its text comes from the bound SourceLabel.
        source.Bind(TextBlock.TextProperty, new Binding("SourceLabel"));
        BindResource(source, TextBlock.ForegroundProperty, "NetSecondaryTextBrush");
        header.Children.Add(source);

        var name = new TextBox
        {
            Height = 17,
            MinHeight = 0,
            Padding = new Thickness(0),
            FontSize = 14,
            FontWeight = FontWeight.SemiBold,
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
            Margin = new Thickness(0, 0, 20, 0),
            VerticalAlignment = VerticalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
        };
        name.Classes.Add("plainFill");
        // The name is edited in place and written back to Name. When IsAddToOrg is true, the box
        // becomes read-only and cannot take focus, using the "!" negation in the binding path.
        name.Bind(TextBox.TextProperty, new Binding("Name") { Mode = BindingMode.TwoWay });
        name.Bind(TextBox.IsReadOnlyProperty, new Binding("IsAddToOrg"));
        name.Bind(InputElement.FocusableProperty, new Binding("!IsAddToOrg"));
        BindResource(name, TemplatedControl.ForegroundProperty, "NetPrimaryTextBrush");
        header.Children.Add(name);

        // Info chips.
        var addToOrgLabel = new TextBlock();
        // The chip text is a localized resource, not data. Its visibility follows IsAddToOrg
        // directly.
        BindResource(addToOrgLabel, TextBlock.TextProperty, "Loc.network.addToOrg");
        var addToOrgChip = CreateChip(addToOrgLabel);
        addToOrgChip.Bind(Visual.IsVisibleProperty, new Binding("IsAddToOrg"));
        content.Children.Add(addToOrgChip);

        var contextLabel = new TextBlock();
        contextLabel.Bind(TextBlock.TextProperty, new Binding("ContextLabel"));
        var contextChip = CreateChip(contextLabel);
        // A null or empty label hides its chip, so no empty outlined box is left in the stack. The
        // detail chip below uses the same rule.
        contextChip.Bind(Visual.IsVisibleProperty, new Binding("ContextLabel") { Converter = StringConverters.IsNotNullOrEmpty });
        content.Children.Add(contextChip);

        var detailLabel = new TextBlock();
        detailLabel.Bind(TextBlock.TextProperty, new Binding("DetailLabel"));
        var detailChip = CreateChip(detailLabel);
        detailChip.Bind(Visual.IsVisibleProperty, new Binding("DetailLabel") { Converter = StringConverters.IsNotNullOrEmpty });
        content.Children.Add(detailChip);

        // Tags.
        var tags = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Panel?>(CreateTagsItemsPanel),
            ItemTemplate = new FuncDataTemplate<string>((_, _) => CreateTagTemplate()),
        };
        tags.Bind(ItemsControl.ItemsSourceProperty, new Binding("Tags"));
        // Only a null Tags hides the list. An empty but non-null collection keeps the control
        // visible, so the StackPanel still adds its spacing around it.
        tags.Bind(Visual.IsVisibleProperty, new Binding("Tags") { Converter = ObjectConverters.IsNotNull });
        content.Children.Add(tags);

        // Members toggle.
        var membersToggle = new ToggleButton
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            Cursor = new Cursor(StandardCursorType.Hand),
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0),
            MinHeight = 0,
        };
        // The toggle writes IsMembersExpanded back two-way. That one flag drives both chevrons and
        // the member list below, so a click updates all three.
        membersToggle.Bind(ToggleButton.IsCheckedProperty, new Binding("IsMembersExpanded") { Mode = BindingMode.TwoWay });
        content.Children.Add(membersToggle);

        var toggleContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        membersToggle.Content = toggleContent;

        // The right chevron is 7 wide by 10 high, and the down chevron is 10 by 7. Their opposite
        // bindings mean exactly one of them shows at any time.
        var chevronRight = CreateSymbol("chevron.right", "LanreraIcon.ChevronRight", "NetSecondaryTextBrush", 9, SymbolWeight.Semibold, 11, 7, 10);
        chevronRight.Bind(Visual.IsVisibleProperty, new Binding("!IsMembersExpanded"));
        toggleContent.Children.Add(chevronRight);

        var chevronDown = CreateSymbol("chevron.down", "LanreraIcon.ChevronDown", "NetSecondaryTextBrush", 9, SymbolWeight.Semibold, 11, 10, 7);
        chevronDown.Bind(Visual.IsVisibleProperty, new Binding("IsMembersExpanded"));
        toggleContent.Children.Add(chevronDown);

        var membersSummary = new TextBlock { FontSize = 11, VerticalAlignment = VerticalAlignment.Center };
        membersSummary.Bind(TextBlock.TextProperty, new Binding("MembersSummary"));
        BindResource(membersSummary, TextBlock.ForegroundProperty, "NetSecondaryTextBrush");
        toggleContent.Children.Add(membersSummary);

        // Members list.
        var membersScroll = new ScrollViewer
        {
            MaxHeight = 160,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        };
        // The list shows only while expanded. MaxHeight 160 caps its height, and longer member
        // lists scroll vertically instead of growing the card.
        membersScroll.Bind(Visual.IsVisibleProperty, new Binding("IsMembersExpanded"));
        content.Children.Add(membersScroll);

        var members = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Panel?>(CreateMembersItemsPanel),
            ItemTemplate = new FuncDataTemplate<SuggestionMemberItem>((_, _) => CreateMemberTemplate()),
        };
        // Each item is built by CreateMemberTemplate, and the template is typed to
        // SuggestionMemberItem.
        members.Bind(ItemsControl.ItemsSourceProperty, new Binding("Members"));
        membersScroll.Content = members;

        // Actions.
        var actions = new DockPanel { Margin = new Thickness(0, 8, 0, 0), LastChildFill = false };
        // LastChildFill is false, so the right-docked accept button keeps its natural width at the
        // right edge instead of stretching over the space between the two buttons.
        content.Children.Add(actions);

        var reject = new Button { Padding = new Thickness(0), VerticalAlignment = VerticalAlignment.Center };
        reject.Classes.Add("macPlain");
        DockPanel.SetDock(reject, Dock.Left);
        // Reject and accept only forward clicks to the bound RejectCommand and AcceptCommand; the
        // card itself holds no action logic.
        reject.Bind(Button.CommandProperty, new Binding("RejectCommand"));
        var rejectLabel = new TextBlock { FontSize = 12 };
        BindResource(rejectLabel, TextBlock.TextProperty, "Loc.network.reject");
        BindResource(rejectLabel, TextBlock.ForegroundProperty, "NetSecondaryTextBrush");
        reject.Content = rejectLabel;
        actions.Children.Add(reject);

        var accept = new Button { Height = 20, VerticalAlignment = VerticalAlignment.Center };
        accept.Classes.Add("netProminentSmall");
        DockPanel.SetDock(accept, Dock.Right);
        accept.Bind(Button.CommandProperty, new Binding("AcceptCommand"));
        actions.Children.Add(accept);

        // Both labels sit in one Panel, and their visibility bindings are opposite. The button
        // therefore reads "accept" for a new suggestion and "add" when IsAddToOrg is true.
        var acceptContent = new Panel();
        accept.Content = acceptContent;

        var acceptLabel = CreateButtonLabel("Loc.network.accept");
        acceptLabel.Bind(Visual.IsVisibleProperty, new Binding("!IsAddToOrg"));
        acceptContent.Children.Add(acceptLabel);

        var addLabel = CreateButtonLabel("Loc.common.add");
        addLabel.Bind(Visual.IsVisibleProperty, new Binding("IsAddToOrg"));
        acceptContent.Children.Add(addLabel);

        return card;
    }

    /// <summary>
    /// The chip changes the label it is given: the label's font size, weight and foreground are set
    /// here. The chip is left-aligned so it hugs its text rather than stretching across the
    /// StackPanel.
    /// </summary>
    private static Border CreateChip(TextBlock label)
    {
        label.FontSize = 10;
        label.FontWeight = FontWeight.Medium;
        BindResource(label, TextBlock.ForegroundProperty, "NetSecondaryTextBrush");

        var chip = new Border
        {
            CornerRadius = new CornerRadius(4),
            BorderThickness = new Thickness(0.5),
            Padding = new Thickness(6, 2, 6, 2),
            HorizontalAlignment = HorizontalAlignment.Left,
            Child = label,
        };
        BindResource(chip, Border.BorderBrushProperty, "NetChipStrokeBrush");
        return chip;
    }

    /// <summary>
    /// The symbol name and the fallback geometry key are passed separately. The fallback geometry
    /// is bound from a resource, together with the brush. fallbackSize, width and height let each
    /// caller size the fallback shape independently of pointSize.
    /// </summary>
    private static SymbolIcon CreateSymbol(string symbol, string fallbackKey, string brushKey, double pointSize,
        SymbolWeight weight, double fallbackSize, double width, double height)
    {
        var icon = new SymbolIcon
        {
            Symbol = symbol,
            PointSize = pointSize,
            Weight = weight,
            FallbackSize = fallbackSize,
            Width = width,
            Height = height,
            VerticalAlignment = VerticalAlignment.Center,
        };
        BindResource(icon, SymbolIcon.BrushProperty, brushKey);
        BindResource(icon, SymbolIcon.FallbackDataProperty, fallbackKey);
        return icon;
    }

    private static TextBlock CreateButtonLabel(string textKey)
    {
        var label = new TextBlock { FontSize = 11, VerticalAlignment = VerticalAlignment.Center };
        BindResource(label, TextBlock.TextProperty, textKey);
        // The text takes its color from the nearest ancestor Button's Foreground. It therefore
        // follows whatever foreground the button's styles give it, rather than using a fixed
        // brush.
        label.Bind(TextBlock.ForegroundProperty, new Binding("Foreground")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Button) },
        });
        return label;
    }

    /// <summary>
    /// GetResourceObservable supplies the resource value found from the target's place in the tree,
    /// and supplies it again when that value changes. Every property bound here therefore updates
    /// with theme or language switches, unlike the frame stroke, which is read once.
    /// </summary>
    private static void BindResource(Control target, AvaloniaProperty property, string key) =>
        target.Bind(property, target.GetResourceObservable(key));
}
