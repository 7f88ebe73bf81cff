namespace Lanrera.Avalonia.Views.Calendar;

/// <summary>What the add-calendar sheet returns: the typed name and the picked colour (null when none was picked).</summary>
public sealed record CalendarCreateInput(string Name, string? ColorHex);
