/*
 * Builds data templates in code for insight cards: a column renders its Lines, a line renders its
 * Items, and a grid row renders its Cells above a separator. The column and line templates take
 * their child item templates from keyed resources when they build, so columns nest lines and lines
 * nest texts. Bindings resolve against the item that the template is applied to.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Markup.Xaml;
using Lanrera.Avalonia.Views.Insights.Charts;
using Lanrera.Windows.Views.Insights;

namespace Lanrera.Avalonia.Views.Insights;

public partial class InsightSectionCardView : UserControl
{
    private IDataTemplate CreateCardLineTemplate() =>
        new FuncDataTemplate<CardLine>((_, _) =>
        {
            // The panel created below inherits this control's data context, so Spacing, Baseline
            // and Align come from the same CardLine that supplies Items.
            var texts = new ItemsControl();
            texts.Bind(ItemsControl.ItemsSourceProperty, new Binding("Items"));
            // The resource is looked up each time the template builds; if the key is not found,
            // the cast yields null and no item template is set.
            texts.ItemTemplate = this.FindResource("CardTextTemplate") as IDataTemplate;
            texts.ItemsPanel = new FuncTemplate<Panel?>(() =>
            {
                var panel = new CardLinePanel();
                panel.Bind(CardLinePanel.SpacingProperty, new Binding("Spacing"));
                panel.Bind(CardLinePanel.BaselineProperty, new Binding("Baseline"));
                panel.Bind(CardLinePanel.AlignProperty, new Binding("Align"));
                return panel;
            });
            return texts;
        });

    private IDataTemplate CreateCardColumnTemplate() =>
        new FuncDataTemplate<CardColumn>((_, _) =>
        {
            var lines = new ItemsControl();
            lines.Bind(ItemsControl.ItemsSourceProperty, new Binding("Lines"));
            lines.ItemTemplate = this.FindResource("CardLineTemplate") as IDataTemplate;
            lines.ItemsPanel = new FuncTemplate<Panel?>(() =>
            {
                var panel = new StackPanel();
                panel.Bind(StackPanel.SpacingProperty, new Binding("Spacing"));
                return panel;
            });
            return lines;
        });

    private IDataTemplate CreateGridRowTemplate() =>
        new FuncDataTemplate<GridRow>((_, _) =>
        {
            var row = new StackPanel();

            var cells = new ItemsControl();
            cells.Bind(ItemsControl.ItemsSourceProperty, new Binding("Cells"));
            cells.ItemsPanel = CreateGridCellsPanel();
            cells.ItemTemplate = CreateCardCellTemplate();

            var strip = new Border { Child = cells };
            // The stripe class is present only while IsStriped is true.
            strip.BindClass("stripe", new Binding("IsStriped"), null!);
            // With no path, the binding passes the whole GridRow to the converter, with "grid" as
            // the parameter.
            strip.Bind(Decorator.PaddingProperty, new Binding
            {
                Converter = this.FindResource("CardLayout") as IValueConverter,
                ConverterParameter = "grid"
            });
            row.Children.Add(strip);

            var separator = new Border { Height = 1d };
            // The resource observable keeps the brush current when the resource changes later.
            separator.Bind(Border.BackgroundProperty, separator.GetResourceObservable("LanreraWorkspaceSeparatorBrush"));
            separator.Bind(Visual.IsVisibleProperty, new Binding("ShowSeparator"));
            row.Children.Add(separator);

            return row;
        });
}
