/*
 * Two immutable records hold a per-vehicle summary together with its recommendation list and dated
 * history entries.
 */
namespace LorveVo.Services.Models;

/// <summary>
/// Record equality compares these list members by reference, so two snapshots whose lists hold the
/// same items in distinct list instances are not equal.
/// </summary>
public sealed record VehicleIntelligenceSnapshot(
    int VehicleId,
    string Vehicle,
    string Plate,
    string Vin,
    string Customer,
    int? CurrentMileage,
    string HealthStatus,
    string HealthMessage,
    DateTime? LastServiceDateLocal,
    int? LastServiceMileage,
    string LastServiceType,
    DateTime? NextServiceDateLocal,
    int? NextServiceMileage,
    int OpenRecommendations,
    int UrgentRecommendations,
    int ActiveWarranties,
    int WorkOrderCount,
    int MaintenanceCount,
    decimal LifetimeInvoiced,
    IReadOnlyList<VehicleRecommendationItem> Recommendations,
    IReadOnlyList<VehicleHistoryItem> History);

/// <summary>
/// Amount defaults to null, so an entry can be created without a monetary value.
/// </summary>
public sealed record VehicleHistoryItem(
    DateTime DateLocal,
    string Type,
    string Reference,
    string Title,
    string Detail,
    string Status,
    int? Mileage,
    decimal? Amount = null);
