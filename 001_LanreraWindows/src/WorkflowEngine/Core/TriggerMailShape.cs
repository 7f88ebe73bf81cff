namespace Lanrera.Windows.WorkflowEngine.Core;

/// <summary>
/// Minimum projection of an inbox row needed to evaluate email-arrived
/// triggers. Created per row by <see cref="EmailWorkflowTriggerSource"/>
/// from the joined <c>mails</c> + <c>mail_bodies</c>; consumed by
/// <see cref="EmailTriggerMatcher"/>.
/// </summary>
/// <remarks>
/// Most fields are pre-canonicalised at construction time (lowercased,
/// minute-truncated, bucket-encoded) so the matcher loop doesn't repeat
/// the work per rule × per mail. <see cref="Subject"/> is the one
/// exception — it stays raw because the contains / regex operators
/// have to see the actual case and Unicode.
///
/// Why not just hand the matcher a <see cref="Mail"/>: pulling that
/// across the engine layer would drag HtmlAgilityPack, full body
/// scans, attachment hydration etc into the matcher path. The shape
/// keeps the engine layer lean and the matcher loop tight enough to
/// run across thousands of rows × dozens of rules without killing
/// the inbox UI.
/// </remarks>
public sealed record TriggerMailShape(
	string IdTag,
	string Kind,
	string AccountTag,
	string FolderRole,
	DateTime? ReceivedAtMinute,
	string SizeBucket,
	int Attachments,
	string AttachmentKinds,
	string Subject,
	string SenderTag,
	int ToCount,
	bool IsRead,
	bool IsFlagged,
	bool IsOutgoing,
	bool HasBodyRow,
	bool IsReply,
	bool HasAiSummary)
{
	/// <summary>
	/// Compact identifier used by the cursor to make
	/// "have I seen this row?" a fast string compare.
	/// </summary>
	public string IdTag { get; init; } = IdTag;

	/// <summary>Lowercased <c>mails.Kind</c> (one of <c>mail</c> / <c>appointment</c> / <c>task</c> / <c>contact</c> / <c>note</c>).</summary>
	public string Kind { get; init; } = Kind;

	/// <summary>Stable per-account tag (<c>imap:&lt;id&gt;</c> / <c>ews:&lt;email&gt;</c> / etc).</summary>
	public string AccountTag { get; init; } = AccountTag;

	/// <summary>Lowercased role tag (<c>inbox</c> / <c>sent</c> / <c>drafts</c> / <c>deleted</c> / <c>other</c>).</summary>
	public string FolderRole { get; init; } = FolderRole;

	/// <summary>Minute-truncated <c>mails.ReceivedAt</c>; <c>null</c> when the row has none (drafts, contacts).</summary>
	public DateTime? ReceivedAtMinute { get; init; } = ReceivedAtMinute;

	/// <summary>
	/// Bucket tag from <see cref="EmailWorkflowTriggerSource.BucketFor"/>:
	/// <c>tiny</c> / <c>small</c> / <c>medium</c> / <c>large</c> / <c>huge</c>.
	/// Pre-computed so the matcher's size-range tests are string compares,
	/// not byte-against-int comparisons.
	/// </summary>
	public string SizeBucket { get; init; } = SizeBucket;

	/// <summary>Count of hydrated non-inline attachments. Drives the <c>HasAttachments</c> condition.</summary>
	public int Attachments { get; init; } = Attachments;

	/// <summary>
	/// Sorted lowercased extensions of every hydrated non-inline
	/// attachment, comma-joined (e.g. <c>pdf,png</c>). Empty when
	/// <see cref="Attachments"/> = 0. Hydrated lazily by the source —
	/// rows that haven't been opened yet emit an empty string and the
	/// matcher's attachment-type check short-circuits.
	/// </summary>
	public string AttachmentKinds { get; init; } = AttachmentKinds;

	/// <summary>
	/// Raw subject; the row's vendor <c>Preview</c> when there's no
	/// subject. Stays raw so contains / regex operators see Unicode +
	/// case as-is.
	/// </summary>
	public string Subject { get; init; } = Subject;

	/// <summary>
	/// Display name from the structured <c>mails.Sender</c> JSON. The
	/// matcher's text operators run on the lowercased copy; this is the
	/// raw form for diagnostics.
	/// </summary>
	public string SenderTag { get; init; } = SenderTag;

	/// <summary>Recipient count (envelope To + Cc). Drives the <c>ToCount</c> integer condition.</summary>
	public int ToCount { get; init; } = ToCount;

	/// <summary><c>mails.IsRead</c>.</summary>
	public bool IsRead { get; init; } = IsRead;

	/// <summary><c>mails.IsFlagged</c>.</summary>
	public bool IsFlagged { get; init; } = IsFlagged;

	/// <summary>
	/// <c>mails.IsOutgoing</c> column. The trigger semantics map this to
	/// "Account Owner" because the column is set true for mail the
	/// account owner sent.
	/// </summary>
	public bool IsOutgoing { get; init; } = IsOutgoing;

	/// <summary>True when the joined <c>mail_bodies</c> row exists. Stub vs hydrated signal.</summary>
	public bool HasBodyRow { get; init; } = HasBodyRow;

	/// <summary>
	/// True when the subject-looks-like-reply heuristic matches. The
	/// engine layer doesn't store an <c>InReplyToMessageId</c> column,
	/// so the condition mirrors the same Re/Fw/SV chain the UI uses.
	/// </summary>
	public bool IsReply { get; init; } = IsReply;

	/// <summary>
	/// True when a non-empty <c>Summary</c> entry exists in the
	/// <c>mail_ai_data</c> sidecar. Drives the
	/// <c>EmailTriggerCondition.HasAiData</c> check.
	/// </summary>
	public bool HasAiSummary { get; init; } = HasAiSummary;
}
