using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LorveVo.Core.Enums;
using LorveVo.Data;
using LorveVo.Services.Models;
using Microsoft.EntityFrameworkCore;

namespace LorveVo.Services;

/// <summary>
/// Servicio de reportes y KPIs.
/// </summary>
public sealed class ReportService
{
    /// <summary>Resumen operativo y financiero en un rango de fechas (hora local).</summary>
    public async Task<ReportSummary> GetSummaryAsync(DateTime fromLocal, DateTime toLocal, CancellationToken ct = default)
    {
        // Both bounds are snapped to whole days, so any time of day passed in is ignored. Both
        // ends are inclusive, so from 5 May to 5 May covers 00:00:00 through 23:59:59 of that one
        // day.
        fromLocal = new DateTime(fromLocal.Year, fromLocal.Month, fromLocal.Day, 0, 0, 0, DateTimeKind.Local);
        toLocal = new DateTime(toLocal.Year, toLocal.Month, toLocal.Day, 23, 59, 59, DateTimeKind.Local);

        // Each call opens its own context and disposes it on return, so no tracked entities
        // outlive the method.
        await using var db = new LorveVoDbContext();

        // These are deferred queries. Every Sum, Count or grouping below sends its own round trip
        // with the same filter. Status 3 invoices are left out of every sales figure and of the
        // top products.
        var invoices = db.Invoices.Where(i => i.IssuedAt >= fromLocal && i.IssuedAt <= toLocal && i.Status != 3);
        var payments = db.Payments.Where(p => p.ReceivedAt >= fromLocal && p.ReceivedAt <= toLocal && !p.IsVoided);
        var workOrders = db.WorkOrders.Where(w => w.CreatedAt >= fromLocal && w.CreatedAt <= toLocal);
        var expenses = db.Expenses.Where(e => e.ExpenseDate >= fromLocal && e.ExpenseDate <= toLocal);
        var supplierPayments = db.SupplierPayments.Where(p => p.PaidAt >= fromLocal && p.PaidAt <= toLocal);
        var payrolls = db.TechnicianPayrollPeriods.Where(p => p.CreatedAt >= fromLocal && p.CreatedAt <= toLocal && p.Status == 2);

        // These queries are awaited one at a time because a single DbContext cannot run two
        // operations at once. Do not switch to Task.WhenAll on this context.
        var summary = new ReportSummary
        {
            TotalSales          = await invoices.SumAsync(i => (decimal?)i.GrandTotal, ct) ?? 0m,
            TotalCollected      = await payments.SumAsync(p => (decimal?)p.Amount, ct)     ?? 0m,
            WorkOrdersCompleted = await workOrders.CountAsync(w => w.Status == (int)WorkOrderStatus.Completada, ct),
            WorkOrdersOpened    = await workOrders.CountAsync(w => w.Status == (int)WorkOrderStatus.Abierta, ct),
            WorkOrdersCanceled  = await workOrders.CountAsync(w => w.Status == (int)WorkOrderStatus.Cancelada, ct),
            TopProducts         = await invoices
                .SelectMany(i => i.Lines)
                .GroupBy(l => l.Description)
                .Select(g => new { Name = g.Key, Quantity = g.Sum(x => x.Quantity) })
                .OrderByDescending(x => x.Quantity)
                .Take(10)
                .Select(x => new ProductSalesStat { ProductName = x.Name, QuantitySold = x.Quantity })
                .ToListAsync(ct),
            TopTechnicians = await workOrders
                .Where(w => w.TechnicianId != null)
                .GroupBy(w => new { w.TechnicianId, Name = w.Technician!.Name1 + " " + w.Technician.Lastname1 })
                .Select(g => new TechnicianStat
                {
                    TechnicianName        = g.Key.Name,
                    WorkOrdersCompleted   = g.Count(x => x.Status == (int)WorkOrderStatus.Completada),
                    TotalCommissionEarned = g.Sum(x => x.Technician!.CommissionPct) / 100m * g.Sum(x => x.Labors.Sum(l => l.Quantity * l.UnitPrice))
                })
                .OrderByDescending(x => x.WorkOrdersCompleted)
                .Take(5)
                .ToListAsync(ct)
        };

        // This groups by calendar day of IssuedAt. A day with no invoices produces no entry, so
        // the list can have gaps and is empty when there are no sales.
        var salesByDay = await invoices
            .GroupBy(i => i.IssuedAt.Date)
            .Select(g => new { Day = g.Key, Total = g.Sum(x => x.GrandTotal) })
            .ToListAsync(ct);

        summary.DailySales = salesByDay
            .Select(x => new DailySales { Day = x.Day, TotalSales = x.Total })
            .ToList();

        // Payroll counts toward outflow only when Status is 2, and it is dated by CreatedAt, not
        // by the period it covers.
        var totalPayrollBruto = await payrolls.SumAsync(p => (decimal?)p.TotalGross, ct) ?? 0m;
        var supplierPaymentsTotal = await supplierPayments.SumAsync(p => (decimal?)p.Amount, ct) ?? 0m;
        var expensesTotal = await expenses.SumAsync(e => (decimal?)e.Amount, ct) ?? 0m;

        summary.TotalExpenses = expensesTotal;
        summary.TotalPurchases = supplierPaymentsTotal;
        summary.GrandTotalOutflow = expensesTotal + supplierPaymentsTotal + totalPayrollBruto;
        // Net margin is money collected minus outflow, not invoiced sales minus outflow. So unpaid
        // invoices do not raise it, and payments on invoices from outside the range do.
        summary.NetMargin = summary.TotalCollected - summary.GrandTotalOutflow;

        return summary;
    }

