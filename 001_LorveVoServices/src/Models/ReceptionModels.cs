namespace LorveVo.Services.Models;

public sealed class VehicleReceptionListItem
{
    public int Id { get; set; }
    public string ReceptionNumber { get; set; } = string.Empty;
    public DateTime ReceivedAtLocal { get; set; }
    public int MileageIn { get; set; }
    /// <summary>
    /// Null means no reading was taken. 0 is a real reading.
    /// </summary>
    public int? FuelLevelPercent { get; set; }
    public string Status { get; set; } = string.Empty;
    public string LicensePlate { get; set; } = string.Empty;
    public string VehicleName { get; set; } = string.Empty;
    public string CustomerName { get; set; } = string.Empty;
    public int PhotoCount { get; set; }
}
