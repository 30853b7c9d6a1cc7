/*
 * Immutable records that carry one notification row and a summary of counts by read state and
 * severity.
 */
namespace LorveVo.Services.Models;

/// <summary>
/// DueLocal is nullable, so an item can have no due time.
/// </summary>
public sealed record NotificationListItem(
    int Id,
    string Category,
    string Severity,
    string Title,
    string Message,
    string SourceType,
    DateTime? DueLocal,
    bool IsRead,
    DateTime GeneratedLocal);

public sealed record NotificationSummary(
    int Unread,
    int Critical,
    int Warning,
    int Info);
