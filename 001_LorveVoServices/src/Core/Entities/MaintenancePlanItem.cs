/*
 * Links a maintenance plan to one ServiceCatalogItem, with a quantity and a position given by
 * SortOrder.
 */
namespace LorveVo.Core.Entities;

public class MaintenancePlanItem
{
    public int Id { get; set; }
    public int MaintenancePlanId { get; set; }
    public int ServiceCatalogItemId { get; set; }
    public decimal Quantity { get; set; }
    public int SortOrder { get; set; }
    public bool IsActive { get; set; } = true;
    public DateTime? UpdatedAtUtc { get; set; }
    public ServiceCatalogItem ServiceCatalogItem { get; set; } = null!;
}
