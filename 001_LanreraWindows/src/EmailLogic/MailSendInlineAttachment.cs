namespace Lanrera.Windows.EmailLogic;

/// <summary>An attachment that the recipient's mail client is hinted to
/// render INLINE — the canonical use is embedding an image referenced from
/// the HTML body via <c>cid:&lt;ContentId&gt;</c>. Mail clients that don't
/// support inline parts just show it as a regular attachment.</summary>
/// <param name="Data"><b>Required.</b> The raw bytes of the inline part.
/// For an embedded image, this is the image bytes.</param>
/// <param name="Filename"><b>Required.</b> Display name in the recipient's
/// mail client, used as a fallback when the client doesn't render the part
/// inline.</param>
/// <param name="ContentId"><b>Required.</b> MIME Content-ID, no angle
/// brackets. The HTML body refers to this part via
/// <c>&lt;img src="cid:…"&gt;</c>. Pick something globally unique
/// (a GUID without dashes works) — two parts with the same Content-ID
/// confuse the recipient's image resolver.</param>
public sealed record MailSendInlineAttachment(byte[] Data, string Filename, string ContentId);