    /// <summary>Snapshot consolidado para la tarjeta de inicio: datos de HOY + comparativas vs. ayer y semana pasada.</summary>
    public async Task<DashboardSummary> GetDashboardAsync(CancellationToken ct = default)
    {
        var now       = DateTime.Now;
        var todayStart = now.Date;
        // todayEnd is the last tick of today, so the inclusive <= filters cover the whole day
        // without touching tomorrow.
        var todayEnd   = todayStart.AddDays(1).AddTicks(-1);
        var weekStart  = todayStart.AddDays(-7);

        await using var db = new LorveVoDbContext();

        // ── Ventas brutas — hoy, ayer y hace 7 días (ventana de 1 dia cada uno)
        var salesToday   = await db.Invoices.Where(i => i.IssuedAt >= todayStart  && i.IssuedAt <= todayEnd  && i.Status != 3).SumAsync(i => (decimal?)i.GrandTotal, ct) ?? 0m;
        // The yesterday and last-week windows use an exclusive upper bound at the next midnight
        // instead of a last tick. Each still covers exactly one day.
        var salesYesterday = await db.Invoices.Where(i => i.IssuedAt >= todayStart.AddDays(-1) && i.IssuedAt < todayStart  && i.Status != 3).SumAsync(i => (decimal?)i.GrandTotal, ct) ?? 0m;
        // weekStart is the same weekday one week back. For example, on Wednesday the 15th this
        // covers only Wednesday the 8th, not the seven days in between.
        var salesLastWeek  = await db.Invoices.Where(i => i.IssuedAt >= weekStart && i.IssuedAt < weekStart.AddDays(1) && i.Status != 3).SumAsync(i => (decimal?)i.GrandTotal, ct) ?? 0m;

        // ── Cobros hoy
        var collectedToday = await db.Payments.Where(p => p.ReceivedAt >= todayStart && p.ReceivedAt <= todayEnd && !p.IsVoided).SumAsync(p => (decimal?)p.Amount, ct) ?? 0m;

        // ── Egresos de hoy (Gastos + Pagos a Proveedor + Nómina técnicos)
        var expToday   = await db.Expenses.Where(e => e.ExpenseDate >= todayStart && e.ExpenseDate <= todayEnd).SumAsync(e => (decimal?)e.Amount, ct) ?? 0m;
        var spToday    = await db.SupplierPayments.Where(p => p.PaidAt >= todayStart && p.PaidAt <= todayEnd).SumAsync(p => (decimal?)p.Amount, ct) ?? 0m;
        var payToday   = await db.TechnicianPayrollPeriods.Where(p => p.CreatedAt >= todayStart && p.CreatedAt <= todayEnd && p.Status == 2).SumAsync(p => (decimal?)p.TotalGross, ct) ?? 0m;
        // This uses the same three outflow sources and the same payroll Status rule as
        // GetSummaryAsync, so today's figures line up with a one-day report.
        var totalOut   = expToday + spToday + payToday;

        // ── Facturas pendientes (todas, no solo hoy)
        var countPending = await db.Invoices.CountAsync(i => i.Status < 3, ct);
        // This has no date filter. Every invoice with Status below 3 counts, whenever it was
        // issued.
        var amtPending   = await db.Invoices.Where(i => i.Status < 3).SumAsync(i => (decimal?)i.GrandTotal, ct) ?? 0m;

        // ── OT abiertas
        var woOpen = await db.WorkOrders.CountAsync(w => w.Status == 1 || w.Status == 2, ct);

        // ── Top 3 técnicos por OTs completadas HOY
        var topTechs = await db.WorkOrders
            .Where(w => w.CreatedAt >= todayStart && w.CreatedAt <= todayEnd
                     && w.Status == 4 && w.TechnicianId != null)
            .GroupBy(w => new { w.TechnicianId, Name = w.Technician!.Name1 })
            .Select(g => new
            {
                TechnicianName = g.Key.Name,
                Count = g.Count()
            })
            .OrderByDescending(x => x.Count)
            .Take(3)
            .ToListAsync(ct);

        return new DashboardSummary
        {
            SalesToday        = salesToday,
            SalesYesterday    = salesYesterday,
            SalesLastWeek     = salesLastWeek,
            InvoicesPending   = countPending,
            InvoicesPendingAmt = amtPending,
            WorkOrdersOpen    = woOpen,
            CollectedToday    = collectedToday,
            ExpensesToday     = expToday,
            SupplierPaymentsToday = spToday,
            PayrollToday      = payToday,
            TotalOutflowToday = totalOut,
            NetMarginToday    = collectedToday - totalOut,
            TopTechsToday     = topTechs.Select(x => new TechCount(x.TechnicianName, x.Count)).ToList(),
        };
    }
}
