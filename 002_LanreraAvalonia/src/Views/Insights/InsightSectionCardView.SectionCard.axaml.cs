/*
 * Builds an insight section's card in code: a border around an items control that lays the bound
 * Columns out side by side, with spacing from ColumnSpacing.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;

namespace Lanrera.Avalonia.Views.Insights;

public partial class InsightSectionCardView : UserControl
{
    private Control BuildSectionCard()
    {
        var card = new Border();
        // Both margins go through the CardLayout converter; its parameter, "top" here, selects the
        // value returned.
        card.Bind(MarginProperty, new Binding
        {
            Converter = this.FindResource("CardLayout") as IValueConverter,
            ConverterParameter = "top"
        });

        var columns = new ItemsControl();
        card.Child = columns;
        columns.Bind(MarginProperty, new Binding
        {
            Converter = this.FindResource("CardLayout") as IValueConverter,
            ConverterParameter = "cells"
        });
        columns.Bind(ItemsControl.ItemsSourceProperty, new Binding("Columns"));
        columns.ItemTemplate = this.FindResource("CardColumnTemplate") as IDataTemplate;
        // FuncTemplate gives each ItemsControl its own new panel from BuildColumnsPanel.
        columns.ItemsPanel = new FuncTemplate<Panel?>(BuildColumnsPanel);

        return card;
    }

    private static Panel? BuildColumnsPanel()
    {
        var panel = new StackPanel();
        panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
        // With no source set, ColumnSpacing resolves against the inherited data context, which
        // also supplies Columns.
        panel.Bind(StackPanel.SpacingProperty, new Binding("ColumnSpacing"));
        return panel;
    }
}
