/*
 * One checked item inside a vehicle inspection, with category, name, status, technician notes and
 * recommendation, a SortOrder integer, and a collection of photos.
 */
namespace LorveVo.Core.Entities;

public class InspectionItem
{
    public int Id { get; set; }
    public int VehicleInspectionId { get; set; }
    public string Category { get; set; } = string.Empty;
    public string ItemName { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public string TechnicianNotes { get; set; } = string.Empty;
    public string Recommendation { get; set; } = string.Empty;
    public int SortOrder { get; set; }
    public bool IsActive { get; set; } = true;
    public DateTime? UpdatedAtUtc { get; set; }
    public VehicleInspection VehicleInspection { get; set; } = null!;
    /// <summary>
    /// Starts as an empty list, so photos can be added without first creating the collection.
    /// </summary>
    public ICollection<InspectionPhoto> Photos { get; set; } = new List<InspectionPhoto>();
}
