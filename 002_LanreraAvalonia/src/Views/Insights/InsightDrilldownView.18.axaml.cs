using Microsoft.Extensions.DependencyInjection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Lanrera.Avalonia.Controls;
using Lanrera.Avalonia.Controls.Chrome;
using Lanrera.Avalonia.Services;
using Lanrera.Windows.Infrastructure;
using Lanrera.Windows.Views.Insights;
using Lanrera.Windows.Views.Mailbox;

namespace Lanrera.Avalonia.Views.Insights;

public partial class InsightDrilldownView : UserControl
{
    /// <summary>
    /// Builds one drill-down row in code; every binding path is relative to the row's DataContext,
    /// so the item must expose the properties named here.
    /// </summary>
    private Control BuildMultiRecipientRow()
    {
        var row = new Border
        {
            Padding = new Thickness(10, 6, 10, 6)
        };
        // The converter comes from FindResource on this view, so the result is null when
        // "ArgbBrushConv" is not in scope and the raw BackgroundArgb value is bound without
        // conversion.
        row.Bind(Border.BackgroundProperty, new Binding("BackgroundArgb")
        {
            Converter = this.FindResource("ArgbBrushConv") as IValueConverter
        });

        var content = new StackPanel { Spacing = 4 };
        row.Child = content;

        var subject = new KoreanTextBlock
        {
            FontSize = 12,
            FontWeight = FontWeight.Medium,
            TextWrapping = TextWrapping.Wrap,
            MaxLines = 2,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        subject.Bind(TextBlock.TextProperty, new Binding("Subject"));
        // GetResourceObservable keeps the brush in step when the resource changes, e.g. on a theme
        // switch, unlike a one-time lookup.
        subject.Bind(TextBlock.ForegroundProperty, subject.GetResourceObservable("LanreraSystemLabelBrush"));
        content.Children.Add(subject);

        var columns = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("160,8,140,8,*")
        };
        content.Children.Add(columns);

        var sender = new StackPanel { Spacing = 1 };
        Grid.SetColumn(sender, 0);
        sender.Children.Add(CreateRowText("SenderLabel", 11, FontWeight.SemiBold, "LanreraSystemSecondaryLabelBrush", false));
        var senderName = CreateRowText("SenderName", 11, FontWeight.Medium, "LanreraSystemLabelBrush", true);
        // The name line is hidden when HasSenderName is false, so the address moves up under the
        // label.
        senderName.Bind(Visual.IsVisibleProperty, new Binding("HasSenderName"));
        sender.Children.Add(senderName);
        sender.Children.Add(CreateRowText("SenderAddress", 11, null, "LanreraSystemSecondaryLabelBrush", true));
        columns.Children.Add(sender);

        var folder = new StackPanel { Spacing = 1 };
        Grid.SetColumn(folder, 2);
        folder.Children.Add(CreateRowText("FolderLabel", 11, FontWeight.SemiBold, "LanreraSystemSecondaryLabelBrush", false));
        folder.Children.Add(CreateRowText("FolderName", 11, null, "LanreraLinkBlueBrush", true));
        columns.Children.Add(folder);

        var recipients = new StackPanel { Spacing = 1 };
        Grid.SetColumn(recipients, 4);
        recipients.Children.Add(CreateRowText("RecipientsLabel", 11, FontWeight.SemiBold, "LanreraSystemSecondaryLabelBrush", false));
        var recipientList = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Panel?>(BuildRecipientItemsPanel),
            ItemTemplate = new FuncDataTemplate<MultiRecipientLine>((_, _) => BuildRecipientLineTemplate())
        };
        recipientList.Bind(ItemsControl.ItemsSourceProperty, new Binding("Recipients"));
        recipients.Children.Add(recipientList);
        columns.Children.Add(recipients);

        return row;
    }

    /// <summary>
    /// A null fontWeight leaves the TextBlock's default weight; labels pass trimmed false and can
    /// be clipped instead of ellipsized.
    /// </summary>
    private static TextBlock CreateRowText(string path, double fontSize, FontWeight? fontWeight, string brushKey, bool trimmed)
    {
        var text = new TextBlock { FontSize = fontSize };
        if (fontWeight.HasValue)
        {
            text.FontWeight = fontWeight.Value;
        }
        if (trimmed)
        {
            text.TextTrimming = TextTrimming.CharacterEllipsis;
        }
        text.Bind(TextBlock.TextProperty, new Binding(path));
        text.Bind(TextBlock.ForegroundProperty, text.GetResourceObservable(brushKey));
        return text;
    }
}
