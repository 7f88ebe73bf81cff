using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Lanrera.Windows.Models;

/// <summary>
/// Message-level body row (1:1 with EmailEntity keyed by Id).
/// </summary>
[Table("EmailBodies")]
public class EmailBodyEntity
{
    /// <summary>Mirrors EmailEntity.Id.</summary>
    [Key]
    [MaxLength(128)]
    public string Id { get; set; } = string.Empty;

    public byte[]? Content { get; set; }

    [MaxLength(64)]
    public string? MimeType { get; set; }

    /// <summary>Comma-separated attachment id list, optional.</summary>
    public string? AttachmentIDs { get; set; }

    /// <summary>Raw text/plain (IMAP).</summary>
    public string? ImapPlainBody { get; set; }

    /// <summary>Raw text/html (IMAP).</summary>
    public string? ImapHtmlBody { get; set; }

    /// <summary>
    /// Stored separately from Content and the IMAP text bodies.
    /// </summary>
    public byte[]? RawMessageData { get; set; }

    /// <summary>Header-first: UI may show attachment chrome before inline graph exists.</summary>
    public bool HasAttachmentsHint { get; set; }

    /// <summary>Declared count (header-first UI).</summary>
    public short AttachmentsCount { get; set; }

    /// <summary>True once body parts have been downloaded and stored.</summary>
    public bool HasBodyContent { get; set; }

    /// <summary>
    /// Status text holds at most 16 characters.
    /// </summary>
    [MaxLength(16)]
    public string? BodyFetchStatus { get; set; }

    [MaxLength(2048)]
    public string? Subject { get; set; }

    public string? CcRecipients { get; set; }

    public string? BccRecipients { get; set; }

    public string? ReplyTo { get; set; }

    /// <summary>RFC 5322 Message-ID of the replied-to message (thread indicator).</summary>
    [MaxLength(256)]
    public string? InReplyToID { get; set; }

    /// <summary>
    /// True when this row is a lightweight header stub (no real body); not stored.
    /// Use <see cref="NeedsBodyLoad"/> to decide whether to fetch body.
    /// </summary>
    [NotMapped]
    public bool IsHeaderStub { get; set; }

    /// <summary>
    /// In-memory length hint; not stored.
    /// </summary>
    [NotMapped]
    public int? HtmlLenHint { get; set; }

    [NotMapped]
    public int? PlainLenHint { get; set; }

    [NotMapped]
    public int? ContentLenHint { get; set; }

    /// <summary>Hint or length of ImapHtmlBody; -1 if both unknown.</summary>
    [NotMapped]
    public int HtmlLength => HtmlLenHint ?? (ImapHtmlBody?.Length ?? -1);

    /// <summary>Same as <see cref="HtmlLength"/> for plain.</summary>
    [NotMapped]
    public int PlainLength => PlainLenHint ?? (ImapPlainBody?.Length ?? -1);

    /// <summary><c>Content</c> byte length hint.</summary>
    [NotMapped]
    public int ContentLength => ContentLenHint ?? (Content?.Length ?? -1);

    /// <summary>
    /// A null body or a header stub both need a fetch; HasBodyContent is not consulted.
    /// </summary>
    public static bool NeedsBodyLoad(EmailBodyEntity? body) =>
        body is null || body.IsHeaderStub;

    public EmailEntity? Email { get; set; }

    /// <summary>
    /// Starts empty so a new body can take attachments without allocating the list first.
    /// </summary>
    public ICollection<EmailAttachmentEntity> Attachments { get; set; } =
        new List<EmailAttachmentEntity>();
}
