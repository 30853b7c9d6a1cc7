/*
 * Records one service performed on a vehicle, optionally tied to a work order, along with the next
 * service date and mileage planned after it.
 */
namespace LorveVo.Core.Entities;

public class MaintenanceRecord
{
    public int Id { get; set; }
    public int VehicleId { get; set; }
    /// <summary>
    /// Null when the service was logged without a work order; the WorkOrder navigation is nullable
    /// to match.
    /// </summary>
    public int? WorkOrderId { get; set; }
    public DateTime ServiceDateUtc { get; set; } = DateTime.UtcNow;
    public int? Mileage { get; set; }
    public string ServiceType { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public DateTime? NextServiceDateUtc { get; set; }
    public int? NextServiceMileage { get; set; }
    public string Notes { get; set; } = string.Empty;
    public int CreatedByUserId { get; set; }
    public bool IsActive { get; set; } = true;
    public Vehicle Vehicle { get; set; } = null!;
    public WorkOrder? WorkOrder { get; set; }
}
