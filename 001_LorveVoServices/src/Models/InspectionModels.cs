/*
 * Mutable holders for an inspection list row with counts for each item status, and for a reception
 * choice. DiagnosticService.GetReceptionOptionsAsync fills the reception choice.
 */
namespace LorveVo.Services.Models;

public sealed class VehicleInspectionListItem
{
    public int Id { get; set; }
    public string InspectionNumber { get; set; } = string.Empty;
    public DateTime StartedAtLocal { get; set; }
    public string ReceptionNumber { get; set; } = string.Empty;
    public string LicensePlate { get; set; } = string.Empty;
    public string VehicleName { get; set; } = string.Empty;
    public string CustomerName { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public int CorrectCount { get; set; }
    public int RecommendedCount { get; set; }
    public int UrgentCount { get; set; }
    public int PendingCount { get; set; }
}

/// <summary>
/// Display joins the reception number, the plate, make and model, and the customer name with " · ",
/// as GetReceptionOptionsAsync builds it.
/// </summary>
public sealed class InspectionReceptionOption
{
    public int Id { get; set; }
    public string ReceptionNumber { get; set; } = string.Empty;
    public string Display { get; set; } = string.Empty;
}
