/*
 * Defines small option types that pair an id with display text; the two records override ToString
 * so their text form is the name, or the plate and vehicle joined by a dot.
 */
namespace LorveVo.Services.Models;

public sealed record AgendaCustomerOption(int Id, string Name)
{
    public override string ToString() => Name;
}

public sealed record AgendaVehicleOption(
    int Id,
    int CustomerId,
    string Vehicle,
    string Plate,
    string Customer,
    int? Mileage)
{
    public override string ToString() => $"{Plate} · {Vehicle}";
}

public sealed class ApprovedQuoteOption
{
    public int Id { get; set; }
    public string Display { get; set; } = string.Empty;
}
