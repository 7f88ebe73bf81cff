/*
 * Builds one Crew row of the rail entirely in code: a button whose card holds a header and a
 * details panel. Each row's DataContext is its Crew, so plain paths bind to the Crew. The commands
 * and the selected Crew are read from the nearest UserControl ancestor's DataContext, reached
 * through one shared RelativeSource. A multi-binding compares the row's Id with SelectedCrew.Id to
 * drive the name weight, the card colours and the visibility of the details. Converters come from
 * resources once per build, while brushes, icons and fonts are bound to resource observables.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Lanrera.Avalonia.Controls;
using Lanrera.Windows.Views.Crew;

namespace Lanrera.Avalonia.Views.Crew;

/// <summary>
/// Real-data Crew rail. Rows share a single-selection model via
/// <see cref="CrewViewModel.SelectedCrew"/>, carry a per-row right-click menu
/// with Activate / Deactivate / Delete, and expand to show the automation
/// badge and stats of the selected Crew.
/// </summary>
public partial class CrewView : UserControl
{
    // ---------------------------------------------------------------------
    // Layout
    // ---------------------------------------------------------------------

    private Control BuildCrewRow()
    {
        // Walks the logical tree to the first UserControl, so a "DataContext." path reads the view
        // model instead of the row's Crew.
        RelativeSource view = new(RelativeSourceMode.FindAncestor)
        {
            AncestorType = typeof(UserControl),
            Tree = TreeType.Logical,
        };

        // Each lookup yields null when the key is absent or holds a different type; the bindings
        // below take that value as is.
        IMultiValueConverter? selectedConv = this.FindResource("SelectedConv") as IMultiValueConverter;
        IValueConverter? tintConv = this.FindResource("CrewColorTintConv") as IValueConverter;
        IValueConverter? brushConv = this.FindResource("CrewColorBrushConv") as IValueConverter;
        IValueConverter? iconKeyConv = this.FindResource("IconKeyConv") as IValueConverter;
        IValueConverter? enabledStatusConv = this.FindResource("EnabledStatusConv") as IValueConverter;
        IValueConverter? ruleCountConv = this.FindResource("RuleCountConv") as IValueConverter;

        // The converter receives the row Id and the selected Crew's Id, and the parameter picks
        // the output: "weight" for the name, "bg" and "stroke" for the card, and null for the
        // details visibility.
        MultiBinding Selected(string? part) => new()
        {
            Converter = selectedConv,
            ConverterParameter = part,
            Bindings =
            {
                new Binding("Id"),
                new Binding("DataContext.SelectedCrew.Id") { RelativeSource = view },
            },
        };

        // All automation visuals read the row's Automation value; the same icon-key converter
        // returns an icon for "automation" and a name for "automationName".
        Binding Automation(IValueConverter? converter, string? parameter = null) => new("Automation")
        {
            Converter = converter,
            ConverterParameter = parameter,
        };

        // Row host
        Button row = new() { Margin = new Thickness(0, 0, 0, 2) };
        row.Classes.Add("rowHost");
        // The empty Binding() passes the row's own Crew as the parameter, so clicking the row
        // selects that Crew.
        row.Bind(Button.CommandProperty, new Binding("DataContext.SelectCrewCommand") { RelativeSource = view });
        row.Bind(Button.CommandParameterProperty, new Binding());

        // Right-click menu
        MenuItem activate = new() { Header = CrewCopy.Activate };
        activate.Bind(Visual.IsVisibleProperty, new Binding("!IsEnabled"));

        MenuItem deactivate = new() { Header = CrewCopy.Deactivate };
        deactivate.Bind(Visual.IsVisibleProperty, new Binding("IsEnabled"));

        // Both toggle the Crew of the row the menu was opened on, which need not be the selected one.
        EventHandler<RoutedEventArgs> toggle = (sender, _) =>
        {
            // The Crew type is fully qualified because the enclosing namespace also ends in Crew.
            // A DataContext that is not a Crew, or a null _vm, makes the click do nothing.
            if ((sender as MenuItem)?.DataContext is Lanrera.Windows.Views.Crew.Crew crew) _vm?.ToggleEnabled(crew);
        };
        activate.Click += toggle;
        deactivate.Click += toggle;

        LanreraIcon trashIcon = new() { Size = 12 };
        // Icon geometry and brush follow the resources, so a resource change restyles the menu
        // icon.
        BindResource(trashIcon, LanreraIcon.DataProperty, "LanreraIcon.Crew.Trash");
        BindResource(trashIcon, LanreraIcon.BrushProperty, "LanreraDestructiveBrush");

        MenuItem delete = new() { Header = CrewCopy.Delete, Icon = trashIcon };
        BindResource(delete, MenuItem.ForegroundProperty, "LanreraDestructiveBrush");
        // Uses the same DeleteCrewCommand as the header's delete button, passing the row's Crew.
        delete.Bind(MenuItem.CommandProperty, new Binding("DataContext.DeleteCrewCommand") { RelativeSource = view });
        delete.Bind(MenuItem.CommandParameterProperty, new Binding());

        ContextMenu menu = new();
        menu.Items.Add(activate);
        menu.Items.Add(deactivate);
        menu.Items.Add(new Separator());
        menu.Items.Add(delete);
        row.ContextMenu = menu;

        // Header: delete button, automation avatar, name + status
        LanreraIcon closeIcon = new() { Size = 9 };
        BindResource(closeIcon, LanreraIcon.DataProperty, "LanreraIcon.Crew.Close");
        BindResource(closeIcon, LanreraIcon.BrushProperty, "LanreraTextTertiaryBrush");

        Button deleteButton = new()
        {
            Padding = new Thickness(4),
            VerticalAlignment = VerticalAlignment.Center,
            Content = closeIcon,
        };
        // In a DockPanel the order of children matters: the right-docked button and the
        // left-docked avatar are added before the title, so the title, added last, fills the
        // remaining width.
        DockPanel.SetDock(deleteButton, Dock.Right);
        deleteButton.Classes.Add("ghost");
        deleteButton.Classes.Add("rowDelete");
        deleteButton.Bind(Button.CommandProperty, new Binding("DataContext.DeleteCrewCommand") { RelativeSource = view });
        deleteButton.Bind(Button.CommandParameterProperty, new Binding());

        LanreraIcon avatarIcon = new()
        {
            Size = 10,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        avatarIcon.Bind(LanreraIcon.DataProperty, Automation(iconKeyConv, "automation"));
        avatarIcon.Bind(LanreraIcon.BrushProperty, Automation(brushConv));

        Border avatar = new()
        {
            Width = 24,
            Height = 24,
            CornerRadius = new CornerRadius(12),
            VerticalAlignment = VerticalAlignment.Center,
            Child = avatarIcon,
        };
        DockPanel.SetDock(avatar, Dock.Left);
        avatar.Bind(Border.BackgroundProperty, Automation(tintConv));

        TextBlock name = new()
        {
            FontSize = 12,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        name.Bind(TextBlock.FontWeightProperty, Selected("weight"));

        Ellipse statusDot = new()
        {
            Width = 5,
            Height = 5,
            VerticalAlignment = VerticalAlignment.Center,
        };
        statusDot.Classes.Add("statusDot");
        // Adds or removes the "on" class with IsEnabled, so styles on statusDot.on can recolour
        // the dot without any code.
        statusDot.BindClass("on", new Binding("IsEnabled"), null);

        TextBlock status = new()
        {
            Margin = new Thickness(4, 0, 0, 0),
            FontSize = 9,
        };
        BindResource(status, TextBlock.ForegroundProperty, "LanreraTextSecondaryBrush");
        // The converter turns the IsEnabled boolean into the status text shown beside the dot.
        status.Bind(TextBlock.TextProperty, new Binding("IsEnabled") { Converter = enabledStatusConv });

        StackPanel statusLine = new()
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 1, 0, 0),
        };
        statusLine.Children.Add(statusDot);
        statusLine.Children.Add(status);

        StackPanel title = new()
        {
            Margin = new Thickness(8, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        title.Children.Add(name);
        title.Children.Add(statusLine);

        DockPanel header = new() { Margin = new Thickness(10, 8, 10, 8) };
        header.Children.Add(deleteButton);
        header.Children.Add(avatar);
        header.Children.Add(title);

        // Details, shown for the selected Crew only
        LanreraIcon pillIcon = new()
        {
            Size = 9,
            VerticalAlignment = VerticalAlignment.Center,
        };
        pillIcon.Bind(LanreraIcon.DataProperty, Automation(iconKeyConv, "automation"));
        pillIcon.Bind(LanreraIcon.BrushProperty, Automation(brushConv));

        TextBlock pillText = new()
        {
            Margin = new Thickness(5, 0, 0, 0),
            FontSize = 10,
            FontWeight = FontWeight.Medium,
        };
        pillText.Bind(TextBlock.TextProperty, Automation(iconKeyConv, "automationName"));
        pillText.Bind(TextBlock.ForegroundProperty, Automation(brushConv));

        StackPanel pillContent = new() { Orientation = Orientation.Horizontal };
        pillContent.Children.Add(pillIcon);
        pillContent.Children.Add(pillText);

        Border pill = new()
        {
            Padding = new Thickness(8, 3, 8, 3),
            HorizontalAlignment = HorizontalAlignment.Left,
            Child = pillContent,
        };
        // The pill corner radius is only set when the resource exists and is a CornerRadius;
        // otherwise the Border keeps its default square corners.
        if (this.FindResource("LanreraCornerRadius.Pill") is CornerRadius pillRadius)
            pill.CornerRadius = pillRadius;
        pill.Bind(Border.BackgroundProperty, Automation(tintConv));

        StackPanel stats = new()
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 6, 0, 0),
        };
        // The first two stats get a right margin of 12 for spacing; the last gets default, so
        // there is no trailing gap.
        stats.Children.Add(BuildStat(CrewCopy.StatProcessed, "ProcessedCount", new Thickness(0, 0, 12, 0)));
        stats.Children.Add(BuildStat(CrewCopy.StatSuggested, "SuggestedCount", new Thickness(0, 0, 12, 0)));
        stats.Children.Add(BuildStat(CrewCopy.StatApproved, "ApprovedCount", default));

        TextBlock rules = new()
        {
            FontSize = 10,
            Margin = new Thickness(0, 4, 0, 0),
        };
        // Binds the count rather than the list, so the converter formats a number such as 3 into
        // the rules label.
        rules.Bind(TextBlock.TextProperty, new Binding("Rules.Count") { Converter = ruleCountConv });
        BindResource(rules, TextBlock.ForegroundProperty, "LanreraTextSecondaryBrush");

        StackPanel details = new() { Margin = new Thickness(10, 0, 10, 8) };
        // Selected(null) lets the converter's result set IsVisible, so details show only on the
        // row whose Id matches SelectedCrew.Id.
        details.Bind(Visual.IsVisibleProperty, Selected(null));
        details.Children.Add(pill);
        details.Children.Add(stats);
        details.Children.Add(rules);

        StackPanel body = new();
        body.Children.Add(header);
        body.Children.Add(details);

        Border card = new()
        {
            CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(1),
            Child = body,
        };
        // The background and the stroke both come from the selection converter, giving the
        // selected card its highlight.
        card.Bind(Border.BackgroundProperty, Selected("bg"));
        card.Bind(Border.BorderBrushProperty, Selected("stroke"));

        row.Content = card;
        return row;
    }

    /// <summary>
    /// Builds one caption-over-value column: the caption is fixed text, and the value is bound to
    /// valuePath on the row's Crew and drawn in the LanreraFontFamily resource.
    /// </summary>
    private static StackPanel BuildStat(string label, string valuePath, Thickness margin)
    {
        TextBlock caption = new()
        {
            Text = label,
            FontSize = 9,
        };
        BindResource(caption, TextBlock.ForegroundProperty, "LanreraTextSecondaryBrush");

        TextBlock value = new()
        {
            FontSize = 12,
            FontWeight = FontWeight.Bold,
        };
        value.Bind(TextBlock.TextProperty, new Binding(valuePath));
        BindResource(value, TextBlock.FontFamilyProperty, "LanreraFontFamily");

        StackPanel stat = new() { Margin = margin };
        stat.Children.Add(caption);
        stat.Children.Add(value);
        return stat;
    }

    /// <summary>
    /// Binds to the resource's observable instead of reading it once, so the property updates
    /// whenever the resource changes, for example on a theme switch.
    /// </summary>
    private static void BindResource(Control target, AvaloniaProperty property, string key)
        => target.Bind(property, target.GetResourceObservable(key));
}
