namespace Lanrera.Avalonia.Views.Settings;

/// <summary>One row of an organization sheet list: the initials badge, the type label and the text.</summary>
public sealed record OrganizationSheetListItem(string Initials, string TypeLabel, string Text);
