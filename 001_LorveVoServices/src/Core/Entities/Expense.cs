/*
 * One spending record with a UTC date, category, description, decimal amount, payment method and
 * reference; CashSessionId is optional, so an expense need not belong to a cash session.
 */
namespace LorveVo.Core.Entities;

public class Expense
{
    public int Id { get; set; }
    public string ExpenseNumber { get; set; } = string.Empty;
    public DateTime ExpenseDateUtc { get; set; }
    public string Category { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public decimal Amount { get; set; }
    public string PaymentMethod { get; set; } = string.Empty;
    public string Reference { get; set; } = string.Empty;
    public string Notes { get; set; } = string.Empty;
    public int? CashSessionId { get; set; }
    public int CreatedByUserId { get; set; }
    public bool IsActive { get; set; } = true;
}
