namespace Lanrera.Windows.Views.Workflow.ViewModels;

/// <summary>
/// An organization offered in the trigger pickers: Id is what a node stores, ColorHex the badge
/// colour (empty means the accent colour).
/// </summary>
public sealed record OrganizationItem(
    string Id,
    string Name,
    int MemberCount,
    string ColorHex);
