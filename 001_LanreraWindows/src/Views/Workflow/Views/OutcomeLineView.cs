namespace Lanrera.Windows.Views.Workflow.Views;

/// <summary>
/// One line of a step's outcome preview: a label, its value, and whether the value
/// is shown as a block.
/// </summary>
public sealed record OutcomeLineView(string Label, string Value, bool IsBlock);
