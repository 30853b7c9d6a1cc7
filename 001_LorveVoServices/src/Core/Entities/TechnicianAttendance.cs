/*
 * Records one attendance span for a technician, from clock-in to an optional clock-out, with break
 * minutes and notes.
 */
namespace LorveVo.Core.Entities;

public class TechnicianAttendance
{
    public int Id { get; set; }
    public int TechnicianId { get; set; }
    public DateTime ClockInUtc { get; set; }
    /// <summary>
    /// Null until a clock-out time is recorded.
    /// </summary>
    public DateTime? ClockOutUtc { get; set; }
    public int BreakMinutes { get; set; }
    public string Notes { get; set; } = string.Empty;
    public int CreatedByUserId { get; set; }
    public bool IsActive { get; set; } = true;
    public DateTime? UpdatedAtUtc { get; set; }
    public Technician Technician { get; set; } = null!;
}
