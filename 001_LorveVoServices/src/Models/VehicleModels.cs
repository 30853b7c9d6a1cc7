namespace LorveVo.Services.Models;

public sealed class VehicleListItem
{
    public int Id { get; set; }
    public int CustomerId { get; set; }
    public string CustomerName { get; set; } = string.Empty;
    public string LicensePlate { get; set; } = string.Empty;
    public string Vin { get; set; } = string.Empty;
    public string VehicleName { get; set; } = string.Empty;
    /// <summary>
    /// Year and Mileage are nullable, so an unknown value stays null rather than becoming 0.
    /// </summary>
    public int? Year { get; set; }
    public string Engine { get; set; } = string.Empty;
    public string Color { get; set; } = string.Empty;
    public int? Mileage { get; set; }
    public bool IsActive { get; set; }
}
