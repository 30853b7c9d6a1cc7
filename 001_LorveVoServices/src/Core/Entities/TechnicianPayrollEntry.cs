/*
 * Holds one technician's figures within a payroll period: completed orders, labour hours and
 * sales, rate and commission snapshots, and the resulting pay amounts.
 */
namespace LorveVo.Core.Entities;

public class TechnicianPayrollEntry
{
    public int Id { get; set; }
    public int TechnicianPayrollPeriodId { get; set; }
    public int TechnicianId { get; set; }
    public int CompletedWorkOrders { get; set; }
    public decimal LaborHours { get; set; }
    public decimal LaborSales { get; set; }
    /// <summary>
    /// The rate and percentage are held on the entry itself, so later edits to the Technician's
    /// values do not change them.
    /// </summary>
    public decimal HourlyRateSnapshot { get; set; }
    public decimal CommissionPercentSnapshot { get; set; }
    public decimal BasePay { get; set; }
    public decimal CommissionAmount { get; set; }
    public decimal TotalPay { get; set; }
    public bool IsActive { get; set; } = true;
    public Technician Technician { get; set; } = null!;
}
