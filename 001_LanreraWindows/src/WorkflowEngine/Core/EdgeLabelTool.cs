namespace Lanrera.Windows.WorkflowEngine.Core;

using System.Globalization;
using Lanrera.Windows.Views.Workflow.SettingsPanels;
using Lanrera.Windows.WorkflowEngine.Config;

/// <summary>
/// A tool that determines the label of a filter node edge from the operation mode (if/for), the repeat kind
/// (count or condition) and the branch index.
/// </summary>
public static class EdgeLabelTool
{
    public enum Mode
    {
        If,
        For
    }

    public enum RepeatKind
    {
        Count,
        Condition
    }

    /// Determines the label directly from the node settings object.
    public static string? ForFilter(Lanrera.Windows.WorkflowEngine.Config.WorkflowNodeConfig config, int branchIndex)
    {
        // Anything other than If, and an unset mode counts as If, is treated as a loop.
        var mode = (int)(config.FilterMode ?? FilterMode.If) == (int)FilterMode.If ? Mode.If : Mode.For;
        // Any repeat kind other than Condition, including unset, falls back to a count repeat.
        var kind = config.FilterRepeatKind == FilterRepeatKind.Condition ? RepeatKind.Condition : RepeatKind.Count;
        return Label(mode, kind, branchIndex, config.FilterLoopCount);
    }

    public static string? Label(Mode? mode, RepeatKind? repeatKind, int branchIndex, int? loopCount = null)
    {
        // A null mode becomes the default Mode.If, so unknown raw modes still get true/false
        // labels for branches 0 and 1.
        return mode.GetValueOrDefault() switch
        {
            Mode.If => branchIndex switch { 0 => L("wf.branchLabel.true"), 1 => L("wf.branchLabel.false"), _ => null },
            Mode.For => repeatKind.GetValueOrDefault() switch
            {
                RepeatKind.Count =>          // The edges of a count repeat
                    branchIndex switch
                    {
                        0 =>  // repeat edge — an unset count shows its own label instead of a number
                            loopCount is int n
                                ? L("wf.edgeLabel.countRepeat", n.ToString(CultureInfo.InvariantCulture))
                                : L("wf.edgeLabel.countRepeatNoN"),
                        1 => L("wf.edgeLabel.countEnd"),
                        _ => null
                    },
                _ =>                     // The edges of a condition repeat
                    branchIndex switch
                    {
                        0 => L("wf.edgeLabel.conditionRepeat"),
                        1 => L("wf.edgeLabel.conditionEnd"),
                        _ => null
                    }
            },
            _ => null
        };
    }

    /// Converts the raw mode string into Mode. An empty or unknown value is null.
    static Mode? ParseMode(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }
        var value = raw.Trim();
        if (string.Equals(value, "if", StringComparison.OrdinalIgnoreCase))
        {
            return Mode.If;
        }
        if (string.Equals(value, "for", StringComparison.OrdinalIgnoreCase))
        {
            return Mode.For;
        }
        return null;
    }

    /// Converts the raw repeat kind string into RepeatKind. An empty or unknown value is null.
    static RepeatKind? ParseRepeatKind(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }
        var value = raw.Trim();
        if (string.Equals(value, "count", StringComparison.OrdinalIgnoreCase))
        {
            return RepeatKind.Count;
        }
        if (string.Equals(value, "condition", StringComparison.OrdinalIgnoreCase))
        {
            return RepeatKind.Condition;
        }
        return null;
    }

    /// The raw string version of Label — accepts the raw values ("if"/"for", "count"/"condition") as-is to determine the label.
    public static string? LabelFromRaw(string? modeRaw, string? repeatKindRaw, int branchIndex, int? loopCount = null)
    {
        // An unknown repeat kind parses to null and defaults to Count; only branches 0 and 1 ever
        // get a label.
        return Label(ParseMode(modeRaw), ParseRepeatKind(repeatKindRaw), branchIndex, loopCount);
    }

    static string L(string key) => WorkflowLocalizer.L(key);
    static string L(string key, params object[] args) => WorkflowLocalizer.L(key, args);
}
