/*
 * Records one payment made against a supplier payable, with amount, method, reference, the paying
 * user and an optional cash session.
 */
namespace LorveVo.Core.Entities;

public class SupplierPayment
{
    public int Id { get; set; }
    public string PaymentNumber { get; set; } = string.Empty;
    public int SupplierPayableId { get; set; }
    public decimal Amount { get; set; }
    public string Method { get; set; } = string.Empty;
    public string Reference { get; set; } = string.Empty;
    public string Notes { get; set; } = string.Empty;
    /// <summary>
    /// Null when the payment is not tied to a cash session.
    /// </summary>
    public int? CashSessionId { get; set; }
    public DateTime PaidAtUtc { get; set; } = DateTime.UtcNow;
    public int PaidByUserId { get; set; }
    public bool IsActive { get; set; } = true;
    public SupplierPayable SupplierPayable { get; set; } = null!;
}
