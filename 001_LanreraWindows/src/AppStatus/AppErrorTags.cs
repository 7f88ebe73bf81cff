/*
 * Builds string tag dictionaries for error events. Base turns an event's code, stage and context
 * into normalized tags, the Include helpers produce optional single-entry dictionaries, and Merge
 * lays caller-supplied tags over a base set. Values are trimmed, stripped of control characters
 * and clipped to a prefix, and caller keys are reduced to lowercase letters, digits, underscore,
 * hyphen and dot.
 */
using Lanrera.Windows.Utilities;
using Lanrera.Windows.AppStatus;

namespace Lanrera.Windows.AppStatus;

/// <summary>오류 태그 빌더(PII 방지)</summary>
public static class AppErrorTags
{
    public static Dictionary<string, string> Base(ErrorEvent ev)
    {
        var d = new Dictionary<string, string>
        {
            [Key.Code] = Norm(ErrorCodes.Wire(ev.Code)),
            [Key.Stage] = Norm(StageRaw(ev.Stage)),
            [Key.Screen] = Norm(ev.Context.Screen ?? "-"),
            [Key.Module] = Norm(ev.Context.Module ?? "-"),
            [Key.Function] = Norm(ev.Context.Function ?? "-"),
            [Key.CorrelationId] = Norm(ev.Context.CorrelationId ?? "-"),
        };
        // Pagination is added only when present, and it skips Norm, so a whitespace-only value
        // becomes an empty string rather than "-".
        if (!string.IsNullOrEmpty(ev.Context.Pagination))
            d[Key.Pagination] = ClampFreeform(ev.Context.Pagination, 120);
        return d;
    }

    /// <summary>
    /// With no priority, this returns an empty dictionary rather than null.
    /// </summary>
    public static Dictionary<string, string> IncludePriority(Priority? p)
        => p is Priority pr ? new() { [Key.Priority] = PriorityRaw(pr) } : new();

    /// <summary>
    /// The quadrant value is stored as given, with no clamping or scrubbing.
    /// </summary>
    public static Dictionary<string, string> IncludeQuadrant(string? q)
        => string.IsNullOrEmpty(q) ? new() : new() { [Key.Quadrant] = q };

    public static Dictionary<string, string> Merge(Dictionary<string, string> @base, Dictionary<string, string>? caller)
    {
        // With no caller tags, the same base instance is returned rather than a copy.
        if (caller is null || caller.Count == 0)
            return @base;
        var merged = new Dictionary<string, string>(@base);
        // Caller tags override base tags after key normalization, so a caller key "Stage" becomes
        // "stage" and replaces the base stage tag.
        foreach (var (k, v) in caller)
            merged[NormKey(k)] = ClampFreeform(v);
        return merged;
    }

    private static string NormKey(string s, int max = 40)
    {
        var lower = s.ToLowerInvariant();
        var sb = new System.Text.StringBuilder(Math.Min(lower.Length, max));
        foreach (var c in lower)
        {
            // For example, "User Name!" becomes "user_name_".
            if (c is >= 'a' and <= 'z' or >= '0' and <= '9' or '_' or '-' or '.')
                sb.Append(c);
            else
                sb.Append('_');
            // Output is capped at max characters, 40 by default.
            if (sb.Length >= max)
                break;
        }

        return sb.ToString();
    }

    private static string ClampFreeform(string s, int max = 120)
    {
        var t = s.Trim();
        // Only characters at or above space are kept, excluding DEL (127), so tabs and newlines
        // are dropped.
        var scrubbed = new string(t.Where(c => c is >= ' ' and not (char)127).ToArray());
        return TextClip.Prefix(scrubbed, max);
    }

    private static string Norm(string s) => string.IsNullOrEmpty(s) ? "-" : ClampFreeform(s);

    /// <summary>
    /// Any stage other than Started or Succeeded maps to "failed".
    /// </summary>
    internal static string StageRaw(ErrorStage stage) => stage switch
    {
        ErrorStage.Started => "started",
        ErrorStage.Succeeded => "succeeded",
        _ => "failed",
    };

    /// <summary>
    /// Any priority other than P0 to P2 maps to "P3".
    /// </summary>
    internal static string PriorityRaw(Priority p) => p switch
    {
        Priority.P0 => "P0",
        Priority.P1 => "P1",
        Priority.P2 => "P2",
        _ => "P3",
    };

    public static class Key
    {
        public const string Code = "code";
        public const string Stage = "stage";
        public const string Screen = "screen";
        public const string Module = "module";
        public const string Function = "function";
        public const string CorrelationId = "cid";
        public const string Pagination = "pagination";
        public const string Priority = "priority";
        public const string BodyState = "body_state";
        public const string Quadrant = "quadrant";
        public const string Action = "action";
        public const string SearchSurface = "search_surface";
        public const string SearchScope = "search_scope";
        public const string ResultCount = "resultCount";
        public const string AccountTier = "account_tier";
        public const string Locale = "locale";
    }
}
