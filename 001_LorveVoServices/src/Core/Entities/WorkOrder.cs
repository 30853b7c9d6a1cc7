/*
 * Holds a job opened from a reception and a quote, optionally assigned to a technician and a
 * service bay, with status, priority, timeline, notes, its WorkOrderItem lines and a row version
 * array.
 */
namespace LorveVo.Core.Entities;

public class WorkOrder
{
    public int Id { get; set; }
    public string WorkOrderNumber { get; set; } = string.Empty;
    public int VehicleReceptionId { get; set; }
    public int QuoteId { get; set; }
    /// <summary>
    /// Both assignments are nullable, matching nullable navigations, so an order can exist before a
    /// technician or bay is set.
    /// </summary>
    public int? TechnicianId { get; set; }
    public int? ServiceBayId { get; set; }
    public string Status { get; set; } = string.Empty;
    public string Priority { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to construction time, while the start, completion and estimated delivery times stay
    /// null until assigned.
    /// </summary>
    public DateTime OpenedAtUtc { get; set; } = DateTime.UtcNow;
    public DateTime? StartedAtUtc { get; set; }
    public DateTime? CompletedAtUtc { get; set; }
    public DateTime? EstimatedDeliveryUtc { get; set; }
    public string InternalNotes { get; set; } = string.Empty;
    public string QualityControlNotes { get; set; } = string.Empty;
    public int CreatedByUserId { get; set; }
    public bool IsActive { get; set; } = true;
    public DateTime? UpdatedAtUtc { get; set; }
    public byte[] RowVersion { get; set; } = Array.Empty<byte>();
    public VehicleReception VehicleReception { get; set; } = null!;
    public Quote Quote { get; set; } = null!;
    public Technician? Technician { get; set; }
    public ServiceBay? ServiceBay { get; set; }
    public ICollection<WorkOrderItem> Items { get; set; } = new List<WorkOrderItem>();
}
