/*
 * Holds an invoice billed against one work order, with its money amounts, status, line items and a
 * navigation to that WorkOrder; the class stores values and computes nothing.
 */
namespace LorveVo.Core.Entities;

public class Invoice
{
    public int Id { get; set; }
    public int WorkOrderId { get; set; }
    public string InvoiceNumber { get; set; } = string.Empty;
    public DateTime InvoiceDateUtc { get; set; } = DateTime.UtcNow;
    public decimal Subtotal { get; set; }
    public decimal DiscountAmount { get; set; }
    public decimal TaxAmount { get; set; }
    public decimal TotalAmount { get; set; }
    public decimal PaidAmount { get; set; }
    /// <summary>
    /// Stored on its own; nothing here keeps it equal to TotalAmount minus PaidAmount, so whoever
    /// sets one figure must update the other.
    /// </summary>
    public decimal BalanceDue { get; set; }
    public string Status { get; set; } = string.Empty;
    public string Notes { get; set; } = string.Empty;
    public int CreatedByUserId { get; set; }
    public bool IsActive { get; set; } = true;
    public DateTime? UpdatedAtUtc { get; set; }
    public WorkOrder WorkOrder { get; set; } = null!;
    public ICollection<InvoiceItem> Items { get; set; } = new List<InvoiceItem>();
}
