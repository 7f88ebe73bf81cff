using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Lanrera.Windows.ViewModels;

namespace Lanrera.Windows.Models;

/// <summary>
/// Message-level attachment row.
/// Implements <see cref="IMailAttachment"/>.
/// </summary>
[Table("EmailAttachments")]
public class EmailAttachmentEntity : IMailAttachment
{
    [Key]
    public Guid Id { get; set; } = Guid.NewGuid();

    [MaxLength(512)]
    public string? Filename { get; set; }

    [MaxLength(128)]
    public string? MimeType { get; set; }

    [MaxLength(256)]
    public string? ContentID { get; set; }

    public bool IsInline { get; set; }

    public byte[]? Data { get; set; }

    /// <summary>Optional path if saved externally.</summary>
    [MaxLength(1024)]
    public string? LocalPath { get; set; }

    /// <summary>IMAP BODY part id (e.g. &quot;1.2&quot;).</summary>
    [MaxLength(512)]
    public string? PartID { get; set; }

    /// <summary>
    /// Set separately from Data, so it can differ from DataLength, for example when Data is not
    /// loaded.
    /// </summary>
    public long Size { get; set; }

    /// <summary>
    /// Length of <see cref="Data"/> when it has payload; otherwise null.
    /// </summary>
    public long? DataLength => Data is { Length: > 0 } ? Data.Length : null;

    /// <summary>
    /// BodyId and Body link this attachment to the EmailBodyEntity that lists it in Attachments.
    /// </summary>
    public string? BodyId { get; set; }
    public EmailBodyEntity? Body { get; set; }
}
