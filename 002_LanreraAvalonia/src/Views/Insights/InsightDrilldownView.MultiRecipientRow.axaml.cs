/*
 * Builds the visual tree for one drilldown row in code: a subject, a sender column and a list of
 * recipients, all bound to the row's data context. Text colours come from theme resources through
 * BindForeground, and each recipient entry comes from BuildRecipientLine.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Media;
using Lanrera.Avalonia.Controls;
using Lanrera.Windows.Views.Insights;

namespace Lanrera.Avalonia.Views.Insights;

/// <summary>
/// 기존 Lanrera.Windows.Views.Insights.InsightDrilldownView 의 MVVM 이행판.
/// </summary>
public partial class InsightDrilldownView : UserControl
{
    private Control BuildMultiRecipientRow()
    {
        var border = new Border { Padding = new Thickness(10, 6, 10, 6) };
        // The background comes from RowArgb through the ArgbBrushConv resource. If that resource
        // is missing or is not an IValueConverter, the cast gives null and the binding runs with
        // no converter.
        border.Bind(Border.BackgroundProperty, new Binding("RowArgb")
        {
            Converter = this.FindResource("ArgbBrushConv") as IValueConverter
        });

        var content = new StackPanel { Spacing = 4 };
        border.Child = content;

        // The subject may wrap to at most two lines, and longer text is cut with a character
        // ellipsis.
        var subject = new KoreanTextBlock
        {
            FontSize = 12,
            FontWeight = FontWeight.Medium,
            TextWrapping = TextWrapping.Wrap,
            MaxLines = 2,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        subject.Bind(TextBlock.TextProperty, new Binding("Subject"));
        BindForeground(subject, "LanreraSystemLabelBrush");
        content.Children.Add(subject);

        // The sender column is a fixed 160 pixels and the recipients take the rest of the width.
        // The 8-pixel middle column holds no child and only acts as a gap.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("160,8,*") };
        content.Children.Add(grid);

        var senderPanel = new StackPanel { Spacing = 1 };
        Grid.SetColumn(senderPanel, 0);
        grid.Children.Add(senderPanel);

        var senderHeader = new TextBlock
        {
            FontSize = 11,
            FontWeight = FontWeight.SemiBold
        };
        senderHeader.Bind(TextBlock.TextProperty, new Binding("SenderHeader"));
        BindForeground(senderHeader, "LanreraSystemSecondaryLabelBrush");
        senderPanel.Children.Add(senderHeader);

        var sender = new TextBlock
        {
            FontSize = 11,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        sender.Bind(TextBlock.TextProperty, new Binding("Sender"));
        BindForeground(sender, "LanreraSystemLabelBrush");
        senderPanel.Children.Add(sender);

        var recipientsPanel = new StackPanel { Spacing = 1 };
        Grid.SetColumn(recipientsPanel, 2);
        grid.Children.Add(recipientsPanel);

        var recipientsHeader = new TextBlock
        {
            FontSize = 11,
            FontWeight = FontWeight.SemiBold
        };
        recipientsHeader.Bind(TextBlock.TextProperty, new Binding("RecipientsHeader"));
        BindForeground(recipientsHeader, "LanreraSystemSecondaryLabelBrush");
        recipientsPanel.Children.Add(recipientsHeader);

        var recipients = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Panel?>(() =>
            {
                var panel = new StackPanel();
                // Spacing is set at Template priority, so a local value on the panel can still
                // override it.
                panel.SetValue(StackPanel.SpacingProperty, 1d, BindingPriority.Template);
                return panel;
            }),
            ItemTemplate = new FuncDataTemplate<MultiRecipientLine>((_, _) => BuildRecipientLine())
        };
        recipients.Bind(ItemsControl.ItemsSourceProperty, new Binding("Recipients"));
        recipientsPanel.Children.Add(recipients);

        return border;
    }

    private static void BindForeground(TextBlock textBlock, string resourceKey)
    {
        // Binding to the resource observable, rather than reading the resource once, lets the
        // brush follow later resource or theme changes.
        textBlock.Bind(TextBlock.ForegroundProperty, textBlock.GetResourceObservable(resourceKey));
    }
}
