/*
 * Turns mail dates into either a chosen DateTime or a `yyyy-MM-dd` day string. Resolve takes the
 * envelope date, then the internal date, whichever first falls between 1990-01-01 and one hour
 * past now; otherwise it takes the fallback or the current UTC time. IsoDay(string) tries strict
 * ISO formats, then a wider pattern list, then a regex scan, and sends each successful parse
 * through IsoDay(DateTime). The remaining helpers parse and classify date arguments, and the
 * format arrays are the only shared state.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Lanrera.Windows.Imap;

/// Owns tiered date resolution: Envelope → INTERNALDATE → caller fallback,
/// plus raw date-string normalization to `yyyy-MM-dd`.
public static class DateNormalizeTool
{
    /// <summary>
    /// These are tried first, through DateTimeOffset, so a trailing Z or numeric offset is
    /// honoured; FFFFFFF accepts zero to seven fraction digits.
    /// </summary>
    private static readonly string[] IsoFormats =
    {
        @"yyyy-MM-dd'T'HH:mm:ss'Z'",
        @"yyyy-MM-dd'T'HH:mm:sszzz",
        @"yyyy-MM-dd'T'HH:mm:ss.FFFFFFF'Z'",
        @"yyyy-MM-dd'T'HH:mm:ss.FFFFFFFzzz",
    };

    /// <summary>
    /// This is the second tier: AssumeUniversal reads zone-less patterns as UTC, and the first
    /// pattern that matches wins.
    /// </summary>
    private static readonly string[] Patterns =
    {
        @"ddd, d MMM yyyy HH:mm:ss 'GMT'",
        @"ddd, d MMM yyyy HH:mm:ss zzz",
        @"yyyy'-'MM'-'dd'T'HH:mm:ss",
        @"yyyy'-'MM'-'dd HH:mm:ss",
        @"yyyy'-'MM'-'dd",
        @"yyyy'.'MM'.'dd",
        @"yyyy'/'MM'/'dd",
        @"yyyy'년' M'월' d'일'",
        @"MMM d, yyyy",
        @"MMMM d, yyyy",
        @"d MMM yyyy",
    };

    public static DateTime? Resolve(DateTime? envelopeDate, DateTime? internalDate, DateTime? fallback)
    {
        var now = DateTime.UtcNow;
        // The one-hour allowance lets clocks that run slightly ahead pass; later values are
        // rejected as implausible.
        var horizon = now.AddHours(1);

        if (envelopeDate is { } eDate && eDate >= new DateTime(1990, 1, 1) && eDate <= horizon)
        {
            return eDate;
        }

        if (internalDate is { } iDate && iDate >= new DateTime(1990, 1, 1) && iDate <= horizon)
        {
            return iDate;
        }

        // Because the current time replaces a null fallback, this method never returns null even
        // though its type allows it.
        return fallback ?? DateTime.UtcNow;
    }

    // Returns ISO `yyyy-MM-dd` or null. Uses
    // CultureInfo.InvariantCulture so weekday/month tokens parse regardless
    // of thread culture (RFC 2822 requires English names).
    public static string? IsoDay(string? raw)
    {
        var trimmed = raw?.Trim();
        if (string.IsNullOrEmpty(trimmed))
        {
            return null;
        }

        foreach (var fmt in IsoFormats)
        {
            if (DateTimeOffset.TryParseExact(
                    trimmed,
                    fmt,
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                    out var dto))
            {
                // A value at 23:30 with offset -02:00 becomes 01:30 UTC, so the reported day moves
                // one day forward.
                return IsoDay(dto.UtcDateTime);
            }
        }

        foreach (var fmt in Patterns)
        {
            if (DateTime.TryParseExact(
                    trimmed,
                    fmt,
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                    out var date))
            {
                return IsoDay(date);
            }
        }

        // Korean/other: regex for yyyy-MM-dd
        return RegexYmd(trimmed);
    }

    public static string IsoDay(DateTime date)
    {
        // Only Local values are shifted; Utc and Unspecified values are formatted as they stand.
        var u = date.Kind == DateTimeKind.Local ? date.ToUniversalTime() : date;
        return u.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    }

    // Extracts the first `yyyy-MM-dd` (with `-`/`.`/`/`/`년`/`월` separator variants)
    // substring.
    public static string? RegexYmd(string s)
    {
        if (string.IsNullOrEmpty(s))
        {
            return null;
        }

        // .NET rejects unknown escapes like \월; enumerate variants explicitly.
        var m = Regex.Match(s, @"(\d{4})\s*[-./년]\s*(\d{1,2})\s*[-./월]\s*(\d{1,2})");
        if (!m.Success || m.Groups.Count < 4)
        {
            return null;
        }

        if (!int.TryParse(m.Groups[1].Value, out int y) ||
            !int.TryParse(m.Groups[2].Value, out int mo) ||
            !int.TryParse(m.Groups[3].Value, out int d))
        {
            return null;
        }

        // Only the basic ranges are checked, so a match like 2000.3.5 is padded to 2000-03-05.
        if (mo is < 1 or > 12 || d is < 1 or > 31)
        {
            return null;
        }

        return $"{y:D4}-{mo:D2}-{d:D2}";
    }

    // Parses a date argument. Empty / unparseable → null.
    public static DateTime? ParseIsoArgument(string? s)
    {
        if (string.IsNullOrWhiteSpace(s))
        {
            return null;
        }

        // Strings carrying Z or an offset come back in UTC, while strings without a zone keep an
        // Unspecified kind.
        if (!DateTime.TryParse(
                s.Trim(),
                CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal,
                out var v))
        {
            return null;
        }

        return v;
    }

    // Kind.Utc stays as is; Local and Unspecified are treated as local time
    // and converted to UTC.
    public static DateTime ToUtcAssumingLocal(DateTime d)
    {
        // An Unspecified value is first relabelled Local; for example, 09:00 on a UTC+9 machine
        // becomes 00:00 UTC.
        return d.Kind switch
        {
            DateTimeKind.Utc => d,
            DateTimeKind.Local => d.ToUniversalTime(),
            _ => DateTime.SpecifyKind(d, DateTimeKind.Local).ToUniversalTime(),
        };
    }

    // Date-only (`yyyy-MM-dd`, no 'T').
    public static bool IsDateOnlyArgument(string? s)
    {
        // Exact parsing rejects any time part, so a value such as `2000-03-05T10:00` returns
        // false.
        return !string.IsNullOrWhiteSpace(s)
               && DateTime.TryParseExact(
                   s.Trim(),
                   "yyyy-MM-dd",
                   CultureInfo.InvariantCulture,
                   DateTimeStyles.None,
                   out _);
    }
}
