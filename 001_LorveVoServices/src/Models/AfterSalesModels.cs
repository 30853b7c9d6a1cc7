/*
 * Immutable positional records holding display rows for warranties, maintenance services and
 * deliveries. Dates are named as local times, vehicle and plate are separate strings, and the end
 * date, mileage and next-service values are nullable.
 */
namespace LorveVo.Services.Models;

public sealed record WarrantyListItem(
    int Id,
    string Number,
    string Vehicle,
    string Plate,
    string WarrantyType,
    DateTime StartLocal,
    DateTime? EndLocal,
    int? MileageLimit,
    string Status,
    string Description);

public sealed record MaintenanceListItem(
    int Id,
    DateTime ServiceDateLocal,
    string Vehicle,
    string Plate,
    int? Mileage,
    string ServiceType,
    string Description,
    DateTime? NextServiceDateLocal,
    int? NextServiceMileage,
    string WorkOrderNumber);

public sealed record DeliveryListItem(
    int Id,
    string Number,
    DateTime DeliveredLocal,
    string Vehicle,
    string Plate,
    string Customer,
    string WorkOrderNumber,
    int? Mileage,
    string DeliveredTo);
