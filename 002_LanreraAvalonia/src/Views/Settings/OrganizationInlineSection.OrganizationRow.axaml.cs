/*
 * Builds the visual tree for one organization entry in the settings list in code instead of
 * markup, and exposes it as a shared data template. Each row is a DockPanel with an initials badge
 * docked left, a status pill and two action buttons docked right, and a details stack that fills
 * the rest. Per-item values such as Label, Title and EmailTitle bind to the row's data context.
 * Button commands and shared captions go through SectionBinding, and colours come from named
 * resources through BindResource.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Lanrera.Avalonia.Controls;

namespace Lanrera.Avalonia.Views.Settings;

public partial class OrganizationInlineSection : UserControl
{
    /// <summary>
    /// The lambda ignores both the item and the name scope. Each realized item therefore gets a
    /// fresh row whose bindings resolve against the DataContext the host list assigns, whatever the
    /// item's type.
    /// </summary>
    public static IDataTemplate OrganizationRowTemplate { get; } =
        new FuncDataTemplate<object>((_, _) => BuildOrganizationRow());

    private static Control BuildOrganizationRow()
    {
        // With LastChildFill the last child added takes the remaining space, so the details stack
        // must stay the final child. Right-docked children are placed from the edge inward in the
        // order added: the pill is rightmost, then the remove button, then the make-active button.
        var row = new DockPanel { LastChildFill = true };

        // Initials badge on the left
        var badge = new Border
        {
            Width = 34,
            Height = 34,
            CornerRadius = new CornerRadius(17)
        };
        // A corner radius of half the 34-pixel side (17) turns the badge into a circle.
        row.Children.Add(badge);
        DockPanel.SetDock(badge, Dock.Left);
        BindResource(badge, Border.BackgroundProperty, "OrgSecondary15Brush");
        var badgeText = new TextBlock
        {
            FontSize = 13,
            FontWeight = FontWeight.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        badge.Child = badgeText;
        badgeText.Bind(TextBlock.TextProperty, new Binding("Label"));
        BindResource(badgeText, TextBlock.ForegroundProperty, "LanreraSystemSecondaryLabelBrush");

        // Active pill: always one, either Default or active
        var pill = new Border
        {
            Margin = new Thickness(6, 0, 0, 0),
            Padding = new Thickness(7, 2),
            CornerRadius = new CornerRadius(999),
            VerticalAlignment = VerticalAlignment.Center
        };
        // The oversized 999 radius is clamped to the box's size, so the ends are fully rounded at
        // any text width.
        row.Children.Add(pill);
        DockPanel.SetDock(pill, Dock.Right);
        BindResource(pill, Border.BackgroundProperty, "OrgSecondary12Brush");
        var pillText = new TextBlock
        {
            FontSize = 10,
            FontWeight = FontWeight.SemiBold
        };
        pill.Child = pillText;
        pillText.Bind(TextBlock.TextProperty, new Binding("ActiveLabel"));
        BindResource(pillText, TextBlock.ForegroundProperty, "LanreraSystemSecondaryLabelBrush");

        var removeButton = new Button { Margin = new Thickness(6, 0, 0, 0) };
        row.Children.Add(removeButton);
        DockPanel.SetDock(removeButton, Dock.Right);
        removeButton.Classes.Add("macPlain");
        removeButton.Classes.Add("orgPlain");
        // The item's ShowDelete flag controls the button, and a hidden button takes no space in
        // the dock.
        removeButton.Bind(Visual.IsVisibleProperty, new Binding("ShowDelete"));
        removeButton.Bind(Button.CommandProperty, SectionBinding("DeleteCommand"));
        // An empty-path Binding passes the row's data context itself, so the section-level command
        // receives the organization the row shows.
        removeButton.Bind(Button.CommandParameterProperty, new Binding());
        var removeText = new TextBlock
        {
            FontSize = 10,
            FontWeight = FontWeight.SemiBold
        };
        removeButton.Content = removeText;
        removeText.Bind(TextBlock.TextProperty, SectionBinding("RemoveTitle"));
        BindResource(removeText, TextBlock.ForegroundProperty, "LanreraDestructiveBrush");

        var makeActiveButton = new Button { Margin = new Thickness(6, 0, 0, 0) };
        row.Children.Add(makeActiveButton);
        DockPanel.SetDock(makeActiveButton, Dock.Right);
        makeActiveButton.Classes.Add("macPlain");
        makeActiveButton.Classes.Add("orgPlain");
        makeActiveButton.Bind(Visual.IsVisibleProperty, new Binding("ShowMakeActive"));
        makeActiveButton.Bind(Button.CommandProperty, SectionBinding("SetActiveCommand"));
        // As with the remove button, the row item is the parameter, so SetActiveCommand knows
        // which organization to activate.
        makeActiveButton.Bind(Button.CommandParameterProperty, new Binding());
        var makeActiveText = new TextBlock
        {
            FontSize = 10,
            FontWeight = FontWeight.SemiBold
        };
        makeActiveButton.Content = makeActiveText;
        makeActiveText.Bind(TextBlock.TextProperty, SectionBinding("MakeActiveTitle"));
        BindResource(makeActiveText, TextBlock.ForegroundProperty, "LanreraSemanticAccentBrush");

        var details = new StackPanel
        {
            Margin = new Thickness(12, 0, 0, 0),
            Spacing = 3,
            VerticalAlignment = VerticalAlignment.Center
        };
        row.Children.Add(details);

        var titleLine = new DockPanel { LastChildFill = true };
        details.Children.Add(titleLine);
        // The country tag and title appear only while the item's IsFormQuestionMode is true;
        // otherwise the email line is the only content in the details stack.
        titleLine.Bind(Visual.IsVisibleProperty, new Binding("IsFormQuestionMode"));

        var tag = new Border
        {
            Padding = new Thickness(5, 1),
            CornerRadius = new CornerRadius(999),
            VerticalAlignment = VerticalAlignment.Center
        };
        titleLine.Children.Add(tag);
        DockPanel.SetDock(tag, Dock.Left);
        BindResource(tag, Border.BackgroundProperty, "OrgSecondary12Brush");
        var tagText = new TextBlock
        {
            FontSize = 10,
            FontWeight = FontWeight.SemiBold
        };
        tag.Child = tagText;
        tagText.Bind(TextBlock.TextProperty, SectionBinding("CountryTitle"));
        BindResource(tagText, TextBlock.ForegroundProperty, "LanreraSystemSecondaryLabelBrush");

        var title = new TextBlock
        {
            Margin = new Thickness(6, 0, 0, 0),
            FontSize = 13,
            FontWeight = FontWeight.Medium,
            VerticalAlignment = VerticalAlignment.Center,
            MaxLines = 1,
            TextWrapping = TextWrapping.NoWrap,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        // The title is the fill child of titleLine, so it gets the width left after the tag and is
        // cut with an ellipsis on a single line instead of wrapping.
        titleLine.Children.Add(title);
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        BindResource(title, TextBlock.ForegroundProperty, "LanreraSystemLabelBrush");

        var emailLine = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6
        };
        details.Children.Add(emailLine);

        // The fixed 13 by 9 host keeps the envelope's slot the same size so the text after it
        // stays aligned.
        var iconHost = new Panel
        {
            Width = 13,
            Height = 9,
            VerticalAlignment = VerticalAlignment.Center
        };
        emailLine.Children.Add(iconHost);
        var icon = new SymbolIcon
        {
            Symbol = "envelope.fill",
            PointSize = 9,
            FallbackSize = 11,
            FallbackFilled = true,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        iconHost.Children.Add(icon);
        BindResource(icon, SymbolIcon.BrushProperty, "LanreraSemanticAccentBrush");

        // Using SelectableTextBlock lets the user select and copy the address.
        var email = new SelectableTextBlock
        {
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center
        };
        emailLine.Children.Add(email);
        email.Bind(TextBlock.TextProperty, new Binding("EmailTitle"));
        email.Bind(Visual.IsVisibleProperty, new Binding("HasEmail"));
        BindResource(email, TextBlock.ForegroundProperty, "LanreraSemanticAccentBrush");

        var secondary = new TextBlock
        {
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center
        };
        emailLine.Children.Add(secondary);
        secondary.Bind(TextBlock.TextProperty, SectionBinding("SecondaryTitle"));
        // The leading ! negates HasEmail, so exactly one of the email and the secondary text is
        // shown, while the envelope icon stays visible in both cases.
        secondary.Bind(Visual.IsVisibleProperty, new Binding("!HasEmail"));
        BindResource(secondary, TextBlock.ForegroundProperty, "LanreraSystemSecondaryLabelBrush");

        return row;
    }
}
