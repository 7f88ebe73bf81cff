using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Lanrera.Windows.Models;

/// <summary>
/// A linked mail account (table Users of the user store), keyed by its address. The
/// <see cref="NotMappedAttribute"/> members are display state the settings screen fills per row.
/// </summary>
[Table("Users")]
public class UserEntity
{
    [Key]
    [MaxLength(256)]
    public string Email { get; set; } = string.Empty;

    public string? Name { get; set; }

    /// <summary>Mail provider: google, microsoft, naver, custom ... (lower case).</summary>
    [MaxLength(64)]
    public string? Provider { get; set; }

    public bool IsPrimary { get; set; }

    public bool IsLoggedIn { get; set; }

    public DateTime? LastLogin { get; set; }

    public DateTime? LinkedAt { get; set; }

    public string? ImapHost { get; set; }
    public int ImapPort { get; set; }
    public string? SmtpHost { get; set; }
    public int SmtpPort { get; set; }

    /// <summary>Login id when it differs from the address (password providers).</summary>
    public string? LoginUsername { get; set; }

    public byte[]? ProfileImage { get; set; }

    public ICollection<SyncMetadataEntity> SyncMetadata { get; set; } = new List<SyncMetadataEntity>();

    // ── row display state (settings account list) ─────────────

    [NotMapped] public bool IsReauthRequired { get; set; }
    [NotMapped] public bool CanReconnect { get; set; }
    [NotMapped] public string? AccountKindBadge { get; set; }
    [NotMapped] public string? AccountKindTooltip { get; set; }
    [NotMapped] public bool ShowsPermissionsGranted { get; set; }
    [NotMapped] public bool CanToggleMailboxLogin { get; set; }
    [NotMapped] public bool IsMailboxLoginAllowed { get; set; }
    [NotMapped] public string? MailboxLoginLabel { get; set; }
}
