namespace Lanrera.Windows.EmailLogic;

/// <summary>Issues hit while constructing a MimeMessage for an outgoing
/// message. Consumers can treat any non-zero field as "the message is
/// incomplete" so the send can abort rather than ship something the user
/// did not intend.</summary>
/// <param name="DroppedAttachments">Count of attachments that were
/// rejected.</param>
/// <param name="DroppedInline">Count of inline parts that were
/// rejected.</param>
/// <param name="DroppedRecipients">Count of rejected recipients.</param>
/// <param name="DroppedHeaders">Count of rejected custom headers.</param>
/// <param name="FirstDrop">Diagnostic — first individual drop formatted for
/// logs.</param>
public sealed record MimeBuildIssues(int DroppedAttachments, int DroppedInline,
                                     int DroppedRecipients, int DroppedHeaders,
                                     string? FirstDrop = null)
{
	/// <summary>
	/// Records compare by value, so any all-zero instance without FirstDrop equals None.
	/// </summary>
	public static readonly MimeBuildIssues None = new(0, 0, 0, 0);

	/// <summary>
	/// Only dropped attachments and inline parts count here; dropped recipients and headers do not,
	/// so (0, 0, 2, 1) gives false.
	/// </summary>
	public bool LosesContent => DroppedAttachments > 0 || DroppedInline > 0;

	/// <summary>
	/// Replaces the record's generated ToString and leaves out FirstDrop, so log lines carry the
	/// four counts only.
	/// </summary>
	public override string ToString() =>
		$"attach={DroppedAttachments} inline={DroppedInline} rcpt={DroppedRecipients} header={DroppedHeaders}";
}
