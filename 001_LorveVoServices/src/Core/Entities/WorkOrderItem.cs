/*
 * One line of a work order, optionally traced to a quote item and an inventory item, with price,
 * status, technician notes and the quantity issued from stock.
 */
namespace LorveVo.Core.Entities;

public class WorkOrderItem
{
    public int Id { get; set; }
    public int WorkOrderId { get; set; }
    public int? QuoteItemId { get; set; }
    public string ItemType { get; set; } = string.Empty;
    public string Code { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public decimal Quantity { get; set; }
    public decimal UnitPrice { get; set; }
    public decimal LineTotal { get; set; }
    public int SortOrder { get; set; }
    public string Status { get; set; } = string.Empty;
    public string TechnicianNotes { get; set; } = string.Empty;
    public int? InventoryItemId { get; set; }
    /// <summary>
    /// A separate figure from Quantity; nothing in this class ties the two together.
    /// </summary>
    public decimal StockIssuedQuantity { get; set; }
    public bool IsActive { get; set; } = true;
    public DateTime? UpdatedAtUtc { get; set; }
    public WorkOrder WorkOrder { get; set; } = null!;
}
