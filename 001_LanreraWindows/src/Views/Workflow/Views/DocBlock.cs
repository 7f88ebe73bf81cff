using System.Collections.Generic;

namespace Lanrera.Windows.Views.Workflow.Views;

/// <summary>
/// One block of parsed handbook markdown: its kind, its text and the formatting facts
/// (heading level, list number, checkbox state, table cells, list nesting depth).
/// </summary>
public sealed record DocBlock(
    DocBlockKind Kind,
    string Content = "",
    int Level = 0,
    int Number = 0,
    bool Checked = false,
    IReadOnlyList<string>? Header = null,
    IReadOnlyList<IReadOnlyList<string>>? Rows = null,
    int Indent = 0);
