/*
 * Catalogue entry for an offered item, with standard hours, default price and a taxable flag;
 * MaintenancePlanItem refers to it.
 */
namespace LorveVo.Core.Entities;

public class ServiceCatalogItem
{
    public int Id { get; set; }
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    public string ItemType { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public decimal StandardHours { get; set; }
    public decimal DefaultPrice { get; set; }
    public bool IsTaxable { get; set; }
    public string Notes { get; set; } = string.Empty;
    public bool IsActive { get; set; } = true;
    public DateTime? UpdatedAtUtc { get; set; }
}
