/*
 * Records handing a vehicle back after a work order: delivery number, time, mileage, recipient,
 * condition and customer notes, and whether the final inspection was accepted.
 */
namespace LorveVo.Core.Entities;

public class VehicleDelivery
{
    public int Id { get; set; }
    public int WorkOrderId { get; set; }
    public int VehicleId { get; set; }
    public string DeliveryNumber { get; set; } = string.Empty;
    public DateTime DeliveredAtUtc { get; set; } = DateTime.UtcNow;
    public int? DeliveryMileage { get; set; }
    public string DeliveredTo { get; set; } = string.Empty;
    public string ConditionNotes { get; set; } = string.Empty;
    public string CustomerNotes { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to false on a new instance.
    /// </summary>
    public bool FinalInspectionAccepted { get; set; }
    public int DeliveredByUserId { get; set; }
    public bool IsActive { get; set; } = true;
    public WorkOrder WorkOrder { get; set; } = null!;
    public Vehicle Vehicle { get; set; } = null!;
}
