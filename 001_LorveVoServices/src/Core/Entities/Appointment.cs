/*
 * Plain data for a scheduled visit: a required customer, an optional vehicle, a UTC start time
 * with a length in minutes, free text and a status.
 */
namespace LorveVo.Core.Entities;

public class Appointment
{
    public int Id { get; set; }
    public int CustomerId { get; set; }
    public int? VehicleId { get; set; }
    public DateTime ScheduledAtUtc { get; set; }
    public int DurationMinutes { get; set; }
    public string ServiceType { get; set; } = string.Empty;
    public string Reason { get; set; } = string.Empty;
    public string Notes { get; set; } = string.Empty;
    /// <summary>
    /// New appointments start with this status text unless another is set.
    /// </summary>
    public string Status { get; set; } = "Programada";
    public bool IsActive { get; set; } = true;
    public int CreatedByUserId { get; set; }
    public DateTime? UpdatedAtUtc { get; set; }
    public Customer Customer { get; set; } = null!;
    public Vehicle? Vehicle { get; set; }
}
