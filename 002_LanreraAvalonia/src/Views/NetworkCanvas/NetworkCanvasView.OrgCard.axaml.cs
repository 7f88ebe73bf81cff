/*
 * Builds the organisation card for the network canvas entirely in code: a 128-pixel-high rounded
 * Border holding a three-column grid (details, a one-pixel divider, an AI summary) with a drop
 * ring drawn over it. Per-organisation values such as Name, ColorArgb, Avatars and the counts are
 * bound against the card's own data context. Labels and tooltips come from the enclosing
 * UserControl's DataContext through ViewModelBinding. Brushes are bound to named resources through
 * BindResource. Pointer release, visual-tree attachment and the edit button's click are routed to
 * handlers on the view.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Lanrera.Avalonia.Controls;
using Lanrera.Avalonia.Platform;
using Lanrera.Windows.Views.NetworkCanvas;

namespace Lanrera.Avalonia.Views.NetworkCanvas;

public partial class NetworkCanvasView : UserControl
{
    /// <summary>
    /// Returns a new, unshared tree on each call and sets no DataContext, so every plain Binding
    /// here resolves against whatever context the card inherits where it is placed.
    /// </summary>
    private Border BuildOrgCard()
    {
        // May be null if the resource is missing; the colour dot and drop ring bindings then
        // receive the raw ColorArgb value unconverted.
        IValueConverter? argbBrushConverter = this.FindResource("ArgbBrushConv") as IValueConverter;

        // The bottom margin of 12 separates consecutive cards, and the fixed height is what the
        // grid rows below divide up.
        Border card = new()
        {
            CornerRadius = new CornerRadius(12),
            Height = 128,
            Margin = new Thickness(0, 0, 0, 12),
            BorderThickness = new Thickness(1),
            Cursor = new Cursor(StandardCursorType.Hand),
        };
        card.Classes.Add("orgCard");
        BindResource(card, Border.BackgroundProperty, "NetPanelBrush");
        BindResource(card, Border.BorderBrushProperty, "NetDividerBrush");
        // AllowDrop lets the card receive drag-and-drop events; without it, dragging over the card
        // would never reach the drop handling or the drop ring.
        DragDrop.SetAllowDrop(card, true);
        card.AttachedToVisualTree += OnOrgCardAttached;
        card.PointerReleased += OnOrgCardOpen;

        // Header: colour dot, edit button and name
        Ellipse colorDot = new()
        {
            Width = 10,
            Height = 10,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 7, 0),
        };
        DockPanel.SetDock(colorDot, Dock.Left);
        colorDot.Bind(Shape.FillProperty, new Binding("ColorArgb") { Converter = argbBrushConverter });

        SymbolIcon pencilIcon = new()
        {
            Symbol = "pencil",
            PointSize = 11,
            Weight = SymbolWeight.Semibold,
            FallbackSize = 14,
            Width = 11.5,
            Height = 11.5,
        };
        BindResource(pencilIcon, SymbolIcon.BrushProperty, "NetSecondaryTextBrush");

        Button editButton = new()
        {
            Padding = new Thickness(0),
            Margin = new Thickness(7, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Content = pencilIcon,
        };
        editButton.Classes.Add("macPlain");
        editButton.Classes.Add("pencil");
        DockPanel.SetDock(editButton, Dock.Right);
        editButton.Click += OnOrgCardEditClick;
        // The tooltip text lives on the view model rather than on the organisation item, so it
        // goes through ViewModelBinding instead of a plain Binding.
        editButton.Bind(ToolTip.TipProperty, ViewModelBinding("EditNameColorTip"));

        TextBlock nameText = new()
        {
            FontSize = 14,
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
        BindResource(nameText, TextBlock.ForegroundProperty, "NetPrimaryTextBrush");

        // Children are added in order: left dot, right button, then the name. With DockPanel's
        // default LastChildFill, the name takes the remaining width, which is what lets its
        // CharacterEllipsis trimming shorten long names. Adding the name earlier would break that.
        DockPanel header = new();
        Grid.SetRow(header, 0);
        header.Children.Add(colorDot);
        header.Children.Add(editButton);
        header.Children.Add(nameText);

        // Member avatars with overflow bubble
        ItemsControl avatars = new()
        {
            ClipToBounds = false,
            ItemsPanel = new FuncTemplate<Panel?>(() => BuildOrgCardAvatarPanel()),
            ItemTemplate = new FuncDataTemplate<OrgCardAvatarItem>((_, _) => BuildOrgCardAvatar()),
        };
        // Each OrgCardAvatarItem in Avatars gets a fresh visual from BuildOrgCardAvatar, whose
        // bindings resolve against that item. The panel comes from BuildOrgCardAvatarPanel.
        // ClipToBounds is false so avatars may draw past the control's bounds.
        avatars.Bind(ItemsControl.ItemsSourceProperty, new Binding("Avatars"));

        TextBlock moreAvatarsText = new()
        {
            FontSize = 10,
            FontWeight = FontWeight.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        moreAvatarsText.Bind(TextBlock.TextProperty, new Binding("OverflowText"));
        BindResource(moreAvatarsText, TextBlock.ForegroundProperty, "NetSecondaryTextBrush");

        // A 24-by-24 box with corner radius 12 renders as a circle. The -6 left margin pulls it 6
        // pixels over the last avatar.
        Border moreAvatars = new()
        {
            Width = 24,
            Height = 24,
            CornerRadius = new CornerRadius(12),
            Margin = new Thickness(-6, 0, 0, 0),
            Child = moreAvatarsText,
        };
        BindResource(moreAvatars, Border.BackgroundProperty, "NetNeutralBubbleBrush");
        // The bubble stays hidden unless the item reports HasOverflow, so OverflowText only shows
        // when it has something to say.
        moreAvatars.Bind(IsVisibleProperty, new Binding("HasOverflow"));

        StackPanel avatarRow = new()
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 10, 0, 0),
        };
        Grid.SetRow(avatarRow, 1);
        avatarRow.Children.Add(avatars);
        avatarRow.Children.Add(moreAvatars);

        // Footer: member and mail counts
        SymbolIcon peopleIcon = new()
        {
            Symbol = "person.2",
            PointSize = 11,
            FallbackSize = 15,
            Width = 18,
            Height = 13,
            VerticalAlignment = VerticalAlignment.Center,
        };
        BindResource(peopleIcon, SymbolIcon.BrushProperty, "NetSecondaryTextBrush");
        BindResource(peopleIcon, SymbolIcon.FallbackDataProperty, "LanreraIcon.People");

        TextBlock memberCountText = new()
        {
            FontSize = 11,
            VerticalAlignment = VerticalAlignment.Center,
        };
        memberCountText.Bind(TextBlock.TextProperty, new Binding("MembersCountText"));
        BindResource(memberCountText, TextBlock.ForegroundProperty, "NetSecondaryTextBrush");

        StackPanel memberCount = new()
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
        };
        DockPanel.SetDock(memberCount, Dock.Left);
        memberCount.Children.Add(peopleIcon);
        memberCount.Children.Add(memberCountText);

        SymbolIcon mailIcon = new()
        {
            Symbol = "envelope",
            PointSize = 11,
            FallbackSize = 14,
            Width = 16,
            Height = 11.5,
            VerticalAlignment = VerticalAlignment.Center,
        };
        BindResource(mailIcon, SymbolIcon.BrushProperty, "NetSecondaryTextBrush");

        TextBlock mailCountText = new()
        {
            FontSize = 11,
            VerticalAlignment = VerticalAlignment.Center,
        };
        mailCountText.Bind(TextBlock.TextProperty, new Binding("MailCountText"));
        BindResource(mailCountText, TextBlock.ForegroundProperty, "NetSecondaryTextBrush");

        StackPanel mailCount = new()
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
        };
        DockPanel.SetDock(mailCount, Dock.Right);
        mailCount.Children.Add(mailIcon);
        mailCount.Children.Add(mailCountText);

        // With LastChildFill off, mailCount keeps its right dock instead of stretching. Member
        // count sits at the left edge and mail count at the right.
        DockPanel footer = new() { LastChildFill = false };
        Grid.SetRow(footer, 3);
        footer.Children.Add(memberCount);
        footer.Children.Add(mailCount);

        // Rows are header, avatars, a star spacer, then the footer. The star row takes the
        // leftover height, which pins the footer to the bottom. The inner height is 128 minus 12
        // top and 12 bottom, so 104 pixels are shared out.
        Grid details = new()
        {
            Margin = new Thickness(12, 12, 13, 12),
            RowDefinitions = new RowDefinitions("Auto,Auto,*,Auto"),
        };
        Grid.SetColumn(details, 0);
        details.Children.Add(header);
        details.Children.Add(avatarRow);
        details.Children.Add(footer);

        // Divider
        Border dividerLine = new();
        BindResource(dividerLine, Border.BackgroundProperty, "NetDividerBrush");

        // The 1-pixel column holds two layers. The outer Border paints LanreraPaneDividerBrush,
        // and the sizeless inner Border stretches to fill it and paints NetDividerBrush on top.
        Border divider = new() { Child = dividerLine };
        Grid.SetColumn(divider, 1);
        BindResource(divider, Border.BackgroundProperty, "LanreraPaneDividerBrush");

        // Summary
        SymbolIcon sparklesIcon = new()
        {
            Symbol = "sparkles",
            PointSize = 11,
            FallbackSize = 12.5,
            Width = 12,
            Height = 14.5,
            VerticalAlignment = VerticalAlignment.Center,
        };
        BindResource(sparklesIcon, SymbolIcon.BrushProperty, "LanreraAccentBrush");
        BindResource(sparklesIcon, SymbolIcon.FallbackDataProperty, "LanreraIcon.Sparkles");

        TextBlock summaryTitle = new()
        {
            FontSize = 11,
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
        };
        summaryTitle.Bind(TextBlock.TextProperty, ViewModelBinding("AiSummaryLabel"));
        BindResource(summaryTitle, TextBlock.ForegroundProperty, "NetSecondaryTextBrush");

        StackPanel summaryHeader = new()
        {
            Orientation = Orientation.Horizontal,
            Spacing = 5,
        };
        summaryHeader.Children.Add(sparklesIcon);
        summaryHeader.Children.Add(summaryTitle);

        KoreanTextBlock summaryText = new()
        {
            FontSize = 12,
            Margin = new Thickness(0, 6, 0, 0),
            TextWrapping = TextWrapping.Wrap,
            MaxLines = 5,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        summaryText.Bind(TextBlock.TextProperty, new Binding("SummaryText"));
        BindResource(summaryText, TextBlock.ForegroundProperty, "NetPrimaryTextBrush");
        // Avatar's "!HasSummary" binding syntax negates the value, so this block and
        // emptySummaryText below take turns: the summary shows when HasSummary is true, the
        // placeholder when it is false.
        summaryText.Bind(IsVisibleProperty, new Binding("HasSummary"));

        // The placeholder is smaller and capped at 3 lines, against 5 for a real summary.
        KoreanTextBlock emptySummaryText = new()
        {
            FontSize = 11,
            Margin = new Thickness(0, 6, 0, 0),
            TextWrapping = TextWrapping.Wrap,
            MaxLines = 3,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        emptySummaryText.Bind(TextBlock.TextProperty, ViewModelBinding("AiSummaryEmptyText"));
        BindResource(emptySummaryText, TextBlock.ForegroundProperty, "NetSecondaryTextBrush");
        emptySummaryText.Bind(IsVisibleProperty, new Binding("!HasSummary"));

        StackPanel summary = new() { Margin = new Thickness(13, 12, 12, 12) };
        Grid.SetColumn(summary, 2);
        summary.Children.Add(summaryHeader);
        summary.Children.Add(summaryText);
        summary.Children.Add(emptySummaryText);

        // Column widths are 189 for details, 1 for the divider, and the rest for the summary. The
        // divider only shows because column 1 is exactly one pixel.
        Grid layout = new() { ColumnDefinitions = new ColumnDefinitions("189,1,*") };
        layout.Children.Add(details);
        layout.Children.Add(divider);
        layout.Children.Add(summary);

        // Ring shown while something is dragged over the card
        Border dropRing = new()
        {
            Margin = new Thickness(-2),
            CornerRadius = new CornerRadius(13),
            BorderThickness = new Thickness(2),
            IsHitTestVisible = false,
        };
        // The -2 margin pushes the ring 2 pixels past the card on every side. The radius of 13
        // keeps its curve in step with the card's 12. Because it is not hit-test visible, pointer
        // and drag input passes through to the card beneath.
        dropRing.Classes.Add("dropRing");
        dropRing.Bind(Border.BorderBrushProperty, new Binding("ColorArgb") { Converter = argbBrushConverter });

        // Both children share one cell of the Panel. The ring is added last, so it draws over the
        // layout.
        Panel content = new();
        content.Children.Add(layout);
        content.Children.Add(dropRing);

        card.Child = content;
        return card;
    }

    /// <summary>
    /// Prefixes the path with DataContext and binds to the nearest ancestor UserControl, so
    /// "AiSummaryLabel" reads DataContext.AiSummaryLabel on that control. Until the card sits under
    /// a UserControl, the binding yields no value.
    /// </summary>
    private static Binding ViewModelBinding(string path) =>
        new("DataContext." + path)
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) },
        };

}
