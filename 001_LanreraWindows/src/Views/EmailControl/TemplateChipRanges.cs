/*
 * Finds bracketed fill-in fields and placeholder tokens in template text and turns them into
 * tagged spans for styled rendering. Find collects both kinds, drops tokens that overlap a field
 * and sorts the rest by start; TextRuns passes those spans with caret, preedit and selection to a
 * shared styling routine.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Lanrera.Windows.Views.Workflow.Components.ViewModels;
using Lanrera.Windows.WorkflowEngine.Core;

namespace Lanrera.Windows.Views.EmailControl;

public readonly record struct TemplateChipRange(int Start, int Length, bool IsField);

public static class TemplateChipRanges
{
    public const string FieldTag = "field";
    public const string TokenTag = "token";

    /// <summary>
    /// Matches one to forty characters inside square brackets with no nested brackets or newlines;
    /// in "[a[b]]" only "[b]" matches.
    /// </summary>
    private static readonly Regex FieldRe = new(@"\[[^\[\]\n]{1,40}\]", RegexOptions.Compiled);
    private static Regex TokenRe => WorkflowExecutionContext.PlaceholderRegex;

    public static System.Collections.Generic.IReadOnlyList<TemplateChipRange> Find(string text)
    {
        // Null or empty text returns an empty list without running either regex.
        if (string.IsNullOrEmpty(text)) return System.Array.Empty<TemplateChipRange>();
        var fields = FieldRe.Matches(text)
            .Select(m => new TemplateChipRange(m.Index, m.Length, true))
            .ToList();
        var tokens = TokenRe.Matches(text)
            .Select(m => new TemplateChipRange(m.Index, m.Length, false))
            .Where(t => !fields.Any(f => t.Start < f.Start + f.Length && f.Start < t.Start + t.Length))
            .ToList();
        return fields.Concat(tokens).OrderBy(r => r.Start).ToList();
    }

    public static System.Collections.Generic.IReadOnlyList<DataNodeTextRun> TextRuns(
        string text, int caret, string? preedit, int selectionStart, int selectionEnd, bool paintSelection)
        => DataNodeInputViewModel.StyledRuns(
            text,
            Find(text).Select(r => (r.Start, r.Length, r.IsField ? FieldTag : TokenTag)).ToList(),
            caret, preedit, selectionStart, selectionEnd, paintSelection);
}
