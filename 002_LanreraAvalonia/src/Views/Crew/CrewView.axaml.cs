/*
 * Shows the crew page and turns the selected document's Markdown text into a tree of Avalonia
 * controls built in code. The view subscribes to its view model's PropertyChanged when the
 * DataContext changes or the control loads, and drops that subscription on unload, always
 * unhooking before hooking again. When SelectedDocument changes, the Markdown host is rebuilt from
 * scratch, then the host and the selected list row's first button are faded in. Rendering splits
 * the text into lines, classifies each trimmed line by its prefix, and passes paragraph text to an
 * inline parser for bold and code runs. Brushes and the mono font come from theme resources, with
 * fixed fallbacks.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.VisualTree;
using Lanrera.Avalonia.Theme;
using Lanrera.Windows.Views.Crew;

namespace Lanrera.Avalonia.Views.Crew;

/// <summary>
/// Crew page. Renders the selected document's Markdown natively with a
/// small block parser.
/// </summary>
public partial class CrewView : UserControl
{
    /// <summary>
    /// The model currently subscribed to; Unhook depends on this still holding the previous model,
    /// which is why it is reassigned only after Unhook runs.
    /// </summary>
    private CrewViewModel? _vm;
    /// <summary>
    /// Looked up once here, but rendering and fading retry the lookup while it is still null.
    /// </summary>
    private ContentControl? _markdownHost;

    private static readonly Color CrewOrange = Color.FromRgb(255, 166, 64);

    public CrewView()
    {
        InitializeComponent(true);
        _markdownHost = this.FindControl<ContentControl>("MarkdownHost");

        DataContextChanged += OnDataContextChanged;
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;

        // Renders immediately so the host matches whatever DataContext is present, or is cleared
        // when there is none, without waiting for an event.
        OnDataContextChanged(this, System.EventArgs.Empty);
    }

    /// <summary>
    /// Re-running the data-context logic re-subscribes after an earlier Unloaded removed the
    /// handler, so a view that is detached and reattached keeps updating.
    /// </summary>
    private void OnLoaded(object? sender, RoutedEventArgs e)
        => OnDataContextChanged(this, System.EventArgs.Empty);

    private void OnUnloaded(object? sender, RoutedEventArgs e) => Unhook();

    private void OnDataContextChanged(object? sender, System.EventArgs e)
    {
        Unhook();
        // A DataContext of any other type is treated like null: the host is cleared and nothing is
        // subscribed.
        _vm = DataContext as CrewViewModel;
        if (_vm is null)
        {
            RenderMarkdown(null);
            return;
        }
        _vm.PropertyChanged += OnVmPropertyChanged;
        RenderMarkdown(_vm.SelectedDocument?.Content);
    }

    private void Unhook()
    {
        if (_vm is not null) _vm.PropertyChanged -= OnVmPropertyChanged;
    }

    private void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Other notifications are ignored. The first render from OnDataContextChanged has no fade;
        // only later selection changes animate.
        if (e.PropertyName != nameof(CrewViewModel.SelectedDocument)) return;
        RenderMarkdown(_vm?.SelectedDocument?.Content);
        FadeInMarkdown();
        FadeInSelectedRow();
    }

    private void FadeInMarkdown()
    {
        if (_markdownHost is null) _markdownHost = this.FindControl<ContentControl>("MarkdownHost");
        if (_markdownHost is null) return;
        _ = FadeAsync(_markdownHost, 0, 1);
    }

    private void FadeInSelectedRow()
    {
        var doc = _vm?.SelectedDocument;
        if (doc is null) return;
        // Gives null when the list has no container for the item, in which case no fade runs.
        var container = DocListItems.ContainerFromItem(doc);
        // The first Button in the row's visual tree is the one faded; it starts at 0.4 rather than
        // 0, so it brightens instead of reappearing from nothing.
        var pin = container?.GetVisualDescendants().OfType<Button>().FirstOrDefault();
        if (pin is null) return;
        _ = FadeAsync(pin, 0.4, 1);
    }

    /// <summary>
    /// Animates opacity from one value to another over 150 ms with a cubic ease; FillMode.Forward
    /// keeps the end value once the animation finishes. Callers discard the returned task.
    /// </summary>
    private static Task FadeAsync(Visual target, double from, double to)
    {
        var anim = new Animation
        {
            Duration = System.TimeSpan.FromMilliseconds(150),
            Easing = new CubicEaseInOut(),
            FillMode = FillMode.Forward,
        };
        anim.Children.Add(new KeyFrame { Cue = new Cue(0), Setters = { new global::Avalonia.Styling.Setter(Visual.OpacityProperty, from) } });
        anim.Children.Add(new KeyFrame { Cue = new Cue(1), Setters = { new global::Avalonia.Styling.Setter(Visual.OpacityProperty, to) } });
        return anim.RunAsync(target);
    }

    // MARK: - Markdown rendering ---------------------------------------------

    /// <summary>
    /// Line-based Markdown: `##`/`###` headings, `- ` bullets, `|` table
    /// rows, `---` rules, `> ` blockquotes, and inline `**bold**` / `` `code` ``.
    /// </summary>
    private void RenderMarkdown(string? raw)
    {
        if (_markdownHost is null) _markdownHost = this.FindControl<ContentControl>("MarkdownHost");
        if (_markdownHost is null) return;
        if (string.IsNullOrEmpty(raw))
        {
            _markdownHost.Content = null;
            return;
        }

        var panel = new StackPanel();
        // CRLF is replaced before lone CR; in the other order "a\r\nb" would become "a\n\nb" and
        // gain an extra blank gap. Each line, blank ones included, yields exactly one control.
        foreach (var line in raw.Replace("\r\n", "\n").Replace("\r", "\n").Split('\n'))
        {
            panel.Children.Add(RenderLine(line));
        }
        _markdownHost.Content = panel;
    }

    /// <summary>
    /// Classifies the trimmed line and the first matching rule wins. "####" headings and a single
    /// "#" match neither heading check, because the character after the hashes is not a space, so
    /// they become paragraphs.
    /// </summary>
    private Control RenderLine(string line)
    {
        var trimmed = line.Trim();

        if (trimmed.Length == 0)
        {
            // Blank line — a fixed gap between paragraphs.
            return new Border { Height = 8 };
        }
        if (trimmed.StartsWith("## ", System.StringComparison.Ordinal))
        {
            return Heading(trimmed[3..], 18, FontWeight.Bold, top: 12, bottom: 4);
        }
        if (trimmed.StartsWith("### ", System.StringComparison.Ordinal))
        {
            return Heading(trimmed[4..], 15, FontWeight.SemiBold, top: 8, bottom: 2);
        }
        // Only exactly three dashes form a rule; "----" falls through to a paragraph.
        if (trimmed == "---")
        {
            return new Border
            {
                Height = 1,
                Margin = new Thickness(0, 6, 0, 6),
                Background = ThemeBrush("LanreraBorderBrush"),
            };
        }
        if (trimmed.StartsWith("- ", System.StringComparison.Ordinal))
        {
            return BulletRow(trimmed[2..]);
        }
        if (trimmed.StartsWith("> ", System.StringComparison.Ordinal))
        {
            return Quote(trimmed[2..]);
        }
        // Only the fence line itself is dropped; lines between fences still go through the usual
        // rules.
        if (trimmed.StartsWith("```", System.StringComparison.Ordinal))
        {
            // Code fence boundary — swallow it.
            return new Border { Height = 0 };
        }
        // A lone "|" also matches, giving a grid with no columns.
        if (trimmed.StartsWith("|", System.StringComparison.Ordinal) &&
            trimmed.EndsWith("|", System.StringComparison.Ordinal))
        {
            return TableRow(trimmed);
        }

        // Because the line was trimmed, leading indentation is lost.
        return InlineParagraph(trimmed);
    }

    /// <summary>
    /// Sets plain Text, so inline markers such as "**" in a heading show literally.
    /// </summary>
    private TextBlock Heading(string text, double size, FontWeight weight, double top, double bottom) => new()
    {
        Text = text,
        FontSize = size,
        FontWeight = weight,
        Foreground = ThemeBrush("LanreraTextBrush"),
        Margin = new Thickness(0, top, 0, bottom),
        TextWrapping = TextWrapping.Wrap,
    };

    private Control BulletRow(string content)
    {
        // The dot is docked left and the paragraph, added last, fills the remaining width, so
        // wrapped lines stay to the right of the bullet.
        var row = new DockPanel
        {
            Margin = new Thickness(4, 0, 0, 0),
        };
        var dot = new TextBlock
        {
            Text = "•",
            FontSize = 12,
            Margin = new Thickness(0, 1, 6, 0),
            Foreground = ThemeBrush("LanreraTextSecondaryBrush"),
            VerticalAlignment = VerticalAlignment.Top,
        };
        DockPanel.SetDock(dot, Dock.Left);
        row.Children.Add(dot);
        row.Children.Add(InlineParagraph(content));
        return row;
    }

    private Control TableRow(string line)
    {
        // "| a | b |" splits to "", " a ", " b ", "" and keeps "a" and "b". Empty middle cells are
        // dropped too, so "| a | | b |" gives two columns. Each row builds its own equal-width
        // grid, so columns line up only between rows with the same cell count.
        var cells = line.Split('|').Select(c => c.Trim()).Where(c => c.Length > 0).ToList();
        // A line of only `-` and `:` characters is the Markdown separator row
        // between the header and the body — substitute a hairline in the
        // border colour.
        if (cells.Count > 0 && cells.All(c => c.All(ch => ch == '-' || ch == ':')))
        {
            return new Border
            {
                Height = 1,
                Margin = new Thickness(0, 1, 0, 1),
                Background = ThemeBrush("LanreraBorderBrush"),
            };
        }

        var grid = new Grid
        {
            Background = new SolidColorBrush(Color.FromArgb(8, 255, 255, 255), 1),
            Margin = new Thickness(0, 1, 0, 1),
        };
        for (var i = 0; i < cells.Count; i++)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        }
        for (var i = 0; i < cells.Count; i++)
        {
            var cell = new TextBlock
            {
                Text = cells[i],
                FontSize = 12,
                FontWeight = FontWeight.Medium,
                Margin = new Thickness(8, 4, 8, 4),
                Foreground = ThemeBrush("LanreraTextBrush"),
                TextWrapping = TextWrapping.Wrap,
            };
            Grid.SetColumn(cell, i);
            grid.Children.Add(cell);
        }
        return grid;
    }

    private TextBlock InlineParagraph(string text)
    {
        var tb = new TextBlock
        {
            FontSize = 13,
            Foreground = ThemeBrush("LanreraTextBrush"),
            Margin = new Thickness(0, 1, 0, 1),
            TextWrapping = TextWrapping.Wrap,
            LineHeight = 19,
        };
        var inlines = new InlineCollection();
        // The mono family is resolved again for every paragraph, for the current theme variant.
        foreach (var inline in ParseInlines(text, MonoFamily()))
        {
            inlines.Add(inline);
        }
        tb.Inlines = inlines;
        return tb;
    }

    /// <summary>Resolves the `LanreraFontMonoFamily` resource, falling back to <see cref="AppFonts.Mono"/>.</summary>
    private FontFamily MonoFamily()
    {
        // Uses the active theme variant, so light and dark dictionaries can supply different
        // fonts.
        if (this.TryFindResource("LanreraFontMonoFamily", ActualThemeVariant, out var res) && res is FontFamily f)
        {
            return f;
        }
        return AppFonts.Mono;
    }

    /// <summary>
    /// Parses one line's inline Markdown — `**bold**` and `` `code` `` runs,
    /// otherwise literal text.
    /// </summary>
    private static System.Collections.Generic.IEnumerable<Inline> ParseInlines(string text, FontFamily mono)
    {
        var result = new System.Collections.Generic.List<Inline>();
        var i = 0;
        var buffer = new System.Text.StringBuilder();

        void FlushBuffer()
        {
            if (buffer.Length > 0)
            {
                result.Add(new Run(buffer.ToString()));
                buffer.Clear();
            }
        }

        while (i < text.Length)
        {
            // Bold: `**...**`.
            if (i + 1 < text.Length && text[i] == '*' && text[i + 1] == '*')
            {
                // The search starts after the opening pair so it cannot match itself. When there
                // is no closing pair, IndexOf returns -1 and the asterisk is kept as literal text.
                var close = text.IndexOf("**", i + 2, StringComparison.Ordinal);
                if (close > 0)
                {
                    FlushBuffer();
                    var inner = text.Substring(i + 2, close - (i + 2));
                    result.Add(new Run(inner) { FontWeight = FontWeight.Bold });
                    i = close + 2;
                    continue;
                }
            }
            // Inline code: `` `...` ``.
            if (text[i] == '`')
            {
                // An unmatched backtick fails the check below and is appended as a literal
                // character.
                var close = text.IndexOf('`', i + 1);
                if (close > 0)
                {
                    FlushBuffer();
                    var inner = text.Substring(i + 1, close - (i + 1));
                    result.Add(new Run(inner) { FontFamily = mono });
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
            // Nothing parsed — emit a single plain run so the TextBlock still
            // has content to measure.
            result.Add(new Run(text));
        }
        return result;
    }

    private IBrush ThemeBrush(string key)
    {
        // Brushes are resolved once when the controls are built; a missing key or a resource that
        // is not a brush gives gray.
        if (this.TryFindResource(key, ActualThemeVariant, out var res) && res is IBrush b) return b;
        return Brushes.Gray;
    }
}
