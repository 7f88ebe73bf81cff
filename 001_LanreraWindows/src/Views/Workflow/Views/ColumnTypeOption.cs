/*
 * Immutable option record carrying a key, a label and a selection flag; Icon defaults to an empty
 * string.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Material.Icons;

namespace Lanrera.Windows.Views.Workflow.Views;

public sealed record ColumnTypeOption(string Key, string Label, bool IsSelected, string Icon = "");
