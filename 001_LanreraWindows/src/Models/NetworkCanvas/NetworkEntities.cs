using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Lanrera.Windows.Models.NetworkCanvas;

// Contact-network tables of one account's mail store. A contact is one primary address per
// account (unique index in EmailDbContext); aliases, tags and metrics hang off it.

/// <summary>A person the account exchanges mail with (table NetworkContacts).</summary>
[Table("NetworkContacts")]
public class NetworkContactEntity
{
    [Key]
    public Guid Id { get; set; } = Guid.NewGuid();

    [MaxLength(320)]
    public string AccountEmail { get; set; } = string.Empty;

    /// <summary>Normalized (lower case) address.</summary>
    [MaxLength(320)]
    public string PrimaryEmail { get; set; } = string.Empty;

    [MaxLength(256)]
    public string? DisplayName { get; set; }

    public DateTime FirstSeenAt { get; set; } = DateTime.UtcNow;

    public DateTime LastSeenAt { get; set; } = DateTime.UtcNow;

    public ICollection<NetworkContactAliasEntity> Aliases { get; set; } = new List<NetworkContactAliasEntity>();
    public ICollection<NetworkContactTagEntity> Tags { get; set; } = new List<NetworkContactTagEntity>();
    public ICollection<NetworkContactMetricEntity> Metrics { get; set; } = new List<NetworkContactMetricEntity>();
}

/// <summary>Another address of the same contact (table NetworkContactAliases).</summary>
[Table("NetworkContactAliases")]
public class NetworkContactAliasEntity
{
    [Key]
    public Guid Id { get; set; } = Guid.NewGuid();

    public Guid ContactId { get; set; }

    [MaxLength(320)]
    public string Email { get; set; } = string.Empty;

    public NetworkContactEntity? Contact { get; set; }
}

/// <summary>A label put on a contact (table NetworkContactTags).</summary>
[Table("NetworkContactTags")]
public class NetworkContactTagEntity
{
    [Key]
    public Guid Id { get; set; } = Guid.NewGuid();

    public Guid ContactId { get; set; }

    [MaxLength(128)]
    public string Tag { get; set; } = string.Empty;

    public NetworkContactEntity? Contact { get; set; }
}

/// <summary>
/// Mail counts with a contact over one period (table NetworkContactMetrics): PeriodType "all" is
/// the all-time row, "daily" rows start at PeriodStart.
/// </summary>
[Table("NetworkContactMetrics")]
public class NetworkContactMetricEntity
{
    [Key]
    public Guid Id { get; set; } = Guid.NewGuid();

    public Guid ContactId { get; set; }

    [MaxLength(16)]
    public string PeriodType { get; set; } = "all";

    public DateTime PeriodStart { get; set; }

    public int SentCount { get; set; }

    public int ReceivedCount { get; set; }

    public int ReplyCount { get; set; }

    public NetworkContactEntity? Contact { get; set; }
}

/// <summary>One mail exchanged with a contact (table NetworkInteractions).</summary>
[Table("NetworkInteractions")]
public class NetworkInteractionEntity
{
    [Key]
    public Guid Id { get; set; } = Guid.NewGuid();

    [MaxLength(320)]
    public string AccountEmail { get; set; } = string.Empty;

    public Guid ContactId { get; set; }

    /// <summary>EmailEntity.Id of the mail.</summary>
    [MaxLength(128)]
    public string? EmailId { get; set; }

    /// <summary>"inbound" (received from the contact) or "outbound" (sent to the contact).</summary>
    [MaxLength(8)]
    public string Direction { get; set; } = string.Empty;

    public DateTime OccurredAt { get; set; }

    public NetworkContactEntity? Contact { get; set; }
}

/// <summary>An organization of contacts (table NetworkOrganizations).</summary>
[Table("NetworkOrganizations")]
public class NetworkOrganizationEntity
{
    [Key]
    public Guid Id { get; set; } = Guid.NewGuid();

    [MaxLength(320)]
    public string AccountEmail { get; set; } = string.Empty;

    [MaxLength(256)]
    public string Name { get; set; } = string.Empty;

    [MaxLength(256)]
    public string? Domain { get; set; }

    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;

    public ICollection<NetworkOrganizationMembershipEntity> Members { get; set; } = new List<NetworkOrganizationMembershipEntity>();
}

/// <summary>A contact's membership in an organization (table NetworkOrganizationMemberships).</summary>
[Table("NetworkOrganizationMemberships")]
public class NetworkOrganizationMembershipEntity
{
    [Key]
    public Guid Id { get; set; } = Guid.NewGuid();

    public Guid OrganizationId { get; set; }

    public Guid ContactId { get; set; }

    public NetworkOrganizationEntity? Organization { get; set; }

    public NetworkContactEntity? Contact { get; set; }
}

/// <summary>A saved layout of the network canvas (table NetworkLayoutSnapshots).</summary>
[Table("NetworkLayoutSnapshots")]
public class NetworkLayoutSnapshotEntity
{
    [Key]
    public Guid Id { get; set; } = Guid.NewGuid();

    [MaxLength(320)]
    public string AccountEmail { get; set; } = string.Empty;

    /// <summary>JSON of the node positions.</summary>
    public string? LayoutJson { get; set; }

    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}

/// <summary>How far the network build has read the account's mail (table NetworkProcessingCheckpoints).</summary>
[Table("NetworkProcessingCheckpoints")]
public class NetworkProcessingCheckpointEntity
{
    [Key]
    [MaxLength(320)]
    public string AccountEmail { get; set; } = string.Empty;

    /// <summary>Timestamp of the last mail folded into the network.</summary>
    public DateTime? LastProcessedAt { get; set; }

    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
}

/// <summary>Saved state of the network workspace (table NetworkWorkspaces).</summary>
[Table("NetworkWorkspaces")]
public class NetworkWorkspaceEntity
{
    [Key]
    public Guid Id { get; set; } = Guid.NewGuid();

    [MaxLength(320)]
    public string AccountEmail { get; set; } = string.Empty;

    /// <summary>JSON of the workspace state.</summary>
    public string? StateJson { get; set; }

    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
}
