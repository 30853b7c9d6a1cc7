namespace LorveVo.Services.Models;

/// <summary>
/// Both intervals are nullable, so a plan may set either one, both or neither.
/// </summary>
public sealed record MaintenancePlanSaveRequest(
    int? Id,
    string Code,
    string Name,
    string? Description,
    int? IntervalMonths,
    int? IntervalMileage,
    decimal PackagePrice,
    string? Notes);

public sealed record MaintenancePlanItemListItem(
    int Id,
    int ServiceCatalogItemId,
    string Code,
    string Name,
    string ItemType,
    decimal Quantity,
    decimal UnitPrice);

/// <summary>
/// Mileage is nullable, so a vehicle option may carry no reading.
/// </summary>
public sealed record MaintenanceVehicleOption(int Id, string Display, int? Mileage);

public sealed record MaintenancePlanOption(int Id, string Display);

public sealed record VehicleMaintenancePlanListItem(
    int Id,
    int VehicleId,
    int MaintenancePlanId,
    string Customer,
    string Vehicle,
    string Plate,
    string PlanCode,
    string PlanName,
    DateTime? LastServiceDateLocal,
    int? LastServiceMileage,
    DateTime? NextDueDateLocal,
    int? NextDueMileage,
    int? CurrentMileage,
    string Status);
