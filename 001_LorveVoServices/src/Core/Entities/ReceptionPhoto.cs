/*
 * Names one photo file attached to a vehicle reception, stored as a file name and a relative path.
 */
namespace LorveVo.Core.Entities;

public class ReceptionPhoto
{
    public int Id { get; set; }
    public int VehicleReceptionId { get; set; }
    public string FileName { get; set; } = string.Empty;
    public string RelativePath { get; set; } = string.Empty;
    public bool IsActive { get; set; } = true;
}
