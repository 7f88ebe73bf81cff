using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Lanrera.Avalonia.Converters;
using Lanrera.Windows.Views.Insights;

namespace Lanrera.Avalonia.Views.Insights;

/// <summary>Row views of the drill-down tables that have no builder in the other parts of the view.</summary>
public partial class InsightDrilldownView : UserControl
{
    private static readonly ArgbBrushConverter RowArgbBrush = new();

    /// <summary>
    /// Numeric columns use the default right alignment. The TextBlock is returned so callers can
    /// replace its foreground.
    /// </summary>
    private static TextBlock RowCell(Grid grid, int column, string path, string brushKey, HorizontalAlignment align = HorizontalAlignment.Right)
    {
        var text = new TextBlock { FontSize = 11, HorizontalAlignment = align, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
        Grid.SetColumn(text, column);
        text.Bind(TextBlock.TextProperty, new Binding(path));
        text.Bind(TextBlock.ForegroundProperty, text.GetResourceObservable(brushKey));
        grid.Children.Add(text);
        return text;
    }

    // Label, received, replied, reply rate (coloured), sent.
    private static Control BuildInboxRow()
    {
        // There are five columns, one per RowCell call below. Only the label column takes the
        // remaining width.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,50,50,60,50"), Margin = new Thickness(0, 3) };
        RowCell(grid, 0, nameof(InboxTableRow.Label), "LanreraSystemLabelBrush", HorizontalAlignment.Left);
        RowCell(grid, 1, nameof(InboxTableRow.Received), "LanreraSystemSecondaryLabelBrush");
        RowCell(grid, 2, nameof(InboxTableRow.Replied), "LanreraSystemSecondaryLabelBrush");
        var rate = RowCell(grid, 3, nameof(InboxTableRow.ReplyRateText), "LanreraSystemLabelBrush");
        // This binding replaces the resource foreground set in RowCell, so the rate is coloured
        // from ReplyRateArgb.
        rate.Bind(TextBlock.ForegroundProperty, new Binding(nameof(InboxTableRow.ReplyRateArgb)) { Converter = RowArgbBrush });
        RowCell(grid, 4, nameof(InboxTableRow.Sent), "LanreraSystemSecondaryLabelBrush");
        return grid;
    }

    // Name over email, received, sent, communication rate (coloured).
    private static Control BuildContactCommRowContent()
    {
        // This grid has four columns, one fewer than the inbox row, because there is no
        // sent-rate-like trailing column.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,50,50,60"), Margin = new Thickness(0, 3) };
        var who = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        var name = new TextBlock { FontSize = 11, FontWeight = FontWeight.Medium, TextTrimming = TextTrimming.CharacterEllipsis };
        name.Bind(TextBlock.TextProperty, new Binding(nameof(ContactCommRow.Name)));
        name.Bind(TextBlock.ForegroundProperty, name.GetResourceObservable("LanreraSystemLabelBrush"));
        who.Children.Add(name);
        var email = new TextBlock { FontSize = 10, TextTrimming = TextTrimming.CharacterEllipsis };
        email.Bind(TextBlock.TextProperty, new Binding(nameof(ContactCommRow.Email)));
        email.Bind(TextBlock.ForegroundProperty, email.GetResourceObservable("LanreraSystemSecondaryLabelBrush"));
        who.Children.Add(email);
        // The name-and-email stack has no column set, so it sits in column 0.
        grid.Children.Add(who);
        RowCell(grid, 1, nameof(ContactCommRow.Received), "LanreraSystemSecondaryLabelBrush");
        RowCell(grid, 2, nameof(ContactCommRow.Sent), "LanreraSystemSecondaryLabelBrush");
        var rate = RowCell(grid, 3, nameof(ContactCommRow.CommRateText), "LanreraSystemLabelBrush");
        // This replaces RowCell's resource brush, so the rate is coloured from CommRateArgb.
        rate.Bind(TextBlock.ForegroundProperty, new Binding(nameof(ContactCommRow.CommRateArgb)) { Converter = RowArgbBrush });
        return grid;
    }

    // "Prefix Name <email>" on one line; Bold lines are the main recipients.
    private static Control BuildRecipientLine()
    {
        var line = new TextBlock { FontSize = 11, TextTrimming = TextTrimming.CharacterEllipsis };
        // Text and weight are set on each DataContext change rather than bound, so later edits to
        // the same line object are not shown.
        line.DataContextChanged += (_, _) =>
        {
            // Any other context, null included, leaves the previous text and weight in place.
            if (line.DataContext is not MultiRecipientLine r) return;
            // Example: Name "Ann" with email "a@b" gives "Ann <a@b>". An empty name shows only the
            // email.
            var who = string.IsNullOrEmpty(r.Name) ? r.Email : $"{r.Name} <{r.Email}>";
            line.Text = string.IsNullOrEmpty(r.Prefix) ? who : $"{r.Prefix} {who}";
            line.FontWeight = r.Bold ? FontWeight.SemiBold : FontWeight.Normal;
        };
        line.Bind(TextBlock.ForegroundProperty, line.GetResourceObservable("LanreraSystemLabelBrush"));
        return line;
    }

    // Title and count, a header row, the visible mail rows, then the paging buttons.
    private static Control BuildMailTableTemplate(AiMailTableVm table)
    {
        var panel = new StackPanel { Spacing = 4 };
        var header = new DockPanel();
        // The count and title are copied once from the table, not bound.
        var count = new TextBlock { FontSize = 11, Text = table.CountText, VerticalAlignment = VerticalAlignment.Center };
        count.Bind(TextBlock.ForegroundProperty, count.GetResourceObservable("LanreraSystemSecondaryLabelBrush"));
        // The count is docked right and added before the title, so the title takes the rest of the
        // width.
        DockPanel.SetDock(count, Dock.Right);
        header.Children.Add(count);
        header.Children.Add(new TextBlock
        {
            FontSize = 12, FontWeight = FontWeight.SemiBold, Text = table.Title,
            Foreground = new SolidColorBrush(Color.FromUInt32(table.TitleArgb)),
        });
        panel.Children.Add(header);

        // These column widths are repeated in the row template below. Keep the two in step so each
        // label sits over its cells.
        var columns = new Grid { ColumnDefinitions = new ColumnDefinitions("140,*,100,80") };
        // Label order must match the column order of the row cells.
        string[] labels = [table.ColSenderLabel, table.ColSubjectLabel, table.ColInboxLabel, table.ColDateLabel];
        for (int i = 0; i < labels.Length; i++)
        {
            var label = new TextBlock { FontSize = 10, Text = labels[i] };
            label.Bind(TextBlock.ForegroundProperty, label.GetResourceObservable("LanreraSystemSecondaryLabelBrush"));
            Grid.SetColumn(label, i);
            columns.Children.Add(label);
        }
        panel.Children.Add(columns);

        var rows = new ItemsControl
        {
            ItemsSource = table.Visible,
            ItemTemplate = new FuncDataTemplate<AiMailRowVm>((_, _) =>
            {
                var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("140,*,100,80"), Margin = new Thickness(0, 2) };
                RowCell(grid, 0, nameof(AiMailRowVm.SenderName), "LanreraSystemLabelBrush", HorizontalAlignment.Left);
                RowCell(grid, 1, nameof(AiMailRowVm.Subject), "LanreraSystemLabelBrush", HorizontalAlignment.Left);
                RowCell(grid, 2, nameof(AiMailRowVm.Inbox), "LanreraSystemSecondaryLabelBrush", HorizontalAlignment.Left);
                RowCell(grid, 3, nameof(AiMailRowVm.DateText), "LanreraSystemSecondaryLabelBrush", HorizontalAlignment.Left);
                return grid;
            }),
        };
        panel.Children.Add(rows);

        var paging = BuildPagingButtons();
        // The paging buttons bind against the table itself, not whatever context the panel
        // inherits.
        paging.DataContext = table;
        panel.Children.Add(paging);
        return panel;
    }

