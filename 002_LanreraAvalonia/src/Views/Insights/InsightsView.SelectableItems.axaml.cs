/*
 * Builds, in code, the item and panel templates for a list of toggleable entries. Each entry
 * renders as a plain button that sends its item's Key to a ToggleItemCommand found on the
 * enclosing ItemsControl's data context. A circle or a filled check icon reflects the item's
 * IsSelected value, beside its Title. The panel template stacks the entries vertically.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Lanrera.Avalonia.Controls;

namespace Lanrera.Avalonia.Views.Insights;

public partial class InsightsView : UserControl
{
    /// <summary>
    /// Items are typed as object, so the Key, Title and IsSelected paths resolve by name at runtime
    /// against whatever item is shown.
    /// </summary>
    private static FuncDataTemplate<object> CreateSelectableItemTemplate() =>
        new((_, _) =>
        {
            var button = new Button
            {
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 1, 0, 1)
            };
            button.Classes.Add("macPlain");
            // The button's own DataContext is the item, so the path climbs to the nearest
            // ItemsControl to reach the list's data context instead.
            button.Bind(Button.CommandProperty, new Binding("DataContext.ToggleItemCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(ItemsControl)
                }
            });
            // The item's Key tells the command which entry to toggle.
            button.Bind(Button.CommandParameterProperty, new Binding("Key"));

            var content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6
            };
            button.Content = content;

            // A plain Panel stacks both icons in one spot; the opposite IsSelected bindings keep
            // exactly one visible.
            var iconPanel = new Panel
            {
                VerticalAlignment = VerticalAlignment.Center
            };
            content.Children.Add(iconPanel);

            var emptyIcon = new LanreraIcon
            {
                Size = 13
            };
            iconPanel.Children.Add(emptyIcon);
            // Resource observables follow theme changes, so brushes and icon data update without
            // rebuilding the item.
            emptyIcon.Bind(LanreraIcon.DataProperty, emptyIcon.GetResourceObservable("LanreraIcon.Circle"));
            emptyIcon.Bind(LanreraIcon.BrushProperty, emptyIcon.GetResourceObservable("LanreraSystemSecondaryLabelBrush"));
            emptyIcon.Bind(IsVisibleProperty, new Binding("!IsSelected"));

            var checkedIcon = new LanreraIcon
            {
                Size = 13
            };
            iconPanel.Children.Add(checkedIcon);
            checkedIcon.Bind(LanreraIcon.DataProperty, checkedIcon.GetResourceObservable("LanreraIcon.CheckCircleFill"));
            checkedIcon.Bind(LanreraIcon.BrushProperty, checkedIcon.GetResourceObservable("LanreraLinkBlueBrush"));
            checkedIcon.Bind(IsVisibleProperty, new Binding("IsSelected"));

            var label = new TextBlock
            {
                FontSize = 11,
                LineHeight = 14,
                VerticalAlignment = VerticalAlignment.Center
            };
            content.Children.Add(label);
            label.Bind(TextBlock.TextProperty, new Binding("Title"));
            label.Bind(TextBlock.ForegroundProperty, label.GetResourceObservable("LanreraSystemLabelBrush"));

            return button;
        });

    private static FuncTemplate<Panel?> CreateSelectableItemsPanelTemplate() =>
        new(() =>
        {
            var panel = new StackPanel();
            // Template priority lets a style or local value override this spacing of 8.
            panel.SetValue(StackPanel.SpacingProperty, 8d, BindingPriority.Template);
            return panel;
        });
}
