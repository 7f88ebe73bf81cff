/*
 * Immutable record of display strings for row count, column count and sort state.
 */
using Lanrera.Windows.WorkflowEngine.Core;

namespace Lanrera.Windows.Views.Workflow.Views;

/// <summary>
/// Only the first three strings are required; the selection and sort-detail fields default to null
/// when omitted.
/// </summary>
public sealed record SheetStats(
    string                        RowsText,
    string                        ColumnsText,
    string                        SortedByText,
    string?                       SelectedText                     = null,
    string?                       SortSymbol                       = null,
    string?                       SortColumnName                   = null);
