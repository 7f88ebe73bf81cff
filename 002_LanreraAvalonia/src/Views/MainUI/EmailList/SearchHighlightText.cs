/*
 * Attached Text and Keyword properties for a TextBlock that mark every keyword match with a yellow
 * background. Whenever either property changes, the block is rebuilt: plain Text when nothing
 * matches, otherwise a set of runs built from the spans that MailRowDisplay.HighlightSpans
 * returns.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Lanrera.Windows.ViewModels;

namespace Lanrera.Avalonia.Views.MainUI.EmailList;

public static class SearchHighlightText
{
    internal static readonly IBrush HighlightBrush = new ImmutableSolidColorBrush(Color.FromRgb(255, 255, 0));

    public static readonly AttachedProperty<string?> TextProperty =
        AvaloniaProperty.RegisterAttached<TextBlock, string?>("Text", typeof(SearchHighlightText));

    public static readonly AttachedProperty<string?> KeywordProperty =
        AvaloniaProperty.RegisterAttached<TextBlock, string?>("Keyword", typeof(SearchHighlightText));

    public static string? GetText(TextBlock t) => t.GetValue(TextProperty);
    public static void SetText(TextBlock t, string? v) => t.SetValue(TextProperty, v);
    public static string? GetKeyword(TextBlock t) => t.GetValue(KeywordProperty);
    public static void SetKeyword(TextBlock t, string? v) => t.SetValue(KeywordProperty, v);

#pragma warning disable S3963
    static SearchHighlightText()
    {
        // Both properties register handlers, so setting the text and the keyword in either order
        // produces the same result.
        TextProperty.Changed.AddClassHandler<TextBlock>((t, _) => Apply(t));
        KeywordProperty.Changed.AddClassHandler<TextBlock>((t, _) => Apply(t));
    }
#pragma warning restore S3963

    /// <summary>
    /// Rebuilds the block from the current pair. Example: with "hello world" and a span starting at
    /// 6 with length 5, it adds a plain run "hello " and a highlighted run "world"; the cursor then
    /// reaches the end of the text, so no tail run is added.
    /// </summary>
    private static void Apply(TextBlock t)
    {
        var text = GetText(t) ?? string.Empty;
        var ranges = MailRowDisplay.HighlightSpans(text, GetKeyword(t));
        if (ranges.Count == 0)
        {
            // Old highlight runs are cleared so they cannot linger once the keyword no longer
            // matches.
            if (t.Inlines is { Count: > 0 } inl)
                inl.Clear();
            t.Text = text;
            return;
        }

        var inlines = new InlineCollection();
        int cursor = 0;
        foreach (var span in ranges)
        {
            if (span.Start > cursor)
                inlines.Add(new Run(text[cursor..span.Start]));
            inlines.Add(new Run(text.Substring(span.Start, span.Length)) { Background = HighlightBrush });
            cursor = span.End;
        }
        if (cursor < text.Length)
            inlines.Add(new Run(text[cursor..]));

        // Text is cleared before Inlines is assigned, so the block shows only the runs just built.
        t.Text = null;
        t.Inlines = inlines;
    }
}
