/*
 * Logs one change to an inventory item's stock, with quantity, unit cost, the balance after the
 * movement and the document it came from.
 */
namespace LorveVo.Core.Entities;

public class StockMovement
{
    public int Id { get; set; }
    public int InventoryItemId { get; set; }
    public string MovementType { get; set; } = string.Empty;
    public decimal Quantity { get; set; }
    /// <summary>
    /// Stored as given; nothing here derives it from the previous balance and Quantity.
    /// </summary>
    public decimal BalanceAfter { get; set; }
    public decimal UnitCost { get; set; }
    public string ReferenceType { get; set; } = string.Empty;
    public int? ReferenceId { get; set; }
    public string ReferenceNumber { get; set; } = string.Empty;
    public string Notes { get; set; } = string.Empty;
    public int CreatedByUserId { get; set; }
    public DateTime CreatedAtUtc { get; set; } = DateTime.UtcNow;
    public InventoryItem InventoryItem { get; set; } = null!;
}
