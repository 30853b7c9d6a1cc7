/*
 * Holds an order placed with a supplier: order, expected and received times, status, money totals
 * and its PurchaseOrderItem lines; the class only stores these values.
 */
namespace LorveVo.Core.Entities;

public class PurchaseOrder
{
    public int Id { get; set; }
    public string PurchaseNumber { get; set; } = string.Empty;
    public int SupplierId { get; set; }
    public DateTime OrderedAtUtc { get; set; } = DateTime.UtcNow;
    public DateTime? ExpectedAtUtc { get; set; }
    /// <summary>
    /// Stays null until a receipt time is set, whereas CreatedAtUtc and OrderedAtUtc default to the
    /// time the object is constructed.
    /// </summary>
    public DateTime? ReceivedAtUtc { get; set; }
    public string Status { get; set; } = string.Empty;
    public decimal Subtotal { get; set; }
    public decimal TaxAmount { get; set; }
    public decimal TotalAmount { get; set; }
    public string Reference { get; set; } = string.Empty;
    public string Notes { get; set; } = string.Empty;
    public int CreatedByUserId { get; set; }
    public bool IsActive { get; set; } = true;
    public DateTime CreatedAtUtc { get; set; } = DateTime.UtcNow;
    public DateTime? UpdatedAtUtc { get; set; }
    public Supplier Supplier { get; set; } = null!;
    public ICollection<PurchaseOrderItem> Items { get; set; } = new List<PurchaseOrderItem>();
}