    private partial class DrilldownTemplates
    {
        // Items panel of the contact-pattern rows.
        public static object BuildPatternRowsPanel(IServiceProvider serviceProvider) => new StackPanel { Spacing = 4 };

        // One contact-pattern row: name and email on the left, counts on the right.
        public static object BuildPatternRow(IServiceProvider serviceProvider)
        {
            var row = new DockPanel();
            var counts = new TextBlock { FontSize = 11, Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            DockPanel.SetDock(counts, Dock.Right);
            counts.Bind(TextBlock.TextProperty, new Binding(nameof(ContactPatternRow.CountsText)));
            counts.Bind(TextBlock.ForegroundProperty, counts.GetResourceObservable("LanreraSystemSecondaryLabelBrush"));
            // The counts are added before the name stack, so they keep their full width while the
            // name ellipsizes.
            row.Children.Add(counts);
            var who = new StackPanel();
            var name = new TextBlock { FontSize = 11, FontWeight = FontWeight.Medium, TextTrimming = TextTrimming.CharacterEllipsis };
            name.Bind(TextBlock.TextProperty, new Binding(nameof(ContactPatternRow.NameText)));
            name.Bind(TextBlock.ForegroundProperty, name.GetResourceObservable("LanreraSystemLabelBrush"));
            who.Children.Add(name);
            var email = new TextBlock { FontSize = 10, TextTrimming = TextTrimming.CharacterEllipsis };
            email.Bind(TextBlock.TextProperty, new Binding(nameof(ContactPatternRow.EmailText)));
            // The email line collapses when empty, so a row with only a name is one line tall.
            email.Bind(Visual.IsVisibleProperty, new Binding(nameof(ContactPatternRow.EmailText)) { Converter = global::Avalonia.Data.Converters.StringConverters.IsNotNullOrEmpty });
            email.Bind(TextBlock.ForegroundProperty, email.GetResourceObservable("LanreraSystemSecondaryLabelBrush"));
            who.Children.Add(email);
            row.Children.Add(who);
            return row;
        }

        // One recipient of an AI item row; secondary (CC) recipients are grey.
        public static object BuildAiRecipientLine(IServiceProvider serviceProvider)
        {
            var line = new TextBlock { FontSize = 11, TextTrimming = TextTrimming.CharacterEllipsis };
            line.Bind(TextBlock.TextProperty, new Binding(nameof(AiRecipientLine.Text)));
            // Each DataContext change adds a new foreground binding. Primary recipients get the
            // label brush, all others the secondary brush.
            line.DataContextChanged += (_, _) =>
            {
                // A context that is not an AiRecipientLine keeps whatever foreground the line
                // already had.
                if (line.DataContext is AiRecipientLine r)
                    line.Bind(TextBlock.ForegroundProperty, line.GetResourceObservable(r.Primary ? "LanreraSystemLabelBrush" : "LanreraSystemSecondaryLabelBrush"));
            };
            return line;
        }
    }
}
