/*
 * Immutable contact-log row; ContactedLocal is always set, while FollowUpLocal may be null.
 */
namespace LorveVo.Services.Models;

public sealed record CustomerContactListItem(
    int Id,
    DateTime ContactedLocal,
    string Customer,
    string Vehicle,
    string Channel,
    string Direction,
    string Subject,
    string Outcome,
    DateTime? FollowUpLocal,
    string Notes);
