using System.Text;

namespace Lanrera.Avalonia.Controls;

/// <summary>
/// Keeps Korean words whole on wrap: a WORD JOINER (U+2060) between the letters of a word that holds
/// Hangul, and the positions where a word cut by the line end is pushed to the next line instead.
/// </summary>
public static class KoreanLineBreak
{
    private const char WordJoiner = '\u2060';

    /// <summary>The text with a word joiner between each pair of letters of a Hangul word; the same instance when nothing changes.</summary>
    public static string KeepAll(string text)
    {
        if (string.IsNullOrEmpty(text))
            return text;

        StringBuilder? builder = null;
        for (int i = 1; i < text.Length; i++)
        {
            if (Joins(text[i - 1], text[i]))
            {
                builder ??= new StringBuilder(text, 0, i, text.Length + 16);
                builder.Append(WordJoiner);
            }
            builder?.Append(text[i]);
        }

        return builder?.ToString() ?? text;
    }

    /// <summary>
    /// KeepAll over text split into pieces (null for a piece that is not text); a word running across two
    /// neighbouring pieces is joined at the start of the later one. Null when no piece changes; otherwise
    /// unchanged pieces are the same instances.
    /// </summary>
    public static string?[]? KeepAllPieces(string?[] pieces)
    {
        string?[]? changed = null;
        for (int i = 0; i < pieces.Length; i++)
        {
            if (pieces[i] is not { Length: > 0 } piece)
                continue;

            string kept = KeepAll(piece);
            if (i > 0 && pieces[i - 1] is { Length: > 0 } before && Joins(before[^1], piece[0]))
                kept = WordJoiner + kept;

            if (!ReferenceEquals(kept, piece))
            {
                changed ??= (string?[])pieces.Clone();
                changed[i] = kept;
            }
        }

        return changed;
    }

    /// <summary>
    /// Positions (ascending) where a line ends inside a word: the start of that word, so that a break
    /// placed there moves the whole word to the next line. A word is pushed only when the next line
    /// can take it within the widest line's width.
    /// </summary>
    public static int[] PushOutAt(string body,
        (int Start, int Length, int NewLine)[] spans,
        Func<string, int> lastBreak,
        Func<int, int, double> width)
    {
        if (spans.Length < 2)
            return [];

        double widest = 0;
        foreach (var span in spans)
            widest = Math.Max(widest, width(span.Start, ContentEnd(span)));

        List<int> at = new();
        for (int i = 0; i < spans.Length - 1; i++)
        {
            var line = spans[i];
            // A hard line end is the text's own break.
            if (line.NewLine > 0)
                continue;

            int end = ContentEnd(line);
            if (end <= line.Start || end >= body.Length)
                continue;

            // With the next character added, a break opportunity at the line end means the line
            // ended between words.
            int found = lastBreak(body.Substring(line.Start, end - line.Start + 1));
            if (found == end - line.Start || found <= 0)
                continue;

            int start = line.Start + found;
            var next = spans[i + 1];
            double moved = width(start, end) + width(next.Start, ContentEnd(next));
            if (moved <= widest)
                at.Add(start);
        }

        return [.. at];
    }

    /// <summary>The run holding a text position and the offset in it; run -1 when the position lies outside the runs.</summary>
    public static (int Run, int Offset) Locate(int[] lengths, int position)
    {
        if (position < 0)
            return (-1, 0);

        int passed = 0;
        for (int i = 0; i < lengths.Length; i++)
        {
            if (position < passed + lengths[i])
                return (i, position - passed);
            passed += lengths[i];
        }

        return (-1, 0);
    }

    /// <summary>
    /// How many characters of the tail fit beside the ellipsis within the width (0 when none does);
    /// never cuts a surrogate pair and drops spaces and joiners left before the ellipsis.
    /// </summary>
    public static int TailCut(string tail, Func<int, double> distance, double ellipsisWidth, double width)
    {
        int cut = 0;
        for (int k = tail.Length; k > 0; k--)
        {
            if (k < tail.Length && char.IsLowSurrogate(tail[k]))
                continue;
            if (distance(k) + ellipsisWidth <= width)
            {
                cut = k;
                break;
            }
        }

        while (cut > 0 && (char.IsWhiteSpace(tail[cut - 1]) || tail[cut - 1] == WordJoiner))
            cut--;
        return cut;
    }

    private static int ContentEnd((int Start, int Length, int NewLine) span) => span.Start + span.Length - span.NewLine;

    private static bool Joins(char a, char b)
        => (IsHangul(a) || IsHangul(b)) && char.IsLetterOrDigit(a) && char.IsLetterOrDigit(b);

    private static bool IsHangul(char c)
        => c is >= '\uAC00' and <= '\uD7A3'
            or >= '\u1100' and <= '\u11FF'
            or >= '\u3130' and <= '\u318F'
            or >= '\uA960' and <= '\uA97F'
            or >= '\uD7B0' and <= '\uD7FF';
}
