/*
 * Builds in code the card that edits one mail filter rule on the crew settings sheet.
 * BuildFilterRuleRow nests a header and a rule row inside a bordered card. Each editor binds
 * two-way to Name, FilterType, Action or Value on the card's DataContext. BuildEnumLabel provides
 * the item template for both combo boxes and turns each enum value into display text through the
 * EnumLabelConv resource.
 */
using global::Avalonia;
using global::Avalonia.Controls;
using global::Avalonia.Controls.Templates;
using global::Avalonia.Data;
using global::Avalonia.Data.Converters;
using global::Avalonia.Media;
using global::Avalonia.Media.Immutable;
using Lanrera.Avalonia.Controls;
using Lanrera.Windows.Views.Crew;

namespace Lanrera.Avalonia.Views.Crew;

public partial class CrewSettingsSheet : UserControl
{
    private Control BuildFilterRuleRow()
    {
        var border = new Border
        {
            Margin = new Thickness(0, 0, 0, 6),
            Padding = new Thickness(10),
            CornerRadius = new CornerRadius(8),
            Background = new ImmutableSolidColorBrush(0x06FFFFFF),
            BorderThickness = new Thickness(1),
        };
        // Binding to the resource observable lets the border colour follow later changes to the
        // LanreraBorderBrush resource, which a one-time lookup would not.
        border.Bind(Border.BorderBrushProperty, border.GetResourceObservable("LanreraBorderBrush"));

        var removeIcon = new LanreraIcon { Size = 10 };
        // FindResource reads the icon geometry once, when the card is built, while the brush on
        // the next line stays bound to its resource.
        removeIcon.SetValue(LanreraIcon.DataProperty, this.FindResource("CrewSheetIcon.Trash"));
        removeIcon.Bind(LanreraIcon.BrushProperty, removeIcon.GetResourceObservable("LanreraDestructiveBrush"));

        var removeButton = new Button
        {
            Padding = new Thickness(4),
            Margin = new Thickness(6, 0, 0, 0),
            Content = removeIcon,
        };
        removeButton.Classes.Add("sheetBare");
        DockPanel.SetDock(removeButton, Dock.Right);
        // The remove command lives on the sheet's view model rather than on the rule, so the
        // binding climbs to the nearest ancestor UserControl and reads its DataContext.
        removeButton.Bind(Button.CommandProperty, new Binding("DataContext.RemoveFilterCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) },
        });
        // A path-less binding passes the card's own DataContext, the rule, so the command knows
        // which entry to remove.
        removeButton.Bind(Button.CommandParameterProperty, new Binding());

        var nameBox = new TextBox { FontSize = 11, FontWeight = FontWeight.SemiBold };
        nameBox.Bind(TextBox.TextProperty, new Binding("Name") { Mode = BindingMode.TwoWay });

        // The last child of a DockPanel fills the space that is left, so the button docked right
        // must be added before nameBox.
        var header = new DockPanel();
        header.Children.Add(removeButton);
        header.Children.Add(nameBox);

        var filterTypeBox = new ComboBox
        {
            Width = 110,
            ItemsSource = CrewSettingsOptions.FilterTypes,
            ItemTemplate = new FuncDataTemplate<MailFilterType>((_, _) => BuildEnumLabel()),
        };
        DockPanel.SetDock(filterTypeBox, Dock.Left);
        filterTypeBox.Bind(ComboBox.SelectedItemProperty, new Binding("FilterType") { Mode = BindingMode.TwoWay });

        var actionBox = new ComboBox
        {
            Width = 130,
            Margin = new Thickness(6, 0, 0, 0),
            ItemsSource = CrewSettingsOptions.Actions,
            ItemTemplate = new FuncDataTemplate<MonitoringAction>((_, _) => BuildEnumLabel()),
        };
        DockPanel.SetDock(actionBox, Dock.Right);
        actionBox.Bind(ComboBox.SelectedItemProperty, new Binding("Action") { Mode = BindingMode.TwoWay });

        var valueBox = new TextBox { Margin = new Thickness(6, 0, 0, 0), FontSize = 11 };
        valueBox.Bind(TextBox.TextProperty, new Binding("Value") { Mode = BindingMode.TwoWay });

        // The value box is added last, so it takes the space between the filter type box on the
        // left and the action box on the right.
        var ruleRow = new DockPanel { Margin = new Thickness(0, 6, 0, 0) };
        ruleRow.Children.Add(filterTypeBox);
        ruleRow.Children.Add(actionBox);
        ruleRow.Children.Add(valueBox);

        var stack = new StackPanel();
        stack.Children.Add(header);
        stack.Children.Add(ruleRow);

        border.Child = stack;
        return border;
    }

    private Control BuildEnumLabel()
    {
        var label = new TextBlock();
        // With no path, the binding targets the enum value being rendered, and the converter
        // supplies its label.
        label.Bind(TextBlock.TextProperty, new Binding
        {
            Converter = this.FindResource("EnumLabelConv") as IValueConverter,
        });
        return label;
    }
}
