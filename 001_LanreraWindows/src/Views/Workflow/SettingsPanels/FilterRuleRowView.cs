
namespace Lanrera.Windows.Views.Workflow.SettingsPanels;

/// <summary>View-model row for one link-filter rule: field/condition pickers
/// + optional value + delete button.</summary>
public sealed record FilterRuleRowView(
    IReadOnlyList<NodeOption> FieldOptions,
    IReadOnlyList<NodeOption> ConditionOptions,
    bool RequiresValue,
    string Value,
    Action<string> SetValue,
    Action Delete,
    bool IsEnabled,
    Action ToggleEnabled);
