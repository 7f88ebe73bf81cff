/*
 * Turns workflow node outcomes into labelled display rows and, from those rows, into reject-reason
 * chips. Project resolves each outcome's raw node type. A known type supplies its glyph, name,
 * colour and symbol, and an unknown one falls back to a question-mark glyph, the raw string and a
 * grey colour. Each field becomes zero or more lines, chosen by its value kind. ReasonChips runs
 * on Project's output, grouping rows by Kind and appending a fixed suppress chip.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Lanrera.Windows.Utilities;
using Lanrera.Windows.Views.Workflow.Model;
using Lanrera.Windows.Views.Workflow.NodeUI;
using Lanrera.Windows.Views.Workflow.SettingsPanels;
using Lanrera.Windows.WorkflowEngine.Core;
using Lanrera.Windows.WorkflowEngine.Executors;

namespace Lanrera.Windows.Views.Workflow.Views
{
    /// <summary>
    /// Domain → display projector: one semantic output unit → header (type
    /// symbol + colour + display name) + readable lines, so every place that
    /// shows node output uses the same labelled rows. Strings come from the
    /// "wf.*" keys via WorkflowLocalizer.
    /// </summary>
    public static class NodeOutcomeRows
    {
        /// <summary>
        /// Header colour for any outcome whose raw node type does not resolve to a known type.
        /// </summary>
        const string UnknownHex = "#8E8E93";

        // MARK: - Projection

        public static IReadOnlyList<OutcomeRowView> Project(IReadOnlyList<NodeOutcome> outcomes)
        {
            var rows = new List<OutcomeRowView>();
            foreach (var o in outcomes)
            {
                // A null result marks an unknown raw value, and every header property below then
                // takes its fallback.
                var nodeType = WorkflowNodeTypeExtensions.FromRawValue(o.NodeTypeRaw);
                var lines = new List<OutcomeLineView>();
                foreach (var field in o.Fields)
                    AppendLines(lines, field);
                // Kind keeps the raw type string even when it is unknown, so ReasonChips can still
                // group such rows.
                rows.Add(new OutcomeRowView(
                    Glyph: nodeType is { } nt
                        ? NodeIconGlyph.GlyphFor(nt)
                        : NodeIconGlyph.Glyph("questionmark"),
                    DisplayName: nodeType is { } nt2
                        ? WorkflowNodeTypeUI.DisplayName(nt2)
                        : o.NodeTypeRaw,
                    ColorHex: nodeType is { } nt3
                        ? WorkflowNodeTypeUI.ColorHex(nt3)
                        : UnknownHex,
                    Lines: lines,
                    Symbol: nodeType is { } nt4
                        ? NodeIconGlyph.SymbolFor(nt4)
                        : "questionmark",
                    Kind: o.NodeTypeRaw,
                    NodeId: o.NodeId));
            }
            return rows;
        }

        /// <summary>Sentinel Key of the 非表示 suppress chip — its Kind is empty.</summary>
        public const string SuppressChipKey = "__suppress__";

        /// <summary>The Reject reasons as compact chips: one chip per output KIND
        /// in the rows, plus the fixed 非表示 chip. LABELS use the localized
        /// TYPE display name.</summary>
        public static IReadOnlyList<RejectReasonChip> ReasonChips(IReadOnlyList<OutcomeRowView> rows)
        {
            var seen = new HashSet<string>(StringComparer.Ordinal);
            var chips = new List<RejectReasonChip>();
            // A null rows list is treated as empty, which yields only the suppress chip.
            foreach (var row in rows ?? Array.Empty<OutcomeRowView>())
            {
                // HashSet.Add is false for a repeated kind, so rows of kinds Mail, Task, Mail give
                // chips Mail, Task, then suppress, in first-seen order. Each chip takes the NodeId
                // of the first row of its kind, and the comparison is case-sensitive.
                if (seen.Add(row.Kind))
                {
                    chips.Add(new RejectReasonChip(
                        Key: row.Kind,
                        Symbol: row.Symbol,
                        Glyph: row.Glyph,
                        Label: row.DisplayName,
                        IsSuppress: false,
                        Kind: row.Kind,
                        NodeId: row.NodeId));
                }
            }
            // The suppress chip is appended after the loop, so it is always last and the list is
            // never empty.
            chips.Add(new RejectReasonChip(
                Key: SuppressChipKey,
                Symbol: "nosign",
                Glyph: NodeIconGlyph.Glyph("nosign"),
                Label: WorkflowLocalizer.L("wf.proposal.reject.suppress"),
                IsSuppress: true,
                Kind: "",
                NodeId: ""));
            return chips;
        }

        // MARK: - Field → readable lines

        static void AppendLines(List<OutcomeLineView> host, NodeOutcomeField field)
        {
            // The label is resolved for every field, though the KeyValueList case ignores it.
            var label = WorkflowLocalizer.L(field.LabelKey);
            switch (field.Value)
            {
                case NodeOutcomeValue.Text text:
                    if (string.IsNullOrEmpty(text.Value)) break;
                    host.Add(new OutcomeLineView(label, text.Value, false));
                    break;

                case NodeOutcomeValue.LocalizedKey key:
                    if (string.IsNullOrEmpty(key.Key)) break;
                    host.Add(new OutcomeLineView(label, WorkflowLocalizer.L(key.Key), false));
                    break;

                case NodeOutcomeValue.StringList list:
                    // Blank and whitespace-only entries are dropped, so "a", " ", "b" becomes "a,
                    // b", and an all-blank list adds no line.
                    var present = list.Values.Where(s => !string.IsNullOrWhiteSpace(s)).ToList();
                    if (present.Count == 0) break;
                    host.Add(new OutcomeLineView(label, string.Join(", ", present), false));
                    break;

                // Each pair uses its own key as the label. Pairs are sorted ordinally within each
                // group, and groups keep their given order. Empty values are not filtered here.
                case NodeOutcomeValue.KeyValueList kv:
                    foreach (var pairs in kv.Pairs)
                        foreach (var pair in pairs.OrderBy(p => p.Key, StringComparer.Ordinal))
                            host.Add(new OutcomeLineView(pair.Key, pair.Value, false));
                    break;

                case NodeOutcomeValue.Markdown markdown:
                    if (string.IsNullOrEmpty(markdown.Value)) break;
                    // The true flag is set only here, marking the value as a multi-line block.
                    host.Add(new OutcomeLineView(label, ReadableBlock(markdown.Value), true));
                    break;

                case NodeOutcomeValue.DateISO dateISO:
                    if (string.IsNullOrEmpty(dateISO.Value)) break;
                    host.Add(new OutcomeLineView(label, FormatDate(dateISO.Value), false));
                    break;

                // Count and Flag always add a line, even for zero or false.
                case NodeOutcomeValue.Count count:
                    host.Add(new OutcomeLineView(label,
                        count.Value.ToString(CultureInfo.InvariantCulture), false));
                    break;

                case NodeOutcomeValue.Flag flag:
                    host.Add(new OutcomeLineView(label,
                        WorkflowLocalizer.L(flag.Value ? "wf.outcome.flag.on" : "wf.outcome.flag.off"),
                        false));
                    break;
            }
        }

        static string ReadableBlock(string html)
        {
            var kept = new List<string>();
            var pending = false;
            // The HTML is stripped to readable text before splitting, so runs of blank lines come
            // out as one. For example "a\n\n\n  b" becomes "a\n\nb".
            foreach (var raw in HTMLTool.Strip(html, HtmlStripOptions.ReadableText).Split('\n'))
            {
                var t = raw.Trim(' ', '\t');
                var blank = t.Length == 0;
                // pending is true when the previously kept line was blank, so only the first blank
                // line of a run survives.
                if (blank && pending) continue;
                kept.Add(t);
                pending = blank;
            }
            // The final Trim removes blank lines left at the start or end.
            return string.Join("\n", kept).Trim();
        }

        static string FormatDate(string iso)
        {
            var trimmed = iso.Trim();
            // AppendLines skips only empty strings, so a whitespace-only value reaches this method
            // and is returned as "".
            if (trimmed.Length == 0) return "";
            // Text that lacks a time or a zone offset is shown unchanged rather than reformatted.
            if (!IsoInternetDateTime.IsMatch(trimmed)) return trimmed;
            // A string that passes the pattern but still fails to parse also falls back to the
            // trimmed text, so formatting never throws on bad input.
            if (!DateTimeOffset.TryParse(trimmed, CultureInfo.InvariantCulture,
                    DateTimeStyles.RoundtripKind, out var date))
                return trimmed;
            // The output shows month/day, the abbreviated weekday and 24-hour time.
            return EmailLocale.FormatApp(date, "M/d (ddd) HH:mm");
        }

        /// <summary>Anchored: require a TZ-bearing ISO-8601 datetime so a free-form string
        /// RoundtripKind could tolerate (and EmailLocale.FormatApp would transform) falls back
        /// to raw.</summary>
        static readonly Regex IsoInternetDateTime = new(
            @"^\d{4}-\d{2}-\d{2}T\d{2}:\d{2}:\d{2}(\.\d+)?(Z|[+-]\d{2}:?\d{2})$",
            RegexOptions.CultureInvariant);
    }
}
