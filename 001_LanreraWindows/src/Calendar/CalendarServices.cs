/*
 * Defines the error raised at the Google Calendar API boundary and the internal JSON shapes that
 * Google Calendar and Outlook calendar responses deserialize into. The DTOs are plain property
 * bags with no logic of their own. Properties marked with JsonPropertyName bind to wire keys that
 * cannot or do not match the C# name, such as "self", "private", "@odata.*" and "@removed". The
 * rest bind according to the serializer options used by the caller. Paging and sync state come
 * back through NextPageToken and NextSyncToken for Google, and NextLink and DeltaLink for Outlook.
 */
using System.Text.Json.Serialization;

namespace Lanrera.Windows.Calendar
{
    /// <summary>
    /// Google Calendar API のエラー境界
    /// </summary>
    public sealed class CalendarApiException : Exception
    {
        /// <summary>
        /// Kind classifies the failure, StatusCode holds the HTTP status, and Body keeps the raw
        /// response text for diagnosis.
        /// </summary>
        public CalendarApiErrorKind Kind { get; }
        public int StatusCode { get; }
        public string Body { get; }

        /// <summary>
        /// The base message carries only the kind and status code, e.g. a 404 gives
        /// "CalendarAPIError(&lt;kind&gt;, 404)". The response body stays out of Message and is
        /// reachable only through Body.
        /// </summary>
        public CalendarApiException(CalendarApiErrorKind kind, int statusCode, string body)
            : base($"CalendarAPIError({kind}, {statusCode})")
        {
            Kind = kind;
            StatusCode = statusCode;
            Body = body;
        }
    }

    /// <summary>
    /// レスポンス DTO（JSON デシリアライズ先）
    /// </summary>
    internal sealed class GoogleCalendarListResponse
    {
        /// <summary>
        /// Starts as an empty list, so a response with no items key still yields a non-null
        /// collection to iterate. An explicit JSON null would overwrite it with null.
        /// </summary>
        public List<GoogleCalendarListItem> Items { get; set; } = new();
    }

    internal sealed class GoogleCalendarListItem
    {
        public string Id { get; set; } = "";
        public string? Summary { get; set; }
        public string? SummaryOverride { get; set; }
        public string? BackgroundColor { get; set; }
        public bool? Primary { get; set; }
        public string? AccessRole { get; set; }
        public bool? Hidden { get; set; }
    }

    /// <summary>
    /// One page of an events listing. A page carries either a NextPageToken to fetch the next page,
    /// or, at the end of a listing, a NextSyncToken for later incremental requests.
    /// </summary>
    internal sealed class EventListResponse
    {
        public List<EventItem> Items { get; set; } = new();
        public string? NextPageToken { get; set; }
        public string? NextSyncToken { get; set; }
    }

    /// <summary>
    /// Google sends a date-only value for all-day events and a dateTime value for timed ones. Both
    /// are kept as raw strings, so no parsing or time-zone conversion happens during
    /// deserialization.
    /// </summary>
    internal sealed class EventDate
    {
        public string? Date { get; set; }
        public string? DateTime { get; set; }
        public string? TimeZone { get; set; }
    }

    internal sealed class EventAttendee
    {
        public string? Email { get; set; }
        public string? DisplayName { get; set; }
        public string? ResponseStatus { get; set; }
        /// <summary>
        /// Bound from the API's "optional" flag; null when the key is absent, which is distinct
        /// from false.
        /// </summary>
        public bool? Optional { get; set; }
        public string? Comment { get; set; }
    }

    internal sealed class EventParticipant
    {
        public string? Email { get; set; }
        public string? DisplayName { get; set; }
        /// <summary>
        /// The wire key is "self", so the attribute binds it to a property with a different C#
        /// name.
        /// </summary>
        [JsonPropertyName("self")]
        public bool? SelfValue { get; set; }
    }

    internal sealed class EventReminderOverride
    {
        public string? Method { get; set; }
        public int? Minutes { get; set; }
    }

    internal sealed class EventReminders
    {
        public bool? UseDefault { get; set; }
        public List<EventReminderOverride>? Overrides { get; set; }
    }

    internal sealed class EventConferenceEntryPoint
    {
        public string? EntryPointType { get; set; }
        public string? Uri { get; set; }
        public string? Label { get; set; }
        public string? Pin { get; set; }
        public string? AccessCode { get; set; }
        public string? MeetingCode { get; set; }
        public string? Passcode { get; set; }
        public string? Password { get; set; }
    }

    /// <summary>
    /// Nested as conferenceSolution.key.type on the wire, one level deeper than the solution's
    /// Name.
    /// </summary>
    internal sealed class EventConferenceSolutionKey
    {
        public string? Type { get; set; }
    }

    internal sealed class EventConferenceSolution
    {
        public EventConferenceSolutionKey? Key { get; set; }
        public string? Name { get; set; }
    }

    internal sealed class EventConferenceData
    {
        public string? ConferenceId { get; set; }
        public string? Signature { get; set; }
        public string? Notes { get; set; }
        public List<EventConferenceEntryPoint>? EntryPoints { get; set; }
        public EventConferenceSolution? ConferenceSolution { get; set; }
    }

    internal sealed class EventSource
    {
        public string? Title { get; set; }
        public string? Url { get; set; }
    }

