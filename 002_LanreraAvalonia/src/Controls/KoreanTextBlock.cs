using System.Reflection;
using System.Text;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.TextFormatting;
using Avalonia.Media.TextFormatting.Unicode;
using Avalonia.Utilities;

namespace Lanrera.Avalonia.Controls;

/// <summary>
/// A TextBlock that keeps Korean words whole when the text wraps.
/// </summary>
public class KoreanTextBlock : TextBlock
{
    private string? _keptFrom;
    private string? _kept;
    private IReadOnlyList<TextRun>? _runsFrom;
    private IReadOnlyList<TextRun>? _runsKept;
    private PushKey _pushKey;
    private bool _pushKnown;
    private double _pushNeedHeight;
    private double _pushAtHeight;
    private bool _pushComplete;
    private string? _pushText;
    private IReadOnlyList<TextRun>? _pushRuns;
    private TextRunCache? _pushCache;
    private object? _pushCacheFor;
    private PushKey _pushCacheKey;

    /// <summary>
    /// Start, length and newline length of each line of the layout.
    /// </summary>
    internal static (int Start, int Length, int NewLine)[] Spans(TextLayout layout)
    {
        IReadOnlyList<TextLine> lines = layout.TextLines;
        (int, int, int)[] spans = new (int, int, int)[lines.Count];
        for (int i = 0; i < lines.Count; i++)
            spans[i] = (lines[i].FirstTextSourceIndex, lines[i].Length, lines[i].NewLineLength);
        return spans;
    }

    /// Width of the text between two positions, measured on the line that holds the start.
    internal static double WidthIn(TextLayout layout, int start, int end)
    {
        foreach (TextLine line in layout.TextLines)
        {
            if (start >= line.FirstTextSourceIndex
                && start < line.FirstTextSourceIndex + Math.Max(line.Length, 1))
            {
                // Both distances come from the same line, so end must lie on that line for the
                // width to mean anything.
                return line.GetDistanceFromCharacterHit(new CharacterHit(end, 0))
                     - line.GetDistanceFromCharacterHit(new CharacterHit(start, 0));
            }
        }
        // A start beyond every line measures as zero width.
        return 0;
    }

