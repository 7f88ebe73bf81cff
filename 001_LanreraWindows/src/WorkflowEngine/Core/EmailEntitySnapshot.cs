namespace Lanrera.Windows.WorkflowEngine.Core;

/// <summary>
/// Engine-facing view of an email. Mirrors the iOS
/// <c>EmailEntitySnapshot</c> fields the workflow nodes read (sender,
/// subject, action label, folder, flags). View-model code converts from
/// MailKit's message summaries into this shape before invoking the
/// engine, so the engine never depends on MailKit directly.
/// </summary>
public sealed class EmailEntitySnapshot
{
    /// <summary>
    /// The list refers to the consts declared below it; because both are compile-time constants,
    /// their values are already fixed when this static field is initialised.
    /// </summary>
    public static readonly IReadOnlyList<string> SyntheticIdPrefixes = new[]
    {
        ScheduleIdPrefix,
        CalendarIdPrefix,
    };

    public const string ScheduleIdPrefix = "schedule-";
    public const string CalendarIdPrefix = "calendar-";

    /// <summary>
    /// The null! default means a snapshot built without Id carries null here. Consumers check it
    /// with string.IsNullOrEmpty.
    /// </summary>
    public string Id { get; init; } = null!;
    public string? AccountEmail { get; init; }
    public string? Email { get; init; }       // sender address
    public string? Sender { get; init; }      // sender display name
    public string? Subject { get; init; }
    public DateTime? Timestamp { get; init; }
    public string? Inbox { get; init; }
    public string? InboxType { get; init; }
    public string? Action { get; init; }
    public string? AiSummary { get; init; }
    public bool IsOutgoing { get; init; }
    public string? FolderRole { get; init; }
    public bool IsRead { get; init; }
    public bool IsFlagged { get; init; }

    /// <summary>Raw To header value, comma- or semicolon-separated.</summary>
    public string? ToRecipients { get; init; }

    /// <summary>Raw Cc header value, comma- or semicolon-separated.</summary>
    public string? CcRecipients { get; init; }

    /// <summary>Cached server threadId in the row's folder. Populated on
    /// hydrate; 0 means "unknown — compute on demand".</summary>
    public long ThreadId { get; init; }
    /// <summary>
    /// RedactingBody copies every field except the three body fields. Any property added to this
    /// class must also be added there, or redacted copies will silently drop it.
    /// </summary>
    public long Uid { get; init; }

    /// <summary>Plain-text body content.</summary>
    public string? BodyPlainText { get; init; }

    /// <summary>HTML body content.</summary>
    public string? BodyHtml { get; init; }

    /// <summary>MIME content type of the body part.</summary>
    public string? BodyMimeType { get; init; }

    /// <summary>
    /// The text the AI workflow nodes dispatch on, with a best-effort
    /// fallback: plain text when present, otherwise the HTML body
    /// stripped to plain text. Covers the iOS-side `htmlToPlainText`
    /// helper that runs before `emailClassifyNode`.
    /// </summary>
    public string? BodyTextForAi => _bodyTextForAi ??= BodyTextFor(BodyPlainText, BodyHtml);
    /// <summary>
    /// Caches the resolved text on first read. A null result is not cached, so that case runs the
    /// resolver again on every read. Edits to the body fields after the first read are never seen,
    /// which holds because they are init-only.
    /// </summary>
    private string? _bodyTextForAi;

    /// <summary>
    /// Same best-effort resolver as <see cref="BodyTextForAi"/>, exposed
    /// as a static so the categoriser can pick a non-empty text source
    /// when the entity has plain text but the categoriser was given
    /// only the HTML body (or vice versa).
    /// </summary>
    public static string? BodyTextFor(string? plain, string? html)
    {
        // A plain body of only whitespace falls through to the HTML, so HTML wins over a blank
        // plain part.
        if (!string.IsNullOrWhiteSpace(plain)) return plain;
        // With no usable HTML, the original plain value is returned as it was (null, empty or
        // whitespace), never a substitute.
        if (string.IsNullOrWhiteSpace(html)) return plain;
        // Each closing td/th tag becomes a space first, so adjacent table cells don't run
        // together. For example, "<td>a</td><td>b</td>" yields "a b" rather than "ab".
        var stripped = Lanrera.Windows.EmailControl.Html.HtmlSanitizerUtil
            .ExtractPlainTextFromHtml(TableCellEnd.Replace(html, " "));
        // If stripping leaves nothing, for example markup with no text, the method falls back to
        // the plain value.
        return stripped.Length > 0 ? stripped : plain;
    }
    private static readonly System.Text.RegularExpressions.Regex TableCellEnd =
        new(@"</t[dh]\s*>", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);

    /// <summary>True when a body row exists for this message (so the
    /// detail-fetcher can skip the IMAP round-trip).</summary>
    public bool HasBodyRow { get; init; }

    /// <summary>True when the message has at least one attachment.</summary>
    public bool HasAttachment { get; init; }

    /// <summary>
    /// Number of attachments on a synthetic schedule-trigger snapshot
    /// (0 = declined attachments or no attachable inputs upstream, >0 =
    /// accepted). Ignored for email triggers, where AttachmentNames
    /// carries the actual list.
    /// </summary>
    public int AttachmentCount { get; init; }

