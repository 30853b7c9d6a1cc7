/*
 * Holds a technician's identity, contact details, hourly rate, commission percentage, hire date,
 * availability and active flag.
 */
namespace LorveVo.Core.Entities;

public class Technician
{
    public int Id { get; set; }
    public string Code { get; set; } = string.Empty;
    public string FullName { get; set; } = string.Empty;
    public string Specialty { get; set; } = string.Empty;
    public string Phone { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public decimal HourlyRate { get; set; }
    /// <summary>
    /// A percentage stored as a decimal; the class does not limit its range.
    /// </summary>
    public decimal CommissionPercent { get; set; }
    public DateTime? HireDateUtc { get; set; }
    public string Notes { get; set; } = string.Empty;
    /// <summary>
    /// Unlike IsActive, which starts true, IsAvailable starts false on a new instance.
    /// </summary>
    public bool IsAvailable { get; set; }
    public bool IsActive { get; set; } = true;
    public DateTime CreatedAtUtc { get; set; } = DateTime.UtcNow;
    public DateTime? UpdatedAtUtc { get; set; }
}
