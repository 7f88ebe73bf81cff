namespace Lanrera.Windows.Views.Workflow.SettingsPanels;

/// <summary>View-model row for one key + value pair with a delete button.</summary>
public sealed record KeyValueRowView(
    string Key,
    string Value,
    Action<string> SetKey,
    Action<string> SetValue,
    Action Delete,
    bool IsEnabled,
    Action ToggleEnabled);
