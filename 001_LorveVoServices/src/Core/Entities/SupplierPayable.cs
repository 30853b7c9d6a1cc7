/*
 * Records an amount owed to a supplier for a document, with issue and due times, original, paid
 * and outstanding amounts and a status.
 */
namespace LorveVo.Core.Entities;

public class SupplierPayable
{
    public int Id { get; set; }
    public string PayableNumber { get; set; } = string.Empty;
    public int SupplierId { get; set; }
    public string DocumentNumber { get; set; } = string.Empty;
    public DateTime IssuedAtUtc { get; set; }
    public DateTime DueAtUtc { get; set; }
    public decimal OriginalAmount { get; set; }
    public decimal PaidAmount { get; set; }
    /// <summary>
    /// Kept as its own figure; this class does not derive it from OriginalAmount and PaidAmount.
    /// </summary>
    public decimal BalanceDue { get; set; }
    public string Status { get; set; } = string.Empty;
    public string Notes { get; set; } = string.Empty;
    public int CreatedByUserId { get; set; }
    public bool IsActive { get; set; } = true;
    public DateTime? UpdatedAtUtc { get; set; }
    public Supplier Supplier { get; set; } = null!;
}
