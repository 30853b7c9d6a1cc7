/*
 * Tracks a scheduled follow-up contact about a vehicle, optionally for a work order, with channel,
 * status, satisfaction score, reported issue and comments.
 */
namespace LorveVo.Core.Entities;

public class ServiceFollowUp
{
    public int Id { get; set; }
    public int VehicleId { get; set; }
    public int? WorkOrderId { get; set; }
    public string FollowUpNumber { get; set; } = string.Empty;
    public DateTime ScheduledAtUtc { get; set; }
    public string Channel { get; set; } = string.Empty;
    public string Status { get; set; } = "Pendiente";
    /// <summary>
    /// Nullable, so a follow-up with no score yet is distinct from any recorded number; the class
    /// puts no range on it.
    /// </summary>
    public int? SatisfactionScore { get; set; }
    public bool IssueReported { get; set; }
    public string CustomerComments { get; set; } = string.Empty;
    public string ResolutionNotes { get; set; } = string.Empty;
    public DateTime? CompletedAtUtc { get; set; }
    public int CreatedByUserId { get; set; }
    public bool IsActive { get; set; } = true;
    public DateTime? UpdatedAtUtc { get; set; }
    public Vehicle Vehicle { get; set; } = null!;
}
