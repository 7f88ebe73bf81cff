/*
 * Builds the code-defined template that shows AiItemRow entries in the drilldown view as a
 * five-column grid, bound to each row's label, recipients, purpose, date and amount.
 * CreateAiItemRowTemplate wraps BuildAiItemRow in a data template, so a new grid is built for
 * every row. The recipients column nests an ItemsControl whose panel comes from
 * BuildAiRecipientLinesPanel and whose items come from BuildAiRecipientLine. The service provider
 * is passed down so static resources can be resolved without markup.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Lanrera.Avalonia.Controls;
using Lanrera.Windows.Views.Insights;

namespace Lanrera.Avalonia.Views.Insights;

public partial class InsightDrilldownView : UserControl
{
    private partial class DrilldownTemplates
    {
        public static object CreateAiItemRowTemplate(IServiceProvider serviceProvider)
        {
            return new FuncDataTemplate<AiItemRow>((_, _) => (Control)BuildAiItemRow(serviceProvider));
        }

        public static object BuildAiItemRow(IServiceProvider serviceProvider)
        {
            var grid = new Grid
            {
                Margin = new Thickness(0, 2, 0, 2),
                ColumnDefinitions = new ColumnDefinitions("120,150,*,100,40")
            };

            var labelText = new TextBlock
            {
                FontSize = 11,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            Grid.SetColumn(labelText, 0);
            labelText[!TextBlock.TextProperty] = new Binding("Label");
            // A resource observable keeps the brush in step when the resource changes, for example
            // on a theme switch, rather than reading it once.
            labelText.Bind(TextBlock.ForegroundProperty, labelText.GetResourceObservable("LanreraSystemLabelBrush"));
            grid.Children.Add(labelText);

            var recipientsList = new ItemsControl
            {
                ItemsPanel = new FuncTemplate<Panel>(() => (Panel)BuildAiRecipientLinesPanel(serviceProvider)),
                ItemTemplate = new FuncDataTemplate<AiRecipientLine>((_, _) => (Control)BuildAiRecipientLine(serviceProvider))
            };
            Grid.SetColumn(recipientsList, 1);
            recipientsList[!ItemsControl.ItemsSourceProperty] = new Binding("Recipients");
            grid.Children.Add(recipientsList);

            var purposeText = new KoreanTextBlock
            {
                FontSize = 11,
                Margin = new Thickness(8, 0, 0, 0),
                TextTrimming = TextTrimming.CharacterEllipsis,
                TextWrapping = TextWrapping.Wrap,
                MaxHeight = 32
            };
            Grid.SetColumn(purposeText, 2);
            purposeText[!TextBlock.TextProperty] = new Binding("Purpose");
            purposeText.Bind(TextBlock.ForegroundProperty, purposeText.GetResourceObservable("LanreraSystemLabelBrush"));
            grid.Children.Add(purposeText);

            var dateText = new TextBlock
            {
                FontSize = 11,
                TextAlignment = TextAlignment.Right
            };
            Grid.SetColumn(dateText, 3);
            dateText[!TextBlock.TextProperty] = new Binding("Date");
            dateText.Bind(TextBlock.ForegroundProperty, dateText.GetResourceObservable("LanreraSystemSecondaryLabelBrush"));
            grid.Children.Add(dateText);

            var amountText = new TextBlock
            {
                FontSize = 11,
                FontWeight = FontWeight.Medium,
                TextAlignment = TextAlignment.Right
            };
            Grid.SetColumn(amountText, 4);
            amountText[!TextBlock.TextProperty] = new Binding("Amount");
            amountText[!TextBlock.ForegroundProperty] = new Binding("AmountColor")
            {
                Converter = (IValueConverter)new StaticResourceExtension("ArgbBrushConv").ProvideValue(serviceProvider)
            };
            grid.Children.Add(amountText);

            return grid;
        }

        public static object BuildAiRecipientLinesPanel(IServiceProvider serviceProvider)
        {
            var stackPanel = new StackPanel();
            // Template priority ranks below a local value, so spacing set directly on the panel
            // overrides this default of 2.
            stackPanel.SetValue(StackPanel.SpacingProperty, 2d, BindingPriority.Template);
            return stackPanel;
        }
    }
}
