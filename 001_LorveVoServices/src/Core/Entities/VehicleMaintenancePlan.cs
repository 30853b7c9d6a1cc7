/*
 * Assigns a maintenance plan to a vehicle and records the last service and the next due date and
 * mileage for that pairing.
 */
namespace LorveVo.Core.Entities;

public class VehicleMaintenancePlan
{
    public int Id { get; set; }
    public int VehicleId { get; set; }
    public int MaintenancePlanId { get; set; }
    public DateTime? LastServiceDateUtc { get; set; }
    public int? LastServiceMileage { get; set; }
    /// <summary>
    /// Each of the four last and next values is nullable, so any one of them can be unknown on its
    /// own.
    /// </summary>
    public DateTime? NextDueDateUtc { get; set; }
    public int? NextDueMileage { get; set; }
    public string Status { get; set; } = string.Empty;
    public string Notes { get; set; } = string.Empty;
    public int CreatedByUserId { get; set; }
    public bool IsActive { get; set; } = true;
    public DateTime? UpdatedAtUtc { get; set; }
    public Vehicle Vehicle { get; set; } = null!;
    public MaintenancePlan MaintenancePlan { get; set; } = null!;
}
