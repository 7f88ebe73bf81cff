using System.Runtime.CompilerServices;
using System.Text;
using MimeKit;             // dotnet add package MimeKit

namespace Lanrera.Windows.Imap;
/// <summary>
/// Pull readable bodies out of raw RFC822 bytes, supporting the encodings
/// that show up in real-world legacy Korean mail:
///
///   - euc-kr / ks_c_5601   (legacy Korean MIME)
///   - cp949 / x-windows-949
///   - Latin-1 fallback     (genuinely ASCII bodies, IMAP bytes-as-Latin-1)
///   - UTF-8                (the rest of the world)
///
/// The code pages provider is registered at module load so that
/// ``Encoding.GetEncoding(charset)`` resolves the legacy Korean encodings.
/// <see cref="TryGetEncoding"/> maps a declared charset label to an encoding,
/// <see cref="BestEffortDecodeKoreanAware"/> picks the candidate decoding that
/// yields the most Hangul, and <see cref="TryRepairLatin1MisreadKorean"/>
/// repairs text whose Korean bytes were read as Latin-1.
/// </summary>
public static class MIMEBodyExtractor
{
    /// <summary>Body extraction result. Either part may be null if
    /// nothing parseable was found.</summary>
    public sealed record Result(string? Plain, string? Html);

    /// <summary>Decode raw RFC822 bytes into text + HTML body parts.</summary>
    public static Result ExtractFromRaw(byte[] raw)
    {
        try
        {
            using var ms = new MemoryStream(raw);
            var message = MimeMessage.Load(ms);
            return new Result(message.TextBody, message.HtmlBody);
        }
        catch
        {
            return new Result(null, null);
        }
    }

    /// <summary>
    /// Decode a single MIME part's raw bytes using the part's declared
    /// charset. Returns the raw bytes decoded with the best charset so
    /// CJK bodies aren't mojibake.
    /// </summary>
    public static string DecodePartData(byte[] data, string? charset)
    {
        if (data is null || data.Length == 0)
            return string.Empty;

        // 1) If the part declares a charset, trust it first (guarded against
        //    missing encodings — see TryGetEncoding below).
        if (!string.IsNullOrWhiteSpace(charset))
        {
            var enc = TryGetEncoding(charset);
            if (enc is not null)
            {
                // Any decode exception falls through to the sniff below, so a bad declared charset
                // never hard-fails the part.
                try { return enc.GetString(data); } catch { /* fall through */ }
            }
        }

        // 2) Korean-aware sniff across the known-friendly encodings.
        return BestEffortDecodeKoreanAware(data)!;
    }

    /// <summary>
    /// **Korean-aware best-effort** body decode. Decodes the bytes with each
    /// candidate encoding (UTF-8, EUC-KR, CP949, KS C 5601, Latin-1) and keeps
    /// the result with the highest Hangul score; on a tie the earlier
    /// candidate wins, so bodies without Korean text come back as UTF-8.
    /// Returns null only when no candidate could decode the bytes.
    /// </summary>
    public static string? BestEffortDecodeKoreanAware(byte[] data)
    {
        // The order matters: UTF-8 first makes it the default on ties, and Latin-1 last can decode
        // any byte sequence, so a result is nearly always found.
        var candidates = new System.Collections.Generic.List<Encoding?>
        {
            Encoding.UTF8,
            TryGetEncoding("euc-kr"),
            TryGetEncoding("cp949"),
            TryGetEncoding("ks_c_5601-1987"),
            Encoding.Latin1,
        };
        (int hits, string text)? best = null;

        foreach (var enc in candidates)
        {
            // A label that could not be resolved appears as a null entry and is skipped, not
            // treated as a failure.
            if (enc is null) continue;
            string s;
            try { s = enc.GetString(data); }
            catch { continue; }
            var score = HangulScore(s);
            // Strictly greater only, so on a tie the earlier candidate stays, and text with no
            // Hangul keeps the UTF-8 decode.
            if (best is null || score > best.Value.hits)
                best = (score, s);
        }
        return best?.text;
    }

    // Count of Hangul-ish code points (Hangul syllables + Hangul Jamo).
    private static int HangulScore(string s)
    {
        var hits = 0;
        foreach (var ch in s)
        {
            if (ch is >= '\uAC00' and <= '\uD7A3') hits += 3;   // Hangul syllables
            else if (ch is >= '\u1100' and <= '\u11FF') hits += 2; // Hangul Jamo
            else if (ch is >= '\u3130' and <= '\u318F') hits += 2; // Jamo compat
        }
        return hits;
    }

