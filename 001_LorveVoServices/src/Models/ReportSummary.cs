/*
 * Holds one reporting window's totals as settable properties: counts, decimal money amounts,
 * rates, Previous-prefixed amounts with change percents, and breakdown lists. It has no logic, and
 * every value is assigned from outside.
 */
namespace LorveVo.Services.Models;

public sealed class ReportSummary
{
    /// <summary>
    /// The window bounds are not validated, and nothing checks their order or DateTime Kind.
    /// </summary>
    public DateTime FromLocal { get; set; }
    public DateTime ToLocal { get; set; }
    /// <summary>
    /// Numeric properties default to zero, so an unset value reads like a real zero.
    /// </summary>
    public int Receptions { get; set; }
    public int WorkOrders { get; set; }
    public int CompletedWorkOrders { get; set; }
    public int DeliveredVehicles { get; set; }
    public int Appointments { get; set; }
    public int NewCustomers { get; set; }
    public decimal Invoiced { get; set; }
    public decimal Collected { get; set; }
    public decimal Outstanding { get; set; }
    public decimal PartsRevenue { get; set; }
    public decimal LaborRevenue { get; set; }
    public decimal OperatingExpenses { get; set; }
    public decimal SupplierPayments { get; set; }
    public decimal PayrollPaid { get; set; }
    public decimal NetOperatingCash { get; set; }
    public decimal AverageTicket { get; set; }
    /// <summary>
    /// The rates' scale, whether a fraction or a percentage, is not fixed here.
    /// </summary>
    public decimal CollectionRate { get; set; }
    public decimal CompletionRate { get; set; }
    public decimal InventoryValue { get; set; }
    public decimal OpenPayables { get; set; }
    public decimal OverduePayables { get; set; }

    public decimal PreviousInvoiced { get; set; }
    public decimal PreviousCollected { get; set; }
    public decimal PreviousNetOperatingCash { get; set; }
    /// <summary>
    /// Change percents are stored values and are not recomputed when the related amounts change.
    /// </summary>
    public decimal InvoicedChangePercent { get; set; }
    public decimal CollectedChangePercent { get; set; }
    public decimal NetCashChangePercent { get; set; }

    /// <summary>
    /// Lists start as empty arrays, so readers can enumerate them without null checks unless null
    /// is assigned.
    /// </summary>
    public IReadOnlyList<ReportStatusItem> WorkOrdersByStatus { get; set; } = Array.Empty<ReportStatusItem>();
    public IReadOnlyList<ReportTechnicianItem> TechnicianPerformance { get; set; } = Array.Empty<ReportTechnicianItem>();
    public IReadOnlyList<ReportDailyFinanceItem> DailyFinance { get; set; } = Array.Empty<ReportDailyFinanceItem>();
    public IReadOnlyList<ReportNamedAmountItem> ExpensesByCategory { get; set; } = Array.Empty<ReportNamedAmountItem>();
    public IReadOnlyList<ReportNamedAmountItem> TopServices { get; set; } = Array.Empty<ReportNamedAmountItem>();
    public IReadOnlyList<ReportNamedAmountItem> TopCustomers { get; set; } = Array.Empty<ReportNamedAmountItem>();
}
