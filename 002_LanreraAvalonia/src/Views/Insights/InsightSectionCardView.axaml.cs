using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using Lanrera.Windows.Views.Insights;

namespace Lanrera.Avalonia.Views.Insights;

/// <summary>
/// Section card view: renders the view model's AiComment as lightweight
/// markdown into the AiCommentHost content control.
/// </summary>
public partial class InsightSectionCardView : UserControl
{
    /// <summary>
    /// Hosting surface for the comment. Cached at construction; re-resolved lazily
    /// so a missing element at construction time cannot leave it null for good.
    /// </summary>
    private ContentControl _host;

    /// <summary>The VM whose AiComment this view's comment renderer listens to.</summary>
    private InsightSectionCardViewModel _hooked;

    /// <summary>Theme variant the current blocks were built for.</summary>
    private ThemeVariant _builtFor;

    public InsightSectionCardView()
    {
        InitializeComponent();
        // The card (title, accent line, blocks, AI comment panel) is built in code; it names
        // "AiCommentHost" in its own name scope.
        BuildLayout();
        _host = this.FindControl<ContentControl>("AiCommentHost");
        // Rebuild the VM's blocks when the theme variant changes so theme colors follow.
        ActualThemeVariantChanged += OnThemeVariantChanged;
    }

    private void OnThemeVariantChanged(object sender, EventArgs e)
    {
        // Guard against repeated notifications for the variant the current blocks were already
        // built for, so a rebuild happens only on a real light/dark switch.
        if (Equals(_builtFor, ActualThemeVariant))
        {
            return;
        }
        _builtFor = ActualThemeVariant;
        (DataContext as InsightSectionCardViewModel)?.RebuildBlocks();
    }

