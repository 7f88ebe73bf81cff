using System.Diagnostics.CodeAnalysis;
using System.Globalization;

namespace Lanrera.Windows.Utilities;

/// <summary>Cuts text to a length without breaking a character in two.</summary>
public static class TextClip
{
    /// <summary>
    /// The first <paramref name="maxChars"/> user-visible characters (text elements: an emoji or a
    /// letter with its marks counts once). Shorter text comes back unchanged; null stays null.
    /// </summary>
    [return: NotNullIfNotNull(nameof(s))]
    public static string? Prefix(this string? s, int maxChars)
    {
        if (s is null) return null;
        if (maxChars <= 0) return string.Empty;
        if (s.Length <= maxChars) return s;
        var e = StringInfo.GetTextElementEnumerator(s);
        int count = 0, end = 0;
        while (count < maxChars && e.MoveNext())
        {
            count++;
            end = e.ElementIndex + ((string)e.Current).Length;
        }
        return s.Substring(0, end);
    }

    /// <summary>
    /// At most <paramref name="maxUnits"/> UTF-16 code units, one fewer when the cut would split a
    /// surrogate pair. Null stays null.
    /// </summary>
    [return: NotNullIfNotNull(nameof(s))]
    public static string? PrefixUtf16(this string? s, int maxUnits)
    {
        if (s is null) return null;
        if (maxUnits <= 0) return string.Empty;
        if (s.Length <= maxUnits) return s;
        var end = maxUnits;
        if (char.IsHighSurrogate(s[end - 1])) end--;
        return s.Substring(0, end);
    }
}