    /// <summary>Map a MIME charset label to a real .NET encoding.
    /// Returns null when the charset is unknown or the encoding can't be created,
    /// so callers fall through to byte-sniff / Latin-1 instead of hard-failing.</summary>
    public static Encoding? TryGetEncoding(string charset)
    {
        if (string.IsNullOrWhiteSpace(charset)) return null;
        // Labels often arrive quoted or in mixed case, so "\"EUC-KR\"" becomes "euc-kr" before
        // lookup.
        var label = charset.Trim().Trim('"').ToLowerInvariant();
        try
        {
            // Registering before the lookup covers calls made before the module initializer has
            // run.
            EnsureCodePagesRegistered();
            return Encoding.GetEncoding(label);
        }
        catch
        {
            // RFC alias the CLR doesn't resolve → try its mapping.
            return label switch
            {
                "x-windows-949" => SafeGet("cp949"),
                "ks_c_5601-1987" or "ksc_5601" => SafeGet("euc-kr"),
                _ => null,
            };
        }
    }

    private static Encoding? SafeGet(string n)
    {
        try { return Encoding.GetEncoding(n); } catch { return null; }
    }

    /// <summary>**Post-hoc mojibake repair.**
    /// Takes a string whose Korean bytes were interpreted as Latin-1 and
    /// re-interprets them as the CP949 they actually were:
    ///   1. Re-encode the string back to bytes via Latin-1 (recovering the
    ///      original byte stream that was misread).
    ///   2. Decode those bytes strictly as CP949.
    /// Returns the repaired string when the result looks like Korean
    /// (a Hangul score of at least 6). Returns null when the input doesn't
    /// look repairable (empty, all-ASCII, already holding code points above
    /// Latin-1, or not a valid CP949 byte stream) so the caller keeps its
    /// original output unchanged.</summary>
    public static string? TryRepairLatin1MisreadKorean(string? text)
    {
        if (string.IsNullOrEmpty(text)) return null;

        // Only attempt repair when there actually are high-range code
        // points. Pure-ASCII mojibake is left alone.
        var hasHigh = false;
        foreach (var ch in text!)
        {
            // A char above 0xFF cannot have come from a Latin-1 read, so the string is not in the
            // misread shape and is left alone.
            if (ch > 0xFF) return null;   // already-Unicode, not Latin-1 shape
            if (ch >= 0x80) hasHigh = true;
        }
        if (!hasHigh) return null;

        EnsureCodePagesRegistered();
        Encoding cp949;
        try
        {
            // Exception fallbacks turn an invalid byte pair into a DecoderFallbackException,
            // caught below, instead of U+FFFD in the output.
            cp949 = Encoding.GetEncoding(949, EncoderFallback.ExceptionFallback,
                DecoderFallback.ExceptionFallback);
        }
        catch
        {
            return null;
        }

        // Latin-1 bytes = the original bytes that were misread. Feed them
        // back through CP949.
        //
        // Use a STRICT decoder (DecoderFallback.ExceptionFallback): when the
        // byte stream is misaligned, so a high Latin-1 char isn't actually the
        // tail of a valid CP949 pair, the strict decode THROWS instead of
        // quietly emitting '\uFFFD' garbage.
        string repaired;
        try
        {
            repaired = cp949.GetString(Encoding.Latin1.GetBytes(text));
        }
        catch (DecoderFallbackException)
        {
            // Misaligned lead/tail — not a valid CP949 stream. Give up.
            return null;
        }
        // A score of 6 needs at least two Hangul syllables or three jamo, which keeps a stray high
        // byte from counting as a successful repair.
        return HangulScore(repaired) >= 6 ? repaired : null;
    }

    /// <summary>
    /// Registers ``CodePagesEncodingProvider`` when the module loads, so that
    /// ``Encoding.GetEncoding(charset)`` resolves the legacy Korean encodings
    /// (euc-kr, ks_c_5601-1987, cp949) used by <see cref="TryGetEncoding"/>.
    ///
    /// Idempotent: repeated calls are a no-op.
    /// </summary>
    [ModuleInitializer]
    internal static void RegisterCodePagesOnLoad() => EnsureCodePagesRegistered();

    private static readonly object _lock = new();
    private static bool _codePagesRegistered;

    private static void EnsureCodePagesRegistered()
    {
        // Checking the flag once without the lock keeps repeated calls cheap. The second check
        // under the lock stops two threads from both registering.
        if (_codePagesRegistered) return;
        lock (_lock)
        {
            if (_codePagesRegistered) return;
            try
            {
                Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            }
            catch
            {
                // Ignored: decoding then falls back to the built-in encodings.
            }
            // Set even when registration threw, so a failing provider is tried only once per
            // process.
            _codePagesRegistered = true;
        }
    }
}
