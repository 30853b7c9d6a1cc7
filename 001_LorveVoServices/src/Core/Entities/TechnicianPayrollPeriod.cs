/*
 * Holds a payroll period with start and end dates, status, total base pay, commission and pay,
 * approval and payment details, and its TechnicianPayrollEntry rows.
 */
namespace LorveVo.Core.Entities;

public class TechnicianPayrollPeriod
{
    public int Id { get; set; }
    public string PeriodNumber { get; set; } = string.Empty;
    public DateTime StartDateUtc { get; set; }
    public DateTime EndDateUtc { get; set; }
    public string Status { get; set; } = string.Empty;
    /// <summary>
    /// Stored totals; this class does not sum them from Entries.
    /// </summary>
    public decimal TotalBasePay { get; set; }
    public decimal TotalCommission { get; set; }
    public decimal TotalPay { get; set; }
    public string PaymentMethod { get; set; } = string.Empty;
    public string Notes { get; set; } = string.Empty;
    public int CreatedByUserId { get; set; }
    public DateTime? ApprovedAtUtc { get; set; }
    public int? ApprovedByUserId { get; set; }
    public DateTime? PaidAtUtc { get; set; }
    public int? PaidByUserId { get; set; }
    /// <summary>
    /// Null when the payout is not tied to a cash session.
    /// </summary>
    public int? CashSessionId { get; set; }
    public bool IsActive { get; set; } = true;
    public DateTime? UpdatedAtUtc { get; set; }
    public ICollection<TechnicianPayrollEntry> Entries { get; set; } = new List<TechnicianPayrollEntry>();
}
