/*
 * Prepares one-letter Korean search queries. Normalize turns a conjoining initial consonant into
 * the matching compatibility letter. ChosungRange turns such a compatibility letter into the span
 * of precomposed Hangul syllables that begin with it. Both accept only one-character input, so the
 * output of Normalize can be passed straight to ChosungRange.
 */
using System.Collections.Generic;

namespace Lanrera.Windows.Manager.Contacts;

public static class KoreanSearch
{
    private static readonly Dictionary<int, int> JamoToCompat = new()
    {
        [0x1100] = 0x3131, [0x1101] = 0x3132, [0x1102] = 0x3134, [0x1103] = 0x3137, [0x1104] = 0x3138,
        [0x1105] = 0x3139, [0x1106] = 0x3141, [0x1107] = 0x3142, [0x1108] = 0x3143, [0x1109] = 0x3145,
        [0x110A] = 0x3146, [0x110B] = 0x3147, [0x110C] = 0x3148, [0x110D] = 0x3149, [0x110E] = 0x314A,
        [0x110F] = 0x314B, [0x1110] = 0x314C, [0x1111] = 0x314D, [0x1112] = 0x314E,
    };

    public static string Normalize(string query)
    {
        // A null query yields an empty string, and a query that is longer than one character or
        // has no mapping comes back unchanged.
        if (string.IsNullOrEmpty(query) || query.Length != 1)
        {
            return query ?? string.Empty;
        }

        var code = query[0];
        return JamoToCompat.TryGetValue(code, out var compat) ? char.ConvertFromUtf32(compat) : query;
    }

    private static readonly Dictionary<int, int> ChosungIndexMap = new()
    {
        [0x3131] = 0, [0x3132] = 1, [0x3134] = 2, [0x3137] = 3, [0x3138] = 4,
        [0x3139] = 5, [0x3141] = 6, [0x3142] = 7, [0x3143] = 8, [0x3145] = 9,
        [0x3146] = 10, [0x3147] = 11, [0x3148] = 12, [0x3149] = 13, [0x314A] = 14,
        [0x314B] = 15, [0x314C] = 16, [0x314D] = 17, [0x314E] = 18,
    };

    public static (string Low, string High)? ChosungRange(string query)
    {
        if (string.IsNullOrEmpty(query) || query.Length != 1)
        {
            return null;
        }

        // The index follows the Unicode order of the 19 initial consonants, so it fixes where that
        // consonant's syllable block starts.
        if (!ChosungIndexMap.TryGetValue(query[0], out var index))
        {
            return null;
        }

        // Each initial consonant owns 21 × 28 = 588 consecutive syllables starting at U+AC00. For
        // index 1, Low is U+AE4C and High is U+B098, which is the first syllable of the next
        // consonant's block.
        var low = 0xAC00 + index * 21 * 28;
        var high = low + 588;
        return (char.ConvertFromUtf32(low), char.ConvertFromUtf32(high));
    }
}
