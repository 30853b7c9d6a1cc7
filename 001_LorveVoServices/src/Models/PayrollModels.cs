namespace LorveVo.Services.Models;

/// <summary>
/// Row of the payroll period list. Each total is stored as its own value, so nothing here keeps
/// TotalPay equal to TotalBasePay plus TotalCommission.
/// </summary>
public sealed class PayrollPeriodListItem
{
    public int Id { get; set; }
    public string PeriodNumber { get; set; } = string.Empty;
    public DateTime StartDateLocal { get; set; }
    public DateTime EndDateLocal { get; set; }
    public string Status { get; set; } = string.Empty;
    public int TechnicianCount { get; set; }
    public decimal TotalBasePay { get; set; }
    public decimal TotalCommission { get; set; }
    public decimal TotalPay { get; set; }
    public string PaymentMethod { get; set; } = string.Empty;
}

/// <summary>
/// Unlike PayrollPreviewItem, TotalPay here is a settable value and is not derived from BasePay and
/// CommissionAmount.
/// </summary>
public sealed class PayrollEntryListItem
{
    public int Id { get; set; }
    public int TechnicianId { get; set; }
    public string TechnicianCode { get; set; } = string.Empty;
    public string TechnicianName { get; set; } = string.Empty;
    public string Specialty { get; set; } = string.Empty;
    public int CompletedWorkOrders { get; set; }
    public decimal LaborHours { get; set; }
    public decimal LaborSales { get; set; }
    public decimal HourlyRate { get; set; }
    public decimal CommissionPercent { get; set; }
    public decimal BasePay { get; set; }
    public decimal CommissionAmount { get; set; }
    public decimal TotalPay { get; set; }
}

public sealed class PayrollPreviewItem
{
    public int TechnicianId { get; set; }
    public string TechnicianName { get; set; } = string.Empty;
    public int CompletedWorkOrders { get; set; }
    public decimal LaborHours { get; set; }
    public decimal LaborSales { get; set; }
    public decimal HourlyRate { get; set; }
    public decimal CommissionPercent { get; set; }
    public decimal BasePay { get; set; }
    public decimal CommissionAmount { get; set; }
    /// <summary>
    /// Computed, so it always matches its parts. For example, 800 base plus 120 commission gives
    /// 920.
    /// </summary>
    public decimal TotalPay => BasePay + CommissionAmount;
}

public sealed class PayrollSummary
{
    public int DraftPeriods { get; set; }
    public int ApprovedPeriods { get; set; }
    public decimal PendingToPay { get; set; }
    public decimal PaidThisMonth { get; set; }
}