    /// <summary>Copy of this snapshot with the body fields cleared.</summary>
    public EmailEntitySnapshot RedactingBody() => new()
    {
        Id = Id,
        AccountEmail = AccountEmail,
        Email = Email,
        Sender = Sender,
        Subject = Subject,
        Timestamp = Timestamp,
        Inbox = Inbox,
        InboxType = InboxType,
        Action = Action,
        AiSummary = AiSummary,
        IsOutgoing = IsOutgoing,
        FolderRole = FolderRole,
        IsRead = IsRead,
        IsFlagged = IsFlagged,
        ToRecipients = ToRecipients,
        CcRecipients = CcRecipients,
        ThreadId = ThreadId,
        Uid = Uid,
        BodyPlainText = null,
        BodyHtml = null,
        BodyMimeType = null,
        HasBodyRow = HasBodyRow,
        HasAttachment = HasAttachment,
        AttachmentCount = AttachmentCount,
        AttachmentNames = AttachmentNames,
        RfcMessageId = RfcMessageId,
        InReplyToMessageId = InReplyToMessageId,
        ReferencesMessageIds = ReferencesMessageIds,
    };

    /// <summary>Sender domain extracted from <see cref="Email"/>.</summary>
    public string? SenderDomain
    {
        get
        {
            // A null or empty address yields null before Split runs.
            if (string.IsNullOrEmpty(Email)) return null;
            var parts = Email.Split('@');
            return parts.Length == 2 ? parts[1] : null;
        }
    }

    /// <summary>Subject with leading Re:/Fwd: stripped, for grouping.</summary>
    public string? CleanSubject
    {
        get
        {
            if (Subject is null) return null;
            var s = Subject;
            // Matching is ordinal and covers only these exact spellings, so "re:" or "Fw :" is
            // kept.
            string[] prefixes = { "Re:", "RE:", "Fwd:", "FWD:", "Fw:", "FW:" };
            bool stripped;
            do
            {
                stripped = false;
                foreach (var p in prefixes)
                {
                    // Every prefix is checked on each pass, and the loop repeats until a pass
                    // removes nothing. Stacked prefixes all go: "Re: Fwd: RE: Hi" becomes "Hi".
                    if (s.StartsWith(p, StringComparison.Ordinal))
                    {
                        // Trim after each cut lets the next prefix match at position 0. Leading
                        // spaces before the first prefix are never trimmed, so " Re: x" stays as
                        // it is.
                        s = s[p.Length..].Trim();
                        stripped = true;
                    }
                }
            } while (stripped);
            return s;
        }
    }

    // ---------------------- Factories ----------------------

    /// <summary>Build a placeholder snapshot for a schedule trigger. Carries
    /// the account email so any <see cref="EmailSendNode"/> downstream still
    /// has a sender to mail from.</summary>
    public static EmailEntitySnapshot ScheduleSnapshot(string? accountEmail) => new()
    {
        Id = ScheduleIdPrefix + Guid.NewGuid().ToString("N"),
        AccountEmail = accountEmail,
        Timestamp = DateTime.UtcNow,
        IsOutgoing = false,
    };

    /// <summary>
    /// Each read builds a new snapshot with a fresh id, so two reads never compare equal by Id.
    /// </summary>
    public static EmailEntitySnapshot ScheduleEmpty => ScheduleSnapshot(null);

    /// <summary>An empty placeholder for nodes that don't need
    /// real trigger data (manual run pre-flight).</summary>
    public static EmailEntitySnapshot Empty => new()
    {
        IsOutgoing = false,
    };

    // ---------------------- Workflow-control identities ----------------------
    // No parallel email-shaped primitive types: these two synthetic-snapshot
    // families (schedule + calendar) are the complete workflow-control
    // vocabulary (DOC-23 §3; no-divergence rule). A snapshot exists by virtue
    // of a *control* trigger iff its Id carries one of these prefixes.

    /// <summary>True when <paramref name="id"/> carries a synthetic
    /// workflow-control prefix (schedule- / calendar-).</summary>
    public static bool HasSyntheticIdPrefix(string? id)
    {
        // A null or empty id is not prefixed. The instance check IsSyntheticTrigger covers empty
        // ids on its own.
        if (string.IsNullOrEmpty(id)) return false;
        foreach (var p in SyntheticIdPrefixes)
            if (id.StartsWith(p, StringComparison.Ordinal)) return true;
        return false;
    }

    /// <summary>True when this snapshot exists by virtue of a
    /// workflow-control trigger (schedule/calendar) — empty id, or one of
    /// the synthetic prefixes — rather than a real email trigger. WF-A-02:
    /// the ONE place all such checks live.</summary>
    public bool IsSyntheticTrigger =>
        string.IsNullOrEmpty(Id) || HasSyntheticIdPrefix(Id);

    /// <summary>Attachment filenames from the trigger email. Populated by
    /// the hydrate path; empty when no attachments or when snapshot was
    /// built from cached metadata that didn't carry filenames.</summary>
    public IReadOnlyList<string> AttachmentNames { get; init; } = Array.Empty<string>();

    /// <summary>RFC 5322 Message-ID of THIS message (raw header value,
    /// brackets included — Message-ID is unique and unfoldable, so no
    /// normalization; matches the upsert's case-insensitive compare).
    /// Null when the inbound message carried none.</summary>
    public string? RfcMessageId { get; init; }

    /// <summary>Message-ID of the message this one replies to (raw,
    /// brackets and whitespace preserved), from the In-Reply-To header.
    /// Null for a fresh thread start.</summary>
    public string? InReplyToMessageId { get; init; }

    /// <summary>Message-IDs from the References header, in order (the
    /// thread's ancestors, root first). Compared byte-exact on receive.</summary>
    public IReadOnlyList<string> ReferencesMessageIds { get; init; } = Array.Empty<string>();
}
