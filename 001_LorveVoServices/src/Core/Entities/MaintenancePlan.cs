/*
 * Describes a reusable maintenance package with a price, optional month and mileage intervals, and
 * its list of MaintenancePlanItem entries.
 */
namespace LorveVo.Core.Entities;

public class MaintenancePlan
{
    public int Id { get; set; }
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    /// <summary>
    /// Either interval may be null, meaning that measure is not set for the plan.
    /// </summary>
    public int? IntervalMonths { get; set; }
    public int? IntervalMileage { get; set; }
    public decimal PackagePrice { get; set; }
    public string Notes { get; set; } = string.Empty;
    public bool IsActive { get; set; } = true;
    public DateTime? UpdatedAtUtc { get; set; }
    public ICollection<MaintenancePlanItem> Items { get; set; } = new List<MaintenancePlanItem>();
}
