/*
 * Outreach campaign data: a number, name, channel, target segment and message text, an optional
 * UTC schedule, a status string, the creating user and a soft-delete flag.
 */
namespace LorveVo.Core.Entities;

public class CrmCampaign
{
    public int Id { get; set; }
    public string CampaignNumber { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Channel { get; set; } = string.Empty;
    public string Segment { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public DateTime? ScheduledAtUtc { get; set; }
    public string Status { get; set; } = string.Empty;
    public int CreatedByUserId { get; set; }
    public bool IsActive { get; set; } = true;
    public DateTime CreatedAtUtc { get; set; } = DateTime.UtcNow;
}
