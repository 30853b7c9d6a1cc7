/*
 * Holds an inspection carried out on a vehicle reception, with start and completion times, status,
 * summary, recommendations, the inspecting user and its InspectionItem list.
 */
namespace LorveVo.Core.Entities;

public class VehicleInspection
{
    public int Id { get; set; }
    public int VehicleReceptionId { get; set; }
    public string InspectionNumber { get; set; } = string.Empty;
    public DateTime StartedAtUtc { get; set; }
    /// <summary>
    /// Null until a completion time is set; StartedAtUtc has no initializer and holds
    /// DateTime.MinValue until assigned.
    /// </summary>
    public DateTime? CompletedAtUtc { get; set; }
    public string Status { get; set; } = string.Empty;
    public string Summary { get; set; } = string.Empty;
    public string Recommendations { get; set; } = string.Empty;
    public int InspectedByUserId { get; set; }
    public bool IsActive { get; set; } = true;
    public DateTime? UpdatedAtUtc { get; set; }
    public VehicleReception VehicleReception { get; set; } = null!;
    public User InspectedByUser { get; set; } = null!;
    public ICollection<InspectionItem> Items { get; set; } = new List<InspectionItem>();
}
