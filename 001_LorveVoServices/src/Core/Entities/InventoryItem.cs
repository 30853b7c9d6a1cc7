/*
 * Stock item data: SKU, name, category, brand, unit, decimal stock and minimum quantities, cost
 * and sale prices, location and notes, with soft-delete and UTC timestamps.
 */
namespace LorveVo.Core.Entities;

public class InventoryItem
{
    public int Id { get; set; }
    public string Sku { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    public string Brand { get; set; } = string.Empty;
    public string Unit { get; set; } = string.Empty;
    /// <summary>
    /// Decimal rather than integer, so fractional quantities such as 2.5 of a unit fit.
    /// </summary>
    public decimal StockQuantity { get; set; }
    public decimal MinimumStock { get; set; }
    public decimal CostPrice { get; set; }
    public decimal SalePrice { get; set; }
    public string Location { get; set; } = string.Empty;
    public string Notes { get; set; } = string.Empty;
    public bool IsActive { get; set; } = true;
    public DateTime CreatedAtUtc { get; set; } = DateTime.UtcNow;
    public DateTime? UpdatedAtUtc { get; set; }
    public byte[] RowVersion { get; set; } = Array.Empty<byte>();
}
