/*
 * One line of a purchase order: an inventory item, the ordered quantity and unit cost, and how
 * much has been received so far.
 */
namespace LorveVo.Core.Entities;

public class PurchaseOrderItem
{
    public int Id { get; set; }
    public int InventoryItemId { get; set; }
    public decimal Quantity { get; set; }
    public decimal UnitCost { get; set; }
    public decimal LineTotal { get; set; }
    public decimal ReceivedQuantity { get; set; }
    public DateTime? UpdatedAtUtc { get; set; }
    public int PurchaseOrderId { get; set; }
    public InventoryItem InventoryItem { get; set; } = null!;
}
