/*
 * Value-equality struct that identifies a cell by its row id and column id.
 */
namespace Lanrera.Windows.Views.Workflow.Views;

public readonly record struct SheetCellPosition(string RowId, string ColumnId);
