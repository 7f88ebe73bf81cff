using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Lanrera.Windows.Models.Insights;

/// <summary>
/// 读信时长埋点，落本地 sqlite 表 ReadTrackingEvents。
/// </summary>
[Table("ReadTrackingEvents")]
public class ReadTrackingEvent
{
    /// <summary>主键，默认随机 Guid。</summary>
    [Key]
    public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>关联邮箱账号地址。</summary>
    [MaxLength(320)]
    public string? AccountEmail { get; set; }

    /// <summary>关联邮件 ID。</summary>
    [MaxLength(128)]
    public string? EmailId { get; set; }

    /// <summary>事件时间（UTC）。</summary>
    public DateTime ReadAt { get; set; } = DateTime.UtcNow;

    /// <summary>来源路径。</summary>
    [MaxLength(32)]
    public string? Source { get; set; }

    /// <summary>
    /// 用户动作类型：open / forward / reply。
    /// </summary>
    [MaxLength(32)]
    public string? ActionType { get; set; }

    /// <summary>停留毫秒；测不到留 null。</summary>
    public long? DwellMs { get; set; }
}
