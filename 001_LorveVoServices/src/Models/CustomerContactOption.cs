/*
 * Customer option with an optional vehicle; its text is only the customer when Vehicle is blank,
 * otherwise customer, plate and vehicle.
 */
namespace LorveVo.Services.Models;

public sealed record CustomerContactOption(
    int CustomerId,
    int? VehicleId,
    string Customer,
    string Vehicle,
    string Plate)
{
    public override string ToString()
        => string.IsNullOrWhiteSpace(Vehicle) ? Customer : $"{Customer} · {Plate} · {Vehicle}";
}
