/*
 * Records a vehicle's check-in: received and estimated delivery times, mileage in, fuel level,
 * customer concern, damage, warning lights, belongings and internal notes, status, plus its photos
 * and diagnostics.
 */
namespace LorveVo.Core.Entities;

public class VehicleReception
{
    public int Id { get; set; }
    public string ReceptionNumber { get; set; } = string.Empty;
    public int VehicleId { get; set; }
    public DateTime ReceivedAtUtc { get; set; }
    public DateTime? EstimatedDeliveryAtUtc { get; set; }
    /// <summary>
    /// Not nullable, unlike FuelLevelPercent, so a new instance reads zero until it is set.
    /// </summary>
    public int MileageIn { get; set; }
    /// <summary>
    /// Nullable and unbounded here; null means no fuel level was recorded, which is distinct from
    /// zero.
    /// </summary>
    public int? FuelLevelPercent { get; set; }
    public string CustomerConcern { get; set; } = string.Empty;
    public string VisibleDamageNotes { get; set; } = string.Empty;
    public string WarningLights { get; set; } = string.Empty;
    public string BelongingsNotes { get; set; } = string.Empty;
    public string InternalNotes { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public int ReceivedByUserId { get; set; }
    public bool IsActive { get; set; } = true;
    public DateTime? UpdatedAtUtc { get; set; }
    public Vehicle Vehicle { get; set; } = null!;
    public ICollection<ReceptionPhoto> Photos { get; set; } = new List<ReceptionPhoto>();
    public ICollection<VehicleDiagnostic> Diagnostics { get; set; } = new List<VehicleDiagnostic>();
}
