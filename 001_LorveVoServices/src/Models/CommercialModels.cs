namespace LorveVo.Services.Models;

public sealed record MaintenancePlanListItem(
    int Id,
    string Code,
    string Name,
    string? Description,
    int? IntervalMonths,
    int? IntervalMileage,
    int ItemCount,
    decimal CatalogTotal,
    decimal PackagePrice)
{
    /// <summary>
    /// Picks text by which intervals are set: both gives "6 meses / 10,000 mi", one gives only that
    /// part, neither gives "Sin intervalo". N0 groups mileage digits with the current culture's
    /// separator.
    /// </summary>
    public string IntervalText => IntervalMonths.HasValue && IntervalMileage.HasValue
        ? $"{IntervalMonths} meses / {IntervalMileage:N0} mi"
        : IntervalMonths.HasValue
            ? $"{IntervalMonths} meses"
            : IntervalMileage.HasValue
                ? $"{IntervalMileage:N0} mi"
                : "Sin intervalo";

    /// <summary>
    /// A package price of zero or below falls back to the catalog sum, e.g. PackagePrice 0 and
    /// CatalogTotal 120 give 120.
    /// </summary>
    public decimal EffectivePrice => PackagePrice > 0 ? PackagePrice : CatalogTotal;

    /// <summary>
    /// The currency symbol and separators come from the current culture.
    /// </summary>
    public string PriceText => EffectivePrice.ToString("C2");
}

public sealed record MaintenancePlanSummary(
    int TotalPlans,
    int AssignedVehicles,
    int DueSoon,
    int Overdue);

public sealed record DocumentVehicleOption(
    int Id,
    int CustomerId,
    string Display,
    string Plate);

public sealed record DocumentPartyOption(
    int Id,
    string Display);

public sealed record DocumentSummary(
    int Total,
    int ThisMonth,
    long TotalBytes);
