using System.Collections.Generic;

namespace Lanrera.Windows.Views.Workflow.Views;

/// <summary>
/// One semantic output unit rendered as a section: the node-type header (symbol + colour + display name)
/// spans the row, then the output's fields below.
/// </summary>
public sealed record OutcomeRowView(
    string Glyph,
    string DisplayName,
    string ColorHex,
    IReadOnlyList<OutcomeLineView> Lines,
    string Symbol = "",
    string Kind = "",
    string NodeId = "");

/// <summary>
/// One compact reason chip for the Reject link — one output KIND (by node type).
/// Key = node-type RawValue; <see cref="Kind"/> carries it as well.
/// IsSuppress is the static 非表示 suppress chip (Key == NodeOutcomeRows.SuppressChipKey, Kind empty).
/// </summary>
public sealed record RejectReasonChip(
    string Key,
    string Symbol,
    string Glyph,
    string Label,
    bool IsSuppress,
    string Kind,
    string NodeId);
