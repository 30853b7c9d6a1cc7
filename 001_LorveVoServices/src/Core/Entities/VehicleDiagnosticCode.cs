/*
 * One code recorded on a diagnostic, with description, system, status, creating user and creation
 * time.
 */
namespace LorveVo.Core.Entities;

public class VehicleDiagnosticCode
{
    public int Id { get; set; }
    public int VehicleDiagnosticId { get; set; }
    public string Code { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string System { get; set; } = string.Empty;
    /// <summary>
    /// New codes start with the status "Detectado".
    /// </summary>
    public string Status { get; set; } = "Detectado";
    public bool IsActive { get; set; } = true;
    public int CreatedByUserId { get; set; }
    public DateTime CreatedAtUtc { get; set; } = DateTime.UtcNow;
}
