/*
 * Immutable records for choosing a deliverable work order or a vehicle, each giving a one-line
 * display label through ToString.
 */
namespace LorveVo.Services.Models;

public sealed record DeliverableWorkOrderOption(int Id, string WorkOrderNumber, string Vehicle, string Plate, string Customer, int? Mileage)
{
    /// <summary>
    /// Fields are joined with middle dots, and Mileage is never shown.
    /// </summary>
    public override string ToString() => $"{WorkOrderNumber} · {Plate} · {Vehicle} · {Customer}";
}

public sealed record VehicleOption(int Id, string Vehicle, string Plate, string Customer, int? Mileage)
{
    public override string ToString() => $"{Plate} · {Vehicle} · {Customer}";
}
