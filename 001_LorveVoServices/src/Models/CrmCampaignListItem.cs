/*
 * Immutable record holding one campaign row; ScheduledLocal may be null.
 */
namespace LorveVo.Services.Models;

public sealed record CrmCampaignListItem(
    int Id,
    string Number,
    string Name,
    string Channel,
    string Segment,
    DateTime? ScheduledLocal,
    string Status,
    string Message);
