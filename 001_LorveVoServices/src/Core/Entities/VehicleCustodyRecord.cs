/*
 * Tracks where a vehicle and its keys are kept while in custody: key tag, parking zone and spot,
 * key location, and who received and released it, and when.
 */
namespace LorveVo.Core.Entities;

public class VehicleCustodyRecord
{
    public int Id { get; set; }
    public int VehicleId { get; set; }
    public int? VehicleReceptionId { get; set; }
    public string KeyTag { get; set; } = string.Empty;
    public string ParkingZone { get; set; } = string.Empty;
    public string ParkingSpot { get; set; } = string.Empty;
    public string KeyLocation { get; set; } = string.Empty;
    public string Notes { get; set; } = string.Empty;
    public DateTime ReceivedAtUtc { get; set; } = DateTime.UtcNow;
    public int ReceivedByUserId { get; set; }
    /// <summary>
    /// Both release fields stay null until a release is recorded.
    /// </summary>
    public DateTime? ReleasedAtUtc { get; set; }
    public int? ReleasedByUserId { get; set; }
    public bool IsActive { get; set; } = true;
    public DateTime? UpdatedAtUtc { get; set; }
    public Vehicle Vehicle { get; set; } = null!;
    public VehicleReception? VehicleReception { get; set; }
}
