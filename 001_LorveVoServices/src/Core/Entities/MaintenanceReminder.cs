/*
 * Holds a reminder for a vehicle that falls due by date, by mileage or both, optionally tied to a
 * maintenance record.
 */
namespace LorveVo.Core.Entities;

public class MaintenanceReminder
{
    public int Id { get; set; }
    public int VehicleId { get; set; }
    public int? MaintenanceRecordId { get; set; }
    public string ReminderType { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public DateTime? DueDateUtc { get; set; }
    public int? DueMileage { get; set; }
    /// <summary>
    /// New instances start with the status string "Pendiente" rather than an empty string.
    /// </summary>
    public string Status { get; set; } = "Pendiente";
    public DateTime? CompletedAtUtc { get; set; }
    public int CreatedByUserId { get; set; }
    public bool IsActive { get; set; } = true;
    public DateTime? UpdatedAtUtc { get; set; }
    public Vehicle Vehicle { get; set; } = null!;
}
