/*
 * Immutable record of five strings for one column; two rows with identical fields compare equal.
 */
namespace Lanrera.Windows.Views.Workflow.SettingsPanels;

public sealed record ColumnRow(string Id, string Name, string TypeLabel, string TypeIcon, string TypeColorHex);
