/*
 * Holds a notification for one target user, with category, severity, text, an optional source
 * record and due time, and read and dismissed flags with their times.
 */
namespace LorveVo.Core.Entities;

public class SystemNotification
{
    public int Id { get; set; }
    public string NotificationKey { get; set; } = string.Empty;
    public int TargetUserId { get; set; }
    public string Category { get; set; } = string.Empty;
    public string Severity { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public string SourceType { get; set; } = string.Empty;
    public int? SourceId { get; set; }
    public DateTime? DueAtUtc { get; set; }
    public DateTime GeneratedAtUtc { get; set; }
    /// <summary>
    /// Each flag has a matching nullable timestamp; nothing in this class sets a flag and its time
    /// together.
    /// </summary>
    public bool IsRead { get; set; }
    public DateTime? ReadAtUtc { get; set; }
    public bool IsDismissed { get; set; }
    public DateTime? DismissedAtUtc { get; set; }
    public bool IsActive { get; set; } = true;
    public DateTime? UpdatedAtUtc { get; set; }
}