    internal sealed class EventAttachment
    {
        public string? FileId { get; set; }
        public string? FileUrl { get; set; }
        public string? MimeType { get; set; }
        public string? IconLink { get; set; }
        public string? Title { get; set; }
    }

    internal sealed class EventExtendedProperties
    {
        public Dictionary<string, string>? Shared { get; set; }
        /// <summary>
        /// "private" is a C# keyword, so the property uses another name and the attribute maps it
        /// back to the JSON key.
        /// </summary>
        [JsonPropertyName("private")]
        public Dictionary<string, string>? PrivateItems { get; set; }
    }

    internal sealed class EventItem
    {
        public string? Id { get; set; }
        public string? Status { get; set; }
        public string? Summary { get; set; }
        public string? Description { get; set; }
        public string? Location { get; set; }
        public EventDate? Start { get; set; }
        public EventDate? End { get; set; }
        public string? HtmlLink { get; set; }
        public string? HangoutLink { get; set; }
        public string? ColorId { get; set; }
        public List<string>? Recurrence { get; set; }
        public string? RecurringEventId { get; set; }
        public EventDate? OriginalStartTime { get; set; }
        public List<EventAttendee>? Attendees { get; set; }
        public EventParticipant? Organizer { get; set; }
        public EventParticipant? Creator { get; set; }
        public EventReminders? Reminders { get; set; }
        public string? Transparency { get; set; }
        public string? Visibility { get; set; }
        public bool? GuestsCanModify { get; set; }
        public string? Etag { get; set; }
        public int? Sequence { get; set; }
        public EventConferenceData? ConferenceData { get; set; }
        public EventSource? Source { get; set; }
        public List<EventAttachment>? Attachments { get; set; }
        public EventExtendedProperties? ExtendedProperties { get; set; }
        /// <summary>
        /// Creation and update timestamps stay as unparsed strings here.
        /// </summary>
        public string? Created { get; set; }
        public string? Updated { get; set; }
    }

    /// <summary>
    /// Only the new calendar's Id and Summary are read from a create response; other returned
    /// fields are ignored.
    /// </summary>
    internal sealed class GoogleCalendarCreateResponse
    {
        public string Id { get; set; } = "";
        public string? Summary { get; set; }
    }

    internal sealed class OutlookCalendarListResponse
    {
        /// <summary>
        /// Outlook (Microsoft Graph) wraps collections in a "value" array rather than "items".
        /// </summary>
        public List<OutlookCalendarItem> Value { get; set; } = new();
    }

    internal sealed class OutlookCalendarItem
    {
        public string Id { get; set; } = "";
        public string? Name { get; set; }
        public string? Color { get; set; }
        public bool? CanEdit { get; set; }
        public bool? IsDefaultCalendar { get; set; }
    }

    /// <summary>
    /// Graph paging: NextLink points to the next page of a delta or list query, and DeltaLink
    /// appears on the last page for the next incremental round.
    /// </summary>
    internal sealed class OutlookEventListResponse
    {
        public List<OutlookEventItem> Value { get; set; } = new();
        [JsonPropertyName("@odata.nextLink")]
        public string? NextLink { get; set; }
        [JsonPropertyName("@odata.deltaLink")]
        public string? DeltaLink { get; set; }
    }

    /// <summary>
    /// Graph splits a moment into a local date-time string and a separate time-zone name. Both are
    /// kept raw, so the pair must be read together to get an absolute time.
    /// </summary>
    internal sealed class OutlookDateTimeValue
    {
        public string? DateTime { get; set; }
        public string? TimeZone { get; set; }
    }

    internal sealed class OutlookLocation
    {
        public string? DisplayName { get; set; }
    }

    internal sealed class OutlookEmailAddress
    {
        public string? Address { get; set; }
        public string? Name { get; set; }
    }

    internal sealed class OutlookResponseStatus
    {
        public string? Response { get; set; }
        public string? Time { get; set; }
    }

    /// <summary>
    /// Type distinguishes required, optional and resource attendees, and Status holds the response
    /// plus the time it was given.
    /// </summary>
    internal sealed class OutlookAttendee
    {
        public string? Type { get; set; }
        public OutlookResponseStatus? Status { get; set; }
        public OutlookEmailAddress? EmailAddress { get; set; }
    }

    internal sealed class OutlookRecipient
    {
        public OutlookEmailAddress? EmailAddress { get; set; }
    }

    internal sealed class OutlookRemovedReason
    {
        public string? Reason { get; set; }
    }

    internal sealed class OutlookEventItem
    {
        public string? Id { get; set; }
        public string? Subject { get; set; }
        public string? BodyPreview { get; set; }
        public OutlookDateTimeValue? Start { get; set; }
        public OutlookDateTimeValue? End { get; set; }
        public bool? IsAllDay { get; set; }
        public OutlookLocation? Location { get; set; }
        public string? WebLink { get; set; }
        public string? ShowAs { get; set; }
        public string? ICalUId { get; set; }
        public string? SeriesMasterId { get; set; }
        public List<OutlookAttendee>? Attendees { get; set; }
        public OutlookRecipient? Organizer { get; set; }
        public string? CreatedDateTime { get; set; }
        public string? LastModifiedDateTime { get; set; }
        [JsonPropertyName("@odata.etag")]
        public string? Etag { get; set; }
        [JsonPropertyName("@removed")]
        public OutlookRemovedReason? Removed { get; set; }
    }
}
