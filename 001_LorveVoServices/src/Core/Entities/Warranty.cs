/*
 * Records a warranty issued for a work order on a vehicle, with type, description, a start date
 * and optional end date, optional mileage bounds and status.
 */
namespace LorveVo.Core.Entities;

public class Warranty
{
    public int Id { get; set; }
    public string WarrantyNumber { get; set; } = string.Empty;
    public int WorkOrderId { get; set; }
    public int VehicleId { get; set; }
    public string WarrantyType { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public DateTime StartDateUtc { get; set; }
    public DateTime? EndDateUtc { get; set; }
    public int? StartMileage { get; set; }
    public int? MileageLimit { get; set; }
    /// <summary>
    /// New warranties start with the status "Activa".
    /// </summary>
    public string Status { get; set; } = "Activa";
    public string Notes { get; set; } = string.Empty;
    public int CreatedByUserId { get; set; }
    public bool IsActive { get; set; } = true;
    public Vehicle Vehicle { get; set; } = null!;
}
