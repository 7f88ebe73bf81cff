namespace Lanrera.Windows.EmailLogic;

/// <summary>A regular file attachment on an outgoing message.</summary>
/// <param name="Data"><b>Required.</b> The raw bytes the recipient will
/// receive when they open the file.</param>
/// <param name="Filename"><b>Required.</b> Display name surfaced in the
/// recipient's mail client as the attachment filename. Include the extension
/// so clients pick the right icon / handler.</param>
public sealed record MailSendAttachment(byte[] Data, string Filename);
