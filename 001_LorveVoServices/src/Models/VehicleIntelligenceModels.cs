/*
 * Immutable records for choosing a vehicle and listing its recommendations; as records they
 * compare by value.
 */
namespace LorveVo.Services.Models;

public sealed record IntelligentVehicleOption(
    int Id,
    string Vehicle,
    string Plate,
    string Customer,
    int? Mileage)
{
    /// <summary>
    /// Joins plate, vehicle and customer with middle dots and leaves Mileage out of the text.
    /// </summary>
    public override string ToString()
        => $"{Plate} · {Vehicle} · {Customer}";
}

public sealed record VehicleRecommendationItem(
    string Priority,
    string Source,
    string Title,
    string Detail,
    DateTime? DueDateLocal,
    int? DueMileage,
    string Status);
