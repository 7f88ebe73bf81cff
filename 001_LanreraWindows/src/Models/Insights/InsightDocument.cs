using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Lanrera.Windows.Models.Insights;

/// <summary>One generated insight report of an account (table InsightDocuments); its sections hang off it.</summary>
[Table("InsightDocuments")]
public class InsightDocument
{
    [Key]
    public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>Account whose store holds the document.</summary>
    [MaxLength(320)]
    public string? AccountEmail { get; set; }

    /// <summary>Comma-separated accounts the report covers.</summary>
    public string? AccountEmails { get; set; }

    /// <summary>Raw value of the period type (InsightPeriodType).</summary>
    [MaxLength(32)]
    public string? PeriodType { get; set; }

    public DateTime PeriodStart { get; set; }

    public DateTime PeriodEnd { get; set; }

    public DateTime GeneratedAt { get; set; } = DateTime.UtcNow;

    public string? Title { get; set; }

    /// <summary>JSON of the document meta (calc rule; title and accounts of older documents).</summary>
    public string? SummaryJson { get; set; }

    public ICollection<InsightSection> Sections { get; set; } = new List<InsightSection>();
}

/// <summary>One computed section of an insight document (table InsightSections).</summary>
[Table("InsightSections")]
public class InsightSection
{
    [Key]
    public Guid Id { get; set; } = Guid.NewGuid();

    public Guid DocumentId { get; set; }

    /// <summary>Raw value of the section type (InsightSectionType).</summary>
    [MaxLength(64)]
    public string SectionType { get; set; } = string.Empty;

    /// <summary>Position in the document.</summary>
    public int Order { get; set; }

    /// <summary>JSON of the section's data class.</summary>
    public string? DataJson { get; set; }

    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;

    public InsightDocument? Document { get; set; }
}

/// <summary>A running count of one insight event of an account (table InsightEventCounters).</summary>
[Table("InsightEventCounters")]
public class InsightEventCounter
{
    [Key]
    public Guid Id { get; set; } = Guid.NewGuid();

    [MaxLength(320)]
    public string? AccountEmail { get; set; }

    [MaxLength(64)]
    public string EventKey { get; set; } = string.Empty;

    public long Count { get; set; }

    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
}
