using Lanrera.Windows.Utilities;
using Lanrera.Windows.WorkflowEngine.Config;
using Lanrera.Windows.WorkflowEngine.Store;
using Lanrera.Windows.Views.Workflow.SettingsPanels;

namespace Lanrera.Windows.WorkflowEngine.Core;

/// <summary>
/// The stateless helpers used by <see cref="SheetColumnFillTool.Classify"/>,
/// <see cref="SheetColumnFillTool.BuildBatchPrompt"/> and <see cref="SheetColumnFillTool.ParseBatchObject"/>,
/// plus <see cref="SheetColumnFillTool.Plan"/>.
/// </summary>
public static partial class SheetColumnFillTool
{
    /// <summary>
    /// Splits the columns into values filled from the page and columns that go to the model.
    /// </summary>
    public static (Dictionary<string, string> Filled, List<ColumnSpec> Tasked) Plan(
        IReadOnlyList<ColumnSpec> specs,
        IReadOnlyDictionary<string, string> raw)
    {
        var filled = new Dictionary<string, string>(StringComparer.Ordinal);
        var tasked = new List<ColumnSpec>();

        foreach (var spec in specs)
        {
            var fill = Classify(spec, raw);
            switch (fill.Kind)
            {
                case FillKind.Deterministic:
                    // An empty Deterministic value is dropped, so it is never written to the sink.
                    if (fill.Value.Length > 0)
                    {
                        // Keyed by Sink; two specs sharing a sink leave the later column's value.
                        filled[spec.Sink] = fill.Value;
                    }
                    break;
                case FillKind.Llm:
                    tasked.Add(spec);
                    break;
                case FillKind.Skip:
                    break;
            }
        }

        return (filled, tasked);
    }

    /// <summary>
    /// A null or empty option list means the default list.
    /// </summary>
    private static IReadOnlyList<string> ResolveStatusOptions(IReadOnlyList<string>? options)
        => options is { Count: > 0 } ? options : DefaultStatusOptions();

    /// <summary>
    /// The shipped option list.
    /// </summary>
    public static IReadOnlyList<string> DefaultStatusOptions() => new[]
    {
        WorkflowLocalizer.L("wf.dataSheet.statusOption.notStarted"),
        WorkflowLocalizer.L("wf.dataSheet.statusOption.inProgress"),
        WorkflowLocalizer.L("wf.dataSheet.statusOption.done"),
        WorkflowLocalizer.L("wf.dataSheet.statusOption.onHold"),
    };

    public static string StatusValue(IReadOnlyList<string>? options)
    {
        var done = WorkflowLocalizer.L("wf.dataSheet.statusOption.done");
        var resolved = ResolveStatusOptions(options);
        // Prefers the localized "done" option; otherwise takes the first option containing the
        // localized "complete" word, and otherwise returns "done" even if it is not among the
        // options.
        var match = resolved.FirstOrDefault(o => string.Equals(o, done, StringComparison.Ordinal));
        if (match is not null)
        {
            return match;
        }

        var complete = WorkflowLocalizer.L("wf.complete");
        return resolved.FirstOrDefault(o => o.Contains(complete, StringComparison.Ordinal)) ?? done;
    }

    /// <summary>
    /// > "수집" in the name means fetched_at (when the URL was touched), "발행"/"게시" means
    /// published_at. A name with neither reads published first and falls back to fetched.
    /// </summary>
    public static string? DateValue(string headerName, IReadOnlyDictionary<string, string> raw)
    {
        var name = (headerName ?? string.Empty).Trim().ToLowerInvariant();
        var published = NonEmpty(Get(raw, "published_at"));
        var fetched = NonEmpty(Get(raw, "fetched_at"));

        // Checked before the published hints, so a name holding both, like "수집 발행일", reads fetched
        // first.
        if (ContainsAny(name, CollectedDateNames)) return fetched ?? published;
        // No fallback here: a published-date column stays empty rather than showing the fetch
        // time.
        if (ContainsAny(name, PublishedDateNames)) return published;
        return published ?? fetched;
    }

    /// <summary>Host of the URL without a leading "www.", for a source column.</summary>
    public static string? SourceHost(string? url)
    {
        if (string.IsNullOrEmpty(url)) return null;
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return null;
        var host = uri.Host;
        if (string.IsNullOrEmpty(host)) return null;
        return host.StartsWith("www.", StringComparison.Ordinal) ? host.Substring(4) : host;
    }

    /// <summary>
    /// Clips a body for the stored cell. Only an over-cap value gets the ellipsis.
    /// </summary>
    public static string? CappedForStorage(string? v)
    {
        if (string.IsNullOrEmpty(v)) return v;
        var capped = TextClip.Prefix(v, 30000);
        // The ellipsis is added after clipping, so an over-cap cell holds 30001 characters.
        return capped.Length < v.Length ? capped + "…" : v;
    }

    /// <summary>
    /// True when the text is nothing but a single <c>{{placeholder}}</c>; such an instruction is not a
    /// task. A task that also mentions a placeholder is still a task (<c>Compare {{title}} with
    /// {{content}}</c>).
    /// </summary>
    public static bool IsPurePlaceholder(string? s)
    {
        var t = (s ?? string.Empty).Trim();
        if (!t.StartsWith("{{", StringComparison.Ordinal) || !t.EndsWith("}}", StringComparison.Ordinal)) return false;
        // Guards "{{}}", whose inner length is zero; "{{}" passes StartsWith and EndsWith but is
        // shorter than four.
        if (t.Length < 4) return false;
        // For example "{{a}} and {{b}}" has "{{" inside, so it counts as a task and not a pure
        // placeholder.
        return !t.Substring(2, t.Length - 2 - 2).Contains("{{", StringComparison.Ordinal);
    }

    public static bool IsDateName(string lowercasedName)
        => ContainsAny(lowercasedName, DateNames) || lowercasedName == "date" || lowercasedName == "published";
}
