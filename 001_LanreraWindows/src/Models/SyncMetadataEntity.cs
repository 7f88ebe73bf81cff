using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Lanrera.Windows.Models;

/// <summary>Sync progress of one account folder (id "account:folderrole", both lower case).</summary>
[Table("SyncMetadata")]
public class SyncMetadataEntity
{
    [Key]
    [MaxLength(320)]
    public string Id { get; set; } = string.Empty;

    [MaxLength(256)]
    public string AccountEmail { get; set; } = string.Empty;

    [MaxLength(64)]
    public string FolderRole { get; set; } = string.Empty;

    /// <summary>Highest UID fetched so far; only moves forward.</summary>
    public long LastFetchedUID { get; set; }

    public DateTime? LastSyncedAt { get; set; }

    public UserEntity? User { get; set; }
}
