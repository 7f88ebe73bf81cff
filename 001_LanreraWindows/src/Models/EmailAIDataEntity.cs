using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Lanrera.Windows.Models;

/// <summary>
/// Persisted AI outputs for one email and language.
/// </summary>
[Table("EmailAIData")]
public class EmailAIDataEntity
{
    /// <summary>
    /// No default is assigned, so Id stays Guid.Empty unless set before saving.
    /// </summary>
    [Key]
    public Guid Id { get; set; }

    /// <summary>EmailEntity.Id.</summary>
    [MaxLength(128)]
    public string? EmailId { get; set; }

    public string? AiSummary { get; set; }

    public string? ActionJson { get; set; }

    public string? Status { get; set; }

    /// <summary>Language code, e.g. en | ua.</summary>
    [MaxLength(8)]
    public string Lang { get; set; } = "en";

    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;

    public EmailEntity? Email { get; set; }
}