    /// The style key is taken from
    /// TextBlock's, so a style or theme targeting TextBlock still applies.
    protected override Type StyleKeyOverride => typeof(TextBlock);

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);

        // Either one decides whether the text may wrap; redraw when it changes.
        if (change.Property == TextWrappingProperty || change.Property == MaxLinesProperty)
            InvalidateTextLayout();
    }

    /// <summary>
    /// Plain text and text given as runs each take their own path; text that
    /// cannot wrap uses the base layout.
    /// </summary>
    protected override TextLayout CreateTextLayout(string? text)
    {
        // Single-line uses the base's layout.
        if (TextWrapping == TextWrapping.NoWrap || MaxLines == 1)
            return base.CreateTextLayout(text);

        if (_textRuns is { } runs)
            return RunsLayout(runs, text!);

        return string.IsNullOrEmpty(text) ? base.CreateTextLayout(text!) : PlainLayout(text!);
    }

    /// <summary>
    /// Plain text: words kept whole, then breaks pushed out where a word would
    /// split, then the trimmed tail filled. The result is remembered per key.
    /// </summary>
    private TextLayout PlainLayout(string text)
    {
        // Compared by reference, so only the same string instance reuses the kept text; an equal
        // string from elsewhere recomputes it.
        if (!ReferenceEquals(_keptFrom, text))
        {
            _keptFrom = text;
            _kept = KoreanLineBreak.KeepAll(text);
        }

        string body = _kept!;
        PushKey key = Key(body);
        if (Known(key))
        {
            // A null payload means no breaks were kept, so the base layout of the kept body is
            // rebuilt.
            return _pushText is { } placed
                ? Make(new SimpleTextSource(placed, RunProps()))
                : base.CreateTextLayout(body);
        }

        TextLayout layout = base.CreateTextLayout(body);
        bool free = HeightFree(layout, body.Length);

        string? broken = null;

        if (CanPush(layout))
        {
            // The callback measures on the unbroken layout, so every position it reports refers to
            // body, not to the text with breaks inserted.
            int[] at = KoreanLineBreak.PushOutAt(body, Spans(layout), LastBreak,
                (a, b) => WidthIn(layout, a, b));

            if (at.Length > 0)
            {
                StringBuilder builder = new(body);
                // Inserting from the last position backwards keeps the earlier positions valid;
                // going forwards would shift each later index by one per inserted newline.
                for (int i = at.Length - 1; i >= 0; i--)
                    builder.Insert(at[i], '\n');
                broken = builder.ToString();
            }
        }

        TextLayout chosen = layout;
        if (broken is not null)
        {
            // Called before Make so a run cache filled for a different payload or style is
            // invalidated before the new layout reuses it.
            KeepOrResetCache(key, broken);
            TextLayout with = Make(new SimpleTextSource(broken, RunProps()));

            // Kept only when the line count stays and the text still ends where it did.
            if (SameShape(layout, with, broken.Length - body.Length))
            {
                // The natural layout is disposed only once the replacement is accepted; on
                // rejection the new one is disposed and the natural layout stays in use.
                layout.Dispose();
                chosen = with;
            }
            else
            {
                with.Dispose();
                broken = null;
            }
        }

        // Tail filling works on whichever text the chosen layout was built from, so its line
        // starts match.
        string placedText = broken ?? body;

        if (CanFillTail(chosen, placedText))
        {
            string? tail = TailFilled(placedText, chosen);
            if (tail is not null)
            {
                KeepOrResetCache(key, tail);
                TextLayout with = Make(new SimpleTextSource(tail, RunProps()));
                // Accepted only when no earlier line start moved, the whole filled text shows and
                // the last line is not collapsed again; otherwise the trimmed layout stays.
                if (TailOk(chosen, with, tail.Length))
                {
                    chosen.Dispose();
                    chosen = with;
                    // The filled text becomes the remembered payload, so a cache hit rebuilds the
                    // filled layout rather than the trimmed one.
                    broken = tail;
                }
                else
                {
                    with.Dispose();
                }
            }
        }

        // free records whether height can no longer change the result; Known then accepts any
        // height at least as tall as this layout instead of only the same height.
        Remember(key, chosen, free, broken, null);
        return chosen;
    }

    /// <summary>
    /// Text that came as runs: the same breaks placed between the runs. The
    /// payload remembered per key is the run list rather than a string.
    /// </summary>
    private TextLayout RunsLayout(IReadOnlyList<TextRun> runs, string text)
    {
        IReadOnlyList<TextRun> kept = RunsKept(runs);

        PushKey key = Key(runs);
        if (Known(key))
        {
            // Same rule as plain text: a null run list means the base layout of the kept runs.
            return _pushRuns is { } placed
                ? Make(new InlinesTextSource(placed, null))
                : BaseWith(kept, text);
        }

        TextLayout layout = BaseWith(kept, text);
        bool free = HeightFree(layout, TotalLength(kept));

        IReadOnlyList<TextRun>? arranged = null;

        if (CanPush(layout))
        {
            // Positions are computed on the flattened text, which has the same length as the runs,
            // so they can be mapped back onto runs.
            int[] at = KoreanLineBreak.PushOutAt(Flatten(kept), Spans(layout), LastBreak,
                (a, b) => WidthIn(layout, a, b));
            if (at.Length > 0)
                arranged = RunsWithBreaks(kept, at);
        }

        TextLayout chosen = layout;
        if (arranged is not null)
        {
            KeepOrResetCache(key, arranged);
            TextLayout with = Make(new InlinesTextSource(arranged, null));
            // TotalLength differences count the inserted break runs, one character each.
            if (SameShape(layout, with, TotalLength(arranged) - TotalLength(kept)))
            {
                layout.Dispose();
                chosen = with;
            }
            else
            {
                with.Dispose();
                arranged = null;
            }
        }

        Remember(key, chosen, free, null, arranged);
        return chosen;
    }

    private TextLayout BaseWith(IReadOnlyList<TextRun> kept, string text)
    {
        // The base builds from _textRuns, so the kept runs are swapped in for the call and the
        // caller's list is always restored, even when layout throws.
        IReadOnlyList<TextRun>? saved = _textRuns;
        _textRuns = kept;
        try { return base.CreateTextLayout(text); }
        finally { _textRuns = saved; }
    }

    /// <summary>
    /// The runs with every Korean word kept whole. Only text runs with
    /// properties take part; the result is cached for the same run list.
    /// </summary>
    private IReadOnlyList<TextRun> RunsKept(IReadOnlyList<TextRun> runs)
    {
        // Cached by reference to the run list; a new list instance recomputes even with equal
        // content.
        if (ReferenceEquals(_runsFrom, runs))
            return _runsKept!;

        // A null entry marks a run that is not text or has no properties; such runs are passed
        // through unchanged.
        string?[] field = new string?[runs.Count];
        for (int i = 0; i < runs.Count; i++)
            field[i] = runs[i] is TextCharacters characters && characters.Properties is not null
                ? characters.Text.ToString()
                : null;

        string?[]? changed = KoreanLineBreak.KeepAllPieces(field);
        IReadOnlyList<TextRun> kept = runs;
        if (changed is not null)
        {
            List<TextRun> pieces = new(runs.Count);
            for (int i = 0; i < runs.Count; i++)
                pieces.Add(changed[i] is { } held && !ReferenceEquals(held, field[i])
                    ? new TextCharacters(held, runs[i].Properties!)
                    : runs[i]);
            kept = pieces;
        }

        _runsFrom = runs;
        _runsKept = kept;
        return kept;
    }

    /// <summary>
    /// The runs as one text; a run that is not text stands as object
    /// replacement characters of its length.
    /// </summary>
    private static string Flatten(IReadOnlyList<TextRun> runs)
    {
        StringBuilder builder = new();
        foreach (TextRun run in runs)
        {
            if (run is TextCharacters characters)
                builder.Append(characters.Text.Span);
            else
                builder.Append('\uFFFC', run.Length);
        }

        return builder.ToString();
    }

    /// <summary>
    /// The run list with a line break at each position: a run bearing
    /// properties is cut there, any other run is kept whole and the break
    /// takes the block's own properties.
    /// </summary>
    private IReadOnlyList<TextRun> RunsWithBreaks(IReadOnlyList<TextRun> runs, int[] at)
    {
        int[] lengths = new int[runs.Count];
        for (int i = 0; i < runs.Count; i++)
            lengths[i] = runs[i].Length;

        List<(int Run, int Offset)> breaks = new(at.Length);
        foreach (int position in at)
        {
            (int run, int offset) = KoreanLineBreak.Locate(lengths, position);
            // A negative run means the position lies outside the runs, and that break is skipped.
            if (run >= 0)
                breaks.Add((run, offset));
        }

        List<TextRun> arranged = new(runs.Count + breaks.Count * 2);
        int cursor = 0;
        for (int i = 0; i < runs.Count; i++)
        {
            TextRun run = runs[i];
            int passed = 0;
            // Breaks are assumed ordered by position, so each run consumes its breaks in turn
            // through the shared cursor.
            while (cursor < breaks.Count && breaks[cursor].Run == i)
            {
                int offset = breaks[cursor].Offset;
                if (run is TextCharacters { Properties: { } properties })
                {
                    // An offset equal to passed yields no empty slice; only the newline is added.
                    if (offset > passed)
                        arranged.Add(new TextCharacters(
                            ((TextCharacters)run).Text.Slice(passed, offset - passed),
                            properties));
                    arranged.Add(new TextCharacters("\n", properties));
                }
                else
                {
                    // A run without properties cannot be cut, so it is emitted once before its
                    // first break when the break is not at its start.
                    if (passed == 0 && offset > 0)
                        arranged.Add(run);
                    arranged.Add(new TextCharacters("\n", RunProps()));
                }

                passed = offset;
                cursor++;
            }

            // passed still 0 means the run had no break, or only breaks at offset 0 left it
            // unemitted; either way it is added whole.
            if (passed == 0)
                arranged.Add(run);
            else if (run is TextCharacters { Properties: not null } rest
                     && passed < rest.Length)
                arranged.Add(new TextCharacters(rest.Text.Slice(passed), rest.Properties));
        }

        return arranged;
    }

    /// Breaks are pushed only into wrapped, unjustified, untrimmed layouts whose line spacing can be kept.
    private bool CanPush(TextLayout layout)
    {
        IReadOnlyList<TextLine> lines = layout.TextLines;
        if (lines.Count < 2 || TextAlignment == TextAlignment.Justify)
            return false;

        // A nonzero spacing that cannot be set on the paragraph would give re-made layouts
        // different line positions from the base, so no pushing happens.
        if (LineSpacing != 0 && s_lineSpacing is null)
            return false;

        // A collapsed last line means the text was trimmed; pushed breaks would change what is cut
        // off.
        return !lines[lines.Count - 1].HasCollapsed;
    }

    private static bool SameShape(TextLayout natural, TextLayout again, int added)
    {
        return again.TextLines.Count == natural.TextLines.Count && End(again) == End(natural) + added;
    }

    /// <summary>The whole text fits, or the line limit is reached.</summary>
    private bool HeightFree(TextLayout layout, int length)
    {
        // With MaxLines 0 there is no line limit, so only fitting the whole text counts.
        return End(layout) >= length || (MaxLines > 0 && layout.TextLines.Count >= MaxLines);
    }

    /// The tail is filled only for a wrapped, ellipsis-trimmed block cut off at its line limit.
    private bool CanFillTail(TextLayout layout, string text)
    {
        IReadOnlyList<TextLine> lines = layout.TextLines;
        return TextTrimming == TextTrimming.CharacterEllipsis && TextWrapping == TextWrapping.Wrap
            && MaxLines > 1 && lines.Count == MaxLines && End(layout) < text.Length
            && (LineSpacing == 0 || s_lineSpacing is not null);
    }

    /// <summary>
    /// The text up to the last line, followed by as much of the rest as fits
    /// beside an ellipsis, or null when nothing fits.
    /// </summary>
    private string? TailFilled(string text, TextLayout layout)
    {
        int start = layout.TextLines[layout.TextLines.Count - 1].FirstTextSourceIndex;
        // Start 0 means a single line with nothing before it to keep.
        if (start <= 0 || start >= text.Length)
            return null;

        double width = GetMaxSizeFromConstraint().Width;
        if (double.IsInfinity(width) || width <= 0)
            return null;

        int take = text.Length - start;
        if (LetterSpacing >= 0)
            take = Math.Min(take, (int)(width / Math.Max(FontSize * 0.2 + LetterSpacing, 0.5)) + 8);
        // Dropping a trailing high surrogate avoids cutting a pair in half.
        if (take < text.Length - start && take > 0 && char.IsHighSurrogate(text[start + take - 1]))
            take--;

        string tail = text.Substring(start, take);
        // A newline in the tail would start another line, so filling is given up.
        if (tail.IndexOfAny(LineEnds) >= 0)
            return null;

        GenericTextRunProperties runs = RunProps();
        GenericTextParagraphProperties paragraph = new(
            FlowDirection,
            TextAlignment.Left,
            true,
            false,
            runs,
            TextWrapping.NoWrap,
            LineHeight,
            0,
            LetterSpacing);

        using TextLayout measured = new(
            new SimpleTextSource(tail, runs), paragraph, null,
            double.PositiveInfinity, double.PositiveInfinity, 0, null);
        using TextLayout mark = new(
            new SimpleTextSource(Ellipsis, runs), paragraph, null,
            double.PositiveInfinity, double.PositiveInfinity, 0, null);

        TextLine line = measured.TextLines[0];
        int cut = KoreanLineBreak.TailCut(tail,
            k => line.GetDistanceFromCharacterHit(new CharacterHit(k, 0)),
            mark.WidthIncludingTrailingWhitespace, width);

        // Cut 0 means not even one character fits beside the ellipsis.
        return cut > 0
            ? string.Concat(text.AsSpan(0, start), tail.AsSpan(0, cut), Ellipsis.AsSpan())
            : null;
    }

    /// The filled layout keeps the line count and the line starts, holds the whole text and is not trimmed again.
    private static bool TailOk(TextLayout before, TextLayout again, int length)
    {
        IReadOnlyList<TextLine> first = before.TextLines;
        IReadOnlyList<TextLine> second = again.TextLines;
        if (first.Count != second.Count || End(again) < length || second[second.Count - 1].HasCollapsed)
            return false;

        for (int i = 0; i < first.Count - 1; i++)
        {
            if (first[i].FirstTextSourceIndex != second[i].FirstTextSourceIndex)
                return false;
        }

        return true;
    }

    private static int End(TextLayout layout)
    {
        TextLine last = layout.TextLines[layout.TextLines.Count - 1];
        return last.FirstTextSourceIndex + last.Length;
    }

    private static int TotalLength(IReadOnlyList<TextRun> runs)
    {
        int total = 0;
        foreach (TextRun run in runs)
            total += run.Length;
        return total;
    }

    private GenericTextRunProperties RunProps()
    {
        return new GenericTextRunProperties(
            new Typeface(FontFamily, FontStyle, FontWeight, FontStretch),
            FontSize,
            TextDecorations,
            Foreground,
            null,
            BaselineAlignment.Baseline,
            null,
            FontFeatures);
    }

    /// <summary>The run cache is dropped when the payload or anything but the width changes.</summary>
    private void KeepOrResetCache(in PushKey key, object payload)
    {
        // Width is zeroed because the run cache holds shaped runs, which a new width does not
        // change.
        PushKey cache = key with { MaxWidth = 0 };
        if (_pushCache is not null && Equals(_pushCacheFor, payload) && _pushCacheKey.Equals(cache))
            return;

        _pushCache?.Invalidate();
        _pushCacheFor = payload;
        _pushCacheKey = cache;
    }

    /// A layout of the given source with the block's own properties and constraint.
    private TextLayout Make(ITextSource source)
    {
        GenericTextRunProperties runs = RunProps();
        GenericTextParagraphProperties paragraph = new(
            FlowDirection,
            IsMeasureValid ? TextAlignment : TextAlignment.Left,
            true,
            false,
            runs,
            TextWrapping,
            LineHeight,
            0,
            LetterSpacing);

        if (LineSpacing != 0 && s_lineSpacing is not null)
            s_lineSpacing.SetValue(paragraph, LineSpacing);

        Size size = GetMaxSizeFromConstraint();
        return new TextLayout(
            source,
            paragraph,
            TextTrimming,
            size.Width,
            size.Height,
            MaxLines,
            _pushCache ??= new TextRunCache());
    }

    private PushKey Key(object source)
    {
        return new PushKey(
            source,
            GetMaxSizeFromConstraint().Width,
            FontFamily,
            FontStyle,
            FontWeight,
            FontStretch,
            FontSize,
            FontFeatures,
            Foreground,
            TextDecorations,
            LetterSpacing,
            LineHeight,
            LineSpacing,
            MaxLines,
            TextWrapping,
            TextTrimming,
            FlowDirection,
            TextAlignment == TextAlignment.Justify);
    }

    private bool Known(in PushKey key)
    {
        if (!_pushKnown || !_pushKey.Equals(key))
            return false;

        double height = GetMaxSizeFromConstraint().Height;
        // The 0.01 margin absorbs rounding between the stored layout height and the constraint.
        return _pushComplete ? height >= _pushNeedHeight - 0.01 : height == _pushAtHeight;
    }

    private void Remember(in PushKey key, TextLayout chosen, bool complete, string? text, IReadOnlyList<TextRun>? runs)
    {
        _pushKey = key;
        _pushKnown = true;
        _pushText = text;
        _pushRuns = runs;
        _pushNeedHeight = chosen.Height;
        _pushAtHeight = GetMaxSizeFromConstraint().Height;
        _pushComplete = complete;
    }

    /// <summary>
    /// The last line break opportunity inside the body, or -1 when there is none.
    /// </summary>
    internal static int LastBreak(string body)
    {
        int last = -1;

        LineBreakEnumerator enumerator = new(body.AsSpan());
        while (enumerator.MoveNext(out LineBreak lineBreak))
        {
            // A break at position 0 is not a place inside the body.
            if (lineBreak.PositionWrap <= 0)
                continue;
            // The break at the very end is excluded, so a body with one word gives -1.
            if (lineBreak.PositionWrap < body.Length)
                last = lineBreak.PositionWrap;
        }

        return last;
    }

    private readonly record struct PushKey(
        object? Source,
        double MaxWidth,
        FontFamily Family,
        FontStyle Style,
        FontWeight Weight,
        FontStretch Stretch,
        double Size,
        FontFeatureCollection? Features,
        IBrush? Foreground,
        TextDecorationCollection? Decorations,
        double LetterSpacing,
        double LineHeight,
        double LineSpacing,
        int MaxLines,
        TextWrapping Wrapping,
        TextTrimming? Trimming,
        FlowDirection Direction,
        bool Justify);

    private const string Ellipsis = "…";

    private static readonly char[] LineEnds = { '\n', '\r' };

    // Absent on versions without a settable LineSpacing; looked up once.
    private static readonly PropertyInfo? s_lineSpacing =
        typeof(TextParagraphProperties).GetProperty("LineSpacing",
            BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance) is { CanWrite: true } field
            ? field
            : null;
}
