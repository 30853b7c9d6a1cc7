/*
 * Mutable data holders for invoices, payments, expenses, supplier payables and their payments,
 * plus option lists and two summaries. ProfitabilitySummary.NetCashResult is their only logic.
 * Balances, overdue flags and cash status are stored exactly as assigned, with no check against
 * the other amounts.
 */
namespace LorveVo.Services.Models;

public sealed class InvoiceListItem
{
    public int Id { get; set; }
    public string InvoiceNumber { get; set; } = string.Empty;
    public DateTime InvoiceDateLocal { get; set; }
    public string WorkOrderNumber { get; set; } = string.Empty;
    public string CustomerName { get; set; } = string.Empty;
    public string LicensePlate { get; set; } = string.Empty;
    public decimal TotalAmount { get; set; }
    public decimal PaidAmount { get; set; }
    /// <summary>
    /// BalanceDue is set independently of TotalAmount and PaidAmount; nothing here keeps the three
    /// consistent.
    /// </summary>
    public decimal BalanceDue { get; set; }
    public string Status { get; set; } = string.Empty;
}

public sealed class PaymentListItem
{
    public int Id { get; set; }
    public string PaymentNumber { get; set; } = string.Empty;
    public DateTime PaidAtLocal { get; set; }
    public string InvoiceNumber { get; set; } = string.Empty;
    public string CustomerName { get; set; } = string.Empty;
    public decimal Amount { get; set; }
    public string Method { get; set; } = string.Empty;
    public string Reference { get; set; } = string.Empty;
}

public sealed class InvoiceWorkOrderOption
{
    public int Id { get; set; }
    public string Display { get; set; } = string.Empty;
}

public sealed class FinanceSummary
{
    public decimal InvoicedToday { get; set; }
    public decimal CollectedToday { get; set; }
    public decimal Outstanding { get; set; }
    /// <summary>
    /// CashOpen and CashStatus are separate settable values, so neither the flag nor the text is
    /// derived from the other.
    /// </summary>
    public bool CashOpen { get; set; }
    public string CashStatus { get; set; } = string.Empty;
    public decimal ExpectedCash { get; set; }
}

public sealed class ExpenseListItem
{
    public int Id { get; set; }
    public string ExpenseNumber { get; set; } = string.Empty;
    public DateTime ExpenseDateLocal { get; set; }
    public string Category { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public decimal Amount { get; set; }
    public string PaymentMethod { get; set; } = string.Empty;
    public string Reference { get; set; } = string.Empty;
}

public sealed class SupplierOption
{
    public int Id { get; set; }
    public string Display { get; set; } = string.Empty;
}

public sealed class PayableListItem
{
    public int Id { get; set; }
    public string PayableNumber { get; set; } = string.Empty;
    public string SupplierName { get; set; } = string.Empty;
    public string DocumentNumber { get; set; } = string.Empty;
    public DateTime IssuedAtLocal { get; set; }
    public DateTime DueAtLocal { get; set; }
    public decimal OriginalAmount { get; set; }
    public decimal PaidAmount { get; set; }
    public decimal BalanceDue { get; set; }
    public string Status { get; set; } = string.Empty;
    /// <summary>
    /// IsOverdue is a stored flag; it is not computed from DueAtLocal.
    /// </summary>
    public bool IsOverdue { get; set; }
}

public sealed class SupplierPaymentListItem
{
    public int Id { get; set; }
    public string PaymentNumber { get; set; } = string.Empty;
    public DateTime PaidAtLocal { get; set; }
    public string PayableNumber { get; set; } = string.Empty;
    public string SupplierName { get; set; } = string.Empty;
    public decimal Amount { get; set; }
    public string Method { get; set; } = string.Empty;
    public string Reference { get; set; } = string.Empty;
}

public sealed class ProfitabilitySummary
{
    public decimal CollectedIncome { get; set; }
    public decimal OperatingExpenses { get; set; }
    public decimal SupplierPayments { get; set; }
    public decimal OpenPayables { get; set; }
    public decimal OverduePayables { get; set; }
    /// <summary>
    /// This is computed on each read as collected income minus operating expenses minus supplier
    /// payments, e.g. 1,000 − 300 − 200 = 500. Open and overdue payables are reported but never
    /// subtracted, and the result can be negative.
    /// </summary>
    public decimal NetCashResult => CollectedIncome - OperatingExpenses - SupplierPayments;
}
