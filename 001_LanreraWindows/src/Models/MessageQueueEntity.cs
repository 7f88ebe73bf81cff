using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Lanrera.Windows.Models;

/// <summary>A queued outgoing message of the account (table MessageQueue); the payload is JSON.</summary>
[Table("MessageQueue")]
public class MessageQueueEntity
{
    [Key]
    public Guid Id { get; set; } = Guid.NewGuid();

    [MaxLength(320)]
    public string? AccountEmail { get; set; }

    /// <summary>What the row queues (the outbox's send kind).</summary>
    [MaxLength(32)]
    public string? Kind { get; set; }

    public string? PayloadJson { get; set; }

    public DateTime QueuedAt { get; set; } = DateTime.UtcNow;
}
