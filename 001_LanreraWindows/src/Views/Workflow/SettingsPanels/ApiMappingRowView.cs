
namespace Lanrera.Windows.Views.Workflow.SettingsPanels;

/// <summary>View-model row for one API response variable mapping.</summary>
public sealed record ApiMappingRowView(
    string VariableName,
    string JsonPath,
    IReadOnlyList<NodeOption> TypeOptions,
    Action<string> SetVariableName,
    Action<string> SetJsonPath,
    Action Delete);
