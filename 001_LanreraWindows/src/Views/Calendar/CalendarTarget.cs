namespace Lanrera.Windows.Views.Calendar;

/// <summary>Identifies a calendar within an account, together with its provider.</summary>
public sealed record CalendarTarget(string AccountEmail, string CalendarId, string Provider);
