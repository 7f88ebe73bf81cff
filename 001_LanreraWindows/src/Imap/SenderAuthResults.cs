/*
 * Turns an Authentication-Results header into a Pass, Fail or Unknown verdict and keeps verdicts
 * in a lock-guarded map keyed by a normalized Message-ID. Note parses and stores, For reads back,
 * and Clear empties both collections; when the count passes MaxEntries, the key inserted earliest
 * is evicted.
 */
using System.Text.RegularExpressions;

namespace Lanrera.Windows.Imap;

// Sidecar cache for the message's own Authentication-Results verdict. IMAP has
// no native slot, so the raw header is noted here and the parsed verdict is
// read back later. compauth (Microsoft) wins over the DMARC/DKIM/SPF labels.
public static class SenderAuthResults
{
    public const string HeaderName = "Authentication-Results";
    internal const int MaxEntries = 4096;

    private static readonly object Gate = new();
    private static readonly Dictionary<string, SenderAuthVerdict> Verdicts = new(StringComparer.Ordinal);
    /// <summary>
    /// Each key is enqueued once, on first insert, so overwriting a verdict does not move that key
    /// later in the eviction order.
    /// </summary>
    private static readonly Queue<string> Order = new();
    /// <summary>
    /// Only a segment that starts with a method name matches, so a leading authserv-id segment is
    /// skipped; a match running past 100 ms makes Parse return Unknown.
    /// </summary>
    private static readonly Regex MethodRx = new(
        @"^\s*(dmarc|dkim|spf|compauth)\s*=\s*([a-z]+)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));

    internal static SenderAuthVerdict Parse(string? header)
    {
        if (string.IsNullOrWhiteSpace(header))
            return SenderAuthVerdict.Unknown;

        string? dmarc = null, dkim = null, spf = null, compauth = null;
        var dkimPass = false;
        try
        {
            foreach (var part in header.Split(';'))
            {
                var m = MethodRx.Match(part);
                if (!m.Success)
                    continue;
                var result = m.Groups[2].Value.ToLowerInvariant();
                switch (m.Groups[1].Value.ToLowerInvariant())
                {
                    // The first dmarc, spf and compauth result wins and later repeats are ignored,
                    // while any passing dkim signature among several counts.
                    case "dmarc" when dmarc == null: dmarc = result; break;
                    case "spf" when spf == null: spf = result; break;
                    case "compauth" when compauth == null: compauth = result; break;
                    case "dkim": dkimPass |= result == "pass"; break;
                }
            }
        }
        catch (RegexMatchTimeoutException)
        {
            return SenderAuthVerdict.Unknown;
        }

        // Traced order: compauth=fail with dkim=pass gives Fail; dmarc=none with spf=fail gives
        // Fail; spf=softfail alone gives Unknown.
        if (compauth == "pass") return SenderAuthVerdict.Pass;
        if (compauth == "fail") return SenderAuthVerdict.Fail;
        if (dmarc == "fail") return SenderAuthVerdict.Fail;
        if (dmarc == "pass" || dkimPass || spf == "pass") return SenderAuthVerdict.Pass;
        return spf == "fail" ? SenderAuthVerdict.Fail : SenderAuthVerdict.Unknown;
    }

    public static void Note(string? rfcMessageId, string? header)
    {
        var key = Key(rfcMessageId);
        if (key == null)
            return;

        var verdict = Parse(header);
        // An Unknown result is never stored, so it leaves any earlier verdict for the same message
        // in place.
        if (verdict == SenderAuthVerdict.Unknown)
            return;

        lock (Gate)
        {
            if (!Verdicts.ContainsKey(key))
                Order.Enqueue(key);
            Verdicts[key] = verdict;
            // The dequeued oldest key is removed from the map, keeping the two collections the
            // same size.
            while (Order.Count > MaxEntries)
                Verdicts.Remove(Order.Dequeue());
        }
    }

    public static SenderAuthVerdict For(string? rfcMessageId)
    {
        var key = Key(rfcMessageId);
        if (key == null)
            return SenderAuthVerdict.Unknown;
        lock (Gate)
            return Verdicts.GetValueOrDefault(key, SenderAuthVerdict.Unknown);
    }

    internal static void Clear()
    {
        lock (Gate)
        {
            Verdicts.Clear();
            Order.Clear();
        }
    }

    private static string? Key(string? rfcMessageId)
    {
        // "<ABC@Host>" becomes "abc@host", so For and Note agree regardless of brackets or case;
        // null, empty or "<>" gives no key.
        var k = rfcMessageId?.Trim().Trim('<', '>').ToLowerInvariant();
        return string.IsNullOrEmpty(k) ? null : k;
    }
}
