using System;

namespace Lanrera.Windows.Calendar;

/// <summary>
/// Calendar list item displayed on the sidebar (one per account)
/// </summary>
public sealed class SidebarCalendarItem : IEquatable<SidebarCalendarItem>
{
    /// <summary>Compound key (account::calendarid) — matches Remind.Id format</summary>
    public string Id { get; set; } = "";

    /// <summary>Account Email</summary>
    public string AccountEmail { get; set; } = "";

    /// <summary>ID of the provider-side calendar (empty string for local, Google calendarId)</summary>
    public string CalendarId { get; set; } = "";

    /// <summary>Display name</summary>
    public string Name { get; set; } = "";

    /// <summary>User color (hex)</summary>
    public string ColorHex { get; set; } = "#855EF7";

    /// <summary>Visibility — visible by default.</summary>
    public bool IsVisible { get; set; } = true;

    /// <summary>
    /// [WHY] Identifies the default calendar for write fallback.
    /// </summary>
    public bool IsPrimary { get; set; }

    /// <summary>
    /// Google access role: owner / writer / reader / freeBusyReader / none.
    /// </summary>
    public string? AccessRole { get; set; }

    /// <summary>
    /// [WHY] Distinguishes the calendar provider ("local" / "google") for each account.
    /// Null is treated like local (writable).
    /// </summary>
    public string? Provider { get; set; }

    /// <summary>
    /// [WHY] Canonical visibility-persistence key: "account::calendarid".
    /// The calendar part is taken after the first "::" of the given id, so compound ids persist under the same shape.
    /// Account email is trim+lowercase normalized so differently cased addresses map to the same key.
    /// </summary>
    public static string VisibilityKey(string accountEmail, string calendarId)
    {
        var acct = accountEmail.Trim().ToLowerInvariant();
        var cal = ExtractCalendarId(calendarId);
        return $"{acct}::{cal}";
    }

    /// <summary>
    /// [WHY] Write permission for this calendar.
    /// Local (or unset provider): writable.
    /// Google: only owner/writer can save.
    /// Other providers: read-only for reader/freeBusyReader/none, writable otherwise.
    /// </summary>
    public bool IsWritable
    {
        get
        {
            var provider = (Provider ?? "").Trim().ToLowerInvariant();
            var role = (AccessRole ?? "").Trim().ToLowerInvariant();

            // Local calendars are always writable.
            if (provider == "local" || provider == "")
            {
                return true;
            }

            if (provider == "google")
            {
                // Google roles are allow-listed: an unknown or missing role is read-only.
                return role == "owner" || role == "writer"; // explicit Google permission
            }

            // Other providers: explicit reader/free-busy/none roles are read-only.
            return role != "reader" && role != "freebusyreader" && role != "none";
        }
    }

    /// <summary>Returns the part after the first "::", or the input unchanged when there is none.</summary>
    public static string ExtractCalendarId(string raw)
    {
        var cci = raw.IndexOf("::", StringComparison.Ordinal);
        // "a::b::c" yields "b::c": only the first separator splits, so the calendar part keeps its
        // own "::".
        return cci >= 0 && cci + 2 <= raw.Length ? raw[(cci + 2)..] : raw;
    }

    /// <summary>VisibilityKey built from the item (used for settings persistence).</summary>
    public string VisibilityKeyValue => VisibilityKey(AccountEmail, CalendarId);

    public bool Equals(SidebarCalendarItem? other) =>
        other is not null &&
        Id == other.Id &&
        AccountEmail == other.AccountEmail &&
        CalendarId == other.CalendarId &&
        Name == other.Name &&
        ColorHex == other.ColorHex &&
        IsVisible == other.IsVisible &&
        IsPrimary == other.IsPrimary &&
        AccessRole == other.AccessRole &&
        Provider == other.Provider;

    public override bool Equals(object? obj) => Equals(obj as SidebarCalendarItem);

    /// <summary>
    /// AccessRole is left out of the hash; that only loosens bucketing, since Equals still compares
    /// it.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Id, AccountEmail, CalendarId, Name, ColorHex, IsVisible, IsPrimary, Provider);
}
