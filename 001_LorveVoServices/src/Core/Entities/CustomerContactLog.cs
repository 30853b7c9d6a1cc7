/*
 * One logged contact with a customer, optionally about a vehicle: channel, direction, subject,
 * notes and outcome, a UTC contact time defaulting to construction time, and an optional follow-up
 * time.
 */
namespace LorveVo.Core.Entities;

public class CustomerContactLog
{
    public int Id { get; set; }
    public int CustomerId { get; set; }
    public int? VehicleId { get; set; }
    public string Channel { get; set; } = string.Empty;
    public string Direction { get; set; } = string.Empty;
    public string Subject { get; set; } = string.Empty;
    public string Notes { get; set; } = string.Empty;
    public string Outcome { get; set; } = string.Empty;
    public DateTime ContactedAtUtc { get; set; } = DateTime.UtcNow;
    public DateTime? FollowUpAtUtc { get; set; }
    public int CreatedByUserId { get; set; }
    public bool IsActive { get; set; } = true;
    public Customer Customer { get; set; } = null!;
    public Vehicle? Vehicle { get; set; }
}