    /// <summary>
    /// Re-hooks the card VM's PropertyChanged and renders its current AiComment
    /// (or clears the host when there is no card VM).
    /// </summary>
    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        // Detach from the previous view model first, otherwise its AiComment changes would keep
        // rendering into this card after it has been rebound.
        if (this._hooked != null)
        {
            this._hooked.PropertyChanged -= this.OnVmPropertyChanged;
        }
        this._hooked = this.DataContext as InsightSectionCardViewModel;
        // Record the variant at bind time so a later theme event carrying the same variant does
        // not trigger a redundant rebuild.
        this._builtFor = this.ActualThemeVariant;
        if (this._hooked != null)
        {
            this._hooked.PropertyChanged += this.OnVmPropertyChanged;
            this.RenderAiComment(this._hooked.AiComment);
        }
        else
        {
            this.RenderAiComment(null);
        }
    }

    private void OnVmPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(InsightSectionCardViewModel.AiComment))
        {
            return;
        }
        var vm = sender as InsightSectionCardViewModel;
        if (Dispatcher.UIThread.CheckAccess())
        {
            this.RenderAiComment(vm?.AiComment);
        }
        else
        {
            // The property may change off the UI thread — hop to it here.
            Dispatcher.UIThread.Post(() => this.RenderAiComment(vm?.AiComment));
        }
    }

    private void RenderAiComment(string raw)
    {
        if (this._host == null)
        {
            this._host = this.FindControl<ContentControl>("AiCommentHost");
        }
        if (this._host == null)
        {
            return; // no host to fill
        }
        if (string.IsNullOrWhiteSpace(raw))
        {
            this._host.Content = null; // nothing visible
            return;
        }

        var panel = new StackPanel();
        // Replace "\r\n" before a lone "\r"; the other order would turn each CRLF into two breaks
        // and add blank spacers. "a\r\nb" becomes ["a", "b"].
        foreach (var line in raw.Replace("\r\n", "\n").Replace("\r", "\n").Split('\n'))
        {
            panel.Children.Add(RenderCommentLine(line));
        }
        this._host.Content = panel;
    }

    /// <summary>
    /// One comment line: blank spacer, "## " / "### " heading, "---" rule,
    /// "- " / "• " bullet, or a plain paragraph.
    /// </summary>
    private static Control RenderCommentLine(string line)
    {
        // Markers are matched on the trimmed line, so indented bullets and headings still match. A
        // bare "##" with no trailing space falls through to a paragraph.
        var trimmed = line.Trim();
        if (trimmed.Length == 0)
        {
            return new Border { Height = 6 };
        }

        if (trimmed.StartsWith("## ", StringComparison.Ordinal))
        {
            return CommentHeading(trimmed.Substring(3), 13, FontWeight.Bold);
        }

        if (trimmed.StartsWith("### ", StringComparison.Ordinal))
        {
            return CommentHeading(trimmed.Substring(4), 12, FontWeight.SemiBold);
        }

        // Only an exact "---" is a rule. "--- x" does not start with "- " either, so it renders as
        // a paragraph.
        if (trimmed == "---")
        {
            return new Separator { Margin = new Thickness(0, 4, 0, 4), Background = ThemeBrush("LanreraBorderBrush") };
        }

        if (trimmed.StartsWith("- ", StringComparison.Ordinal) || trimmed.StartsWith("• ", StringComparison.Ordinal))
        {
            // Both markers are two characters long, so cutting two characters strips the marker
            // and its space.
            return CommentBullet(trimmed.Substring(2));
        }

        return CommentParagraph(trimmed);
    }

    private static TextBlock CommentHeading(string text, double size, FontWeight weight)
    {
        return new Lanrera.Avalonia.Controls.KoreanTextBlock
        {
            Text = text,
            FontSize = size,
            FontWeight = weight,
            Foreground = ThemeBrush("LanreraTextBrush"),
            Margin = new Thickness(0, 6, 0, 2),
            TextWrapping = TextWrapping.Wrap,
        };
    }

    private static Control CommentBullet(string content)
    {
        var dock = new DockPanel { Margin = new Thickness(4, 0, 0, 0) };
        var marker = new TextBlock
        {
            Text = "•",
            FontSize = 12,
            Foreground = ThemeBrush("LanreraTextSecondaryBrush"),
            Margin = new Thickness(0, 1, 6, 0),
            VerticalAlignment = VerticalAlignment.Top,
        };
        // The marker is docked left and the paragraph fills the remaining width, so wrapped bullet
        // text stays indented past the marker.
        DockPanel.SetDock(marker, Dock.Left);
        dock.Children.Add(marker);
        dock.Children.Add(CommentParagraph(content));
        return dock;
    }

    /// <summary>
    /// One comment prose paragraph in the regular text brush, built from the
    /// parsed inline runs.
    /// </summary>
    private static TextBlock CommentParagraph(string text)
    {
        var tb = new Lanrera.Avalonia.Controls.KoreanTextBlock
        {
            FontSize = 12,
            Foreground = ThemeBrush("LanreraTextBrush"),
            LineHeight = 17,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 1, 0, 1),
        };
        foreach (var inline in ParseCommentInlines(text))
        {
            tb.Inlines?.Add(inline);
        }
        return tb;
    }

    /// <summary>
    /// The comment's small local inline span parser. Only ** (bold) and backtick
    /// (monospace) spans are recognized; unmatched markers stay as plain text.
    /// </summary>
    private static IEnumerable<global::Avalonia.Controls.Documents.Inline> ParseCommentInlines(string text)
    {
        var result = new List<global::Avalonia.Controls.Documents.Inline>();
        var buffer = new System.Text.StringBuilder();
        void FlushBuffer()
        {
            if (buffer.Length > 0)
            {
                result.Add(new global::Avalonia.Controls.Documents.Run(buffer.ToString()));
                buffer.Clear();
            }
        }

        int i = 0;
        while (i < text.Length)
        {
            if (i + 1 < text.Length && text[i] == '*' && text[i + 1] == '*')
            {
                // Searching from i + 2 makes the result either -1 (unmatched) or greater than
                // zero. An unmatched "**" falls through and is copied one character at a time. "a
                // **b** c" yields "a ", a bold "b", then " c".
                int close = text.IndexOf("**", i + 2, StringComparison.Ordinal);
                if (close > 0)
                {
                    FlushBuffer();
                    // Adjacent markers such as "****" produce an empty bold run.
                    result.Add(new global::Avalonia.Controls.Documents.Run(text.Substring(i + 2, close - (i + 2)))
                    {
                        FontWeight = FontWeight.Bold,
                    });
                    i = close + 2;
                    continue;
                }
            }

            if (text[i] == '`')
            {
                // With no closing backtick, the backtick and everything after it stay plain text.
                int close = text.IndexOf('`', i + 1);
                if (close > 0)
                {
                    FlushBuffer();
                    result.Add(new global::Avalonia.Controls.Documents.Run(text.Substring(i + 1, close - (i + 1)))
                    {
                        // Fall back to the app's mono font when the theme does not define the key.
                        FontFamily = ThemeFont("LanreraFontMonoFamily") ?? Lanrera.Avalonia.Theme.AppFonts.Mono,
                    });
                    i = close + 1;
                    continue;
                }
            }

            buffer.Append(text[i]);
            i++;
        }

        FlushBuffer();
        if (result.Count == 0)
        {
            // never emit a zero-inline TextBlock
            result.Add(new global::Avalonia.Controls.Documents.Run(text));
        }
        return result;
    }

    /// <summary>Current-theme brush for a key, or gray when not found.</summary>
    private static IBrush ThemeBrush(string key)
    {
        var app = global::Avalonia.Application.Current;
        // The brush is resolved once, when the control is built, so already-built controls keep
        // their colors until they are rebuilt.
        if (app != null && app.TryGetResource(key, app.ActualThemeVariant, out var value) && value is IBrush brush)
        {
            return brush;
        }
        // Gray keeps text visible when a key is missing or no application exists.
        return Brushes.Gray;
    }

    private static FontFamily ThemeFont(string key)
    {
        var app = global::Avalonia.Application.Current;
        if (app != null && app.TryGetResource(key, app.ActualThemeVariant, out var value)
            && value is FontFamily font)
        {
            return font;
        }
        return null;
    }
}
