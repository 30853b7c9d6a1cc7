/*
 * Mutable data holders for inventory totals, for item, supplier and purchase order rows, and for
 * stock movements, with no behavior of their own. Quantities and prices are decimal, so fractional
 * stock can be represented.
 */
namespace LorveVo.Services.Models;

public sealed class InventorySummary
{
    public int ActiveItems { get; set; }
    /// <summary>
    /// LowStockItems is assigned as a plain count; it is not derived here from any item's
    /// StockQuantity and MinimumStock.
    /// </summary>
    public int LowStockItems { get; set; }
    public decimal StockUnits { get; set; }
    public decimal InventoryCostValue { get; set; }
    public int ActiveSuppliers { get; set; }
    public int OpenPurchases { get; set; }
}

public sealed class InventoryItemListItem
{
    public int Id { get; set; }
    public string Sku { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    public string Brand { get; set; } = string.Empty;
    public decimal StockQuantity { get; set; }
    public decimal MinimumStock { get; set; }
    public decimal CostPrice { get; set; }
    public decimal SalePrice { get; set; }
    public string Location { get; set; } = string.Empty;
    public bool IsActive { get; set; }
}

public sealed class SupplierListItem
{
    public int Id { get; set; }
    public string Code { get; set; } = string.Empty;
    public string CompanyName { get; set; } = string.Empty;
    public string ContactName { get; set; } = string.Empty;
    public string Phone { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public bool IsActive { get; set; }
}

public sealed class PurchaseOrderListItem
{
    public int Id { get; set; }
    public string PurchaseNumber { get; set; } = string.Empty;
    public string Supplier { get; set; } = string.Empty;
    /// <summary>
    /// Unlike the Local-named dates in the other list models, this time and the movement time below
    /// are named as UTC; nothing here converts them to local time.
    /// </summary>
    public DateTime OrderedAtUtc { get; set; }
    public string Status { get; set; } = string.Empty;
    public decimal TotalAmount { get; set; }
    public string Reference { get; set; } = string.Empty;
}

public sealed class StockMovementListItem
{
    public int Id { get; set; }
    public DateTime CreatedAtUtc { get; set; }
    public string Sku { get; set; } = string.Empty;
    public string ItemName { get; set; } = string.Empty;
    public string MovementType { get; set; } = string.Empty;
    public decimal Quantity { get; set; }
    /// <summary>
    /// BalanceAfter holds the stock level after this movement as assigned; it is not computed from
    /// Quantity here.
    /// </summary>
    public decimal BalanceAfter { get; set; }
    public string ReferenceNumber { get; set; } = string.Empty;
    public string Notes { get; set; } = string.Empty;
}
