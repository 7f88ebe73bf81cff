using System.Net.Http.Headers;
using System.Text;

namespace Lanrera.Windows.WorkflowEngine.Core;

/// <summary>
/// X-Lanrera-* provenance headers for AI gateway calls. One helper builds them, so every caller
/// sends the identical set.
/// </summary>
public static class AiHeaders
{
    public const string Feature = "X-Lanrera-Ai-Feature";
    public const string GuideClient = "X-Lanrera-Guide-Client";
    public const string GuideUser = "X-Lanrera-Guide-User";
    public const string Rules = "X-Lanrera-Ai-Rules";
    public const string Run = "X-Lanrera-Run";
    public const string Node = "X-Lanrera-Node";

    public const int MaxValueChars = 128;

    /// <param name="guideClient">Pass "-" to omit.</param>
    public static IReadOnlyList<KeyValuePair<string, string>> Build(
        string feature,
        string? guideClient,
        string? guideUser,
        IReadOnlyList<string>? rules,
        string? run,
        string? node)
    {
        var list = new List<KeyValuePair<string, string>>(6);
        Add(Feature, feature, list);
        Add(GuideClient, guideClient == "-" ? null : guideClient, list);
        Add(GuideUser, guideUser, list);
        // Rules are joined with commas, which Sanitize keeps; a null or empty list omits the
        // header.
        Add(Rules, rules is { Count: > 0 } ? string.Join(",", rules) : null, list);
        Add(Run, run, list);
        Add(Node, node, list);
        return list;
    }

    /// <summary>
    /// Set each pair on the request — remove-then-add so a request never ends up with
    /// two conflicting attribution headers.
    /// </summary>
    public static void Apply(HttpHeaders headers, IReadOnlyList<KeyValuePair<string, string>> values)
    {
        // Any exception from the header collection is swallowed, so attribution never fails the
        // call; pairs already set stay set.
        try
        {
            foreach (var (name, value) in values)
            {
                headers.Remove(name);
                // Values come from Sanitize and pass the filter, so validation is skipped.
                headers.TryAddWithoutValidation(name, value);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Conservative value scrubber for header-bound strings: ASCII letters, digits and a few
    /// punctuation marks only (no CR/LF/control chars → no header injection), capped.
    /// </summary>
    public static string? Sanitize(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        var sb = new StringBuilder(Math.Min(value.Length, MaxValueChars * 2));
        foreach (var ch in value)
        {
            // Separators are mapped to allowed ones before filtering, so "a/b" becomes "a:b" and
            // "x+y" becomes "x,y" instead of losing the separator.
            var c = ch switch
            {
                '+' => ',',
                '/' or ';' or '·' => ':',
                _ => ch
            };
            if (char.IsAsciiLetterOrDigit(c) || c is '-' or '_' or '.' or ':' or '@' or '#' or '=' or ',')
            {
                sb.Append(c);
            }
        }

        // Input made only of disallowed characters yields null, so Add omits the header rather
        // than sending an empty value.
        if (sb.Length == 0)
        {
            return null;
        }

        var result = sb.ToString();
        if (result.Length <= MaxValueChars)
        {
            return result;
        }

        // Keep a short trailing "@..." suffix when present.
        var at = result.LastIndexOf('@');
        // Only a short suffix of at most 9 chars counting the '@' is preserved, and never one at
        // index 0, so the cut keeps at least 119 leading chars.
        if (at > 0 && result.Length - at <= 9)
        {
            var suffix = result[at..];
            // Keeps 128 chars in total: e.g. a 200-char value ending "@v2" (3 chars) becomes its
            // first 125 chars plus "@v2".
            return result[..(MaxValueChars - suffix.Length)] + suffix;
        }

        return result[..MaxValueChars];
    }

    private static void Add(string name, string? raw, List<KeyValuePair<string, string>> list)
    {
        var value = Sanitize(raw);
        if (value is not null)
        {
            list.Add(new KeyValuePair<string, string>(name, value));
        }
    }
}
