/*
 * Holds one billed line of an invoice, linked back to it by InvoiceId and the Invoice navigation.
 */
namespace LorveVo.Core.Entities;

public class InvoiceItem
{
    public int Id { get; set; }
    /// <summary>
    /// Nullable, so a line can exist without any source work order item.
    /// </summary>
    public int? WorkOrderItemId { get; set; }
    public string ItemType { get; set; } = string.Empty;
    public string Code { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public decimal Quantity { get; set; }
    public decimal UnitPrice { get; set; }
    public decimal LineTotal { get; set; }
    public int SortOrder { get; set; }
    public bool IsActive { get; set; } = true;
    public int InvoiceId { get; set; }
    public Invoice Invoice { get; set; } = null!;
}
