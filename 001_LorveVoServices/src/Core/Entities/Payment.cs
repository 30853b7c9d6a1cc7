/*
 * Records one payment against an invoice, with its amount, method, reference and receiving user,
 * optionally inside a cash session.
 */
namespace LorveVo.Core.Entities;

public class Payment
{
    public int Id { get; set; }
    public int InvoiceId { get; set; }
    /// <summary>
    /// Null when the payment is not linked to a cash session.
    /// </summary>
    public int? CashSessionId { get; set; }
    public string PaymentNumber { get; set; } = string.Empty;
    public decimal Amount { get; set; }
    public string Method { get; set; } = string.Empty;
    public string Reference { get; set; } = string.Empty;
    public string Notes { get; set; } = string.Empty;
    public DateTime PaidAtUtc { get; set; } = DateTime.UtcNow;
    public int ReceivedByUserId { get; set; }
    public bool IsActive { get; set; } = true;
    public Invoice Invoice { get; set; } = null!;
}
