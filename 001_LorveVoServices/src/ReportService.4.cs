using LorveVo.Data;
using LorveVo.Services.Models;
using Microsoft.EntityFrameworkCore;

namespace LorveVo.Services;

public sealed partial class ReportService
{
    /// <summary>
    /// Builds the report for the local calendar days fromLocal..toLocal inclusive, plus a
    /// comparison against the same number of days immediately before. All queries share one context
    /// and run one after another, so the figures are not taken from a single snapshot.
    /// </summary>
    public async Task<ReportSummary> GetAsync(
        DateTime fromLocal,
        DateTime toLocal,
        CancellationToken ct)
    {
        // A reversed range is accepted and swapped rather than rejected, so callers may pass the
        // dates in either order.
        if (toLocal.Date < fromLocal.Date)
        {
            var temp = toLocal;
            toLocal = fromLocal;
            fromLocal = temp;
        }

        // Bounds are local midnights converted to UTC, and every filter uses >= from and <
        // toExclusive. A record stamped exactly at midnight therefore lands in exactly one day and
        // is never counted twice across adjacent reports.
        var fromUtc = fromLocal.Date.ToUniversalTime();
        // Adding one day before converting makes the end exclusive, so the whole last local day is
        // included. For 1 to 3 March this covers local midnight 1 March up to local midnight 4
        // March.
        var toExclusiveUtc = toLocal.Date.AddDays(1).ToUniversalTime();
        // Inclusive day count: 1 to 3 March gives 2 + 1 = 3. The swap above keeps it at least 1,
        // and Math.Max guards the single-day case anyway.
        var days = Math.Max(1, (toLocal.Date - fromLocal.Date).Days + 1);
        // The previous period is the same length and ends where this one starts. For a 3-day range
        // starting 10 March it covers 7, 8 and 9 March, with no gap and no overlap.
        var previousFromUtc = fromUtc.AddDays(-days);
        var previousToExclusiveUtc = fromUtc;

        await using var db = _dbFactory.Create();

        var invoices = db.Invoices
            .AsNoTracking()
            .Where(x => x.IsActive &&
                        x.InvoiceDateUtc >= fromUtc &&
                        x.InvoiceDateUtc < toExclusiveUtc);

        var payments = db.Payments
            .AsNoTracking()
            .Where(x => x.IsActive &&
                        x.PaidAtUtc >= fromUtc &&
                        x.PaidAtUtc < toExclusiveUtc);

        var workOrders = db.WorkOrders
            .AsNoTracking()
            .Where(x => x.IsActive &&
                        x.OpenedAtUtc >= fromUtc &&
                        x.OpenedAtUtc < toExclusiveUtc);

        var expenses = db.Expenses
            .AsNoTracking()
            .Where(x => x.IsActive &&
                        x.ExpenseDateUtc >= fromUtc &&
                        x.ExpenseDateUtc < toExclusiveUtc);

        var supplierPayments = db.SupplierPayments
            .AsNoTracking()
            .Where(x => x.IsActive &&
                        x.PaidAtUtc >= fromUtc &&
                        x.PaidAtUtc < toExclusiveUtc);

        var payrollPaid = db.TechnicianPayrollPeriods
            .AsNoTracking()
            .Where(x => x.IsActive &&
                        x.PaidAtUtc != null &&
                        x.PaidAtUtc >= fromUtc &&
                        x.PaidAtUtc < toExclusiveUtc);

        var summary = new ReportSummary
        {
            FromLocal = fromLocal.Date,
            ToLocal = toLocal.Date,

            Receptions = await db.VehicleReceptions
                .AsNoTracking()
                .CountAsync(x => x.IsActive &&
                                 x.ReceivedAtUtc >= fromUtc &&
                                 x.ReceivedAtUtc < toExclusiveUtc, ct)
        };

        summary.WorkOrders = await workOrders.CountAsync(ct);
        // Both "Completada" and "Entregada" count as completed, so a delivered order still counts
        // toward the completion rate. The same pair is used for the technician ranking below and
        // must stay in step with it.
        summary.CompletedWorkOrders = await workOrders.CountAsync(
            x => x.Status == "Completada" || x.Status == "Entregada",
            ct);

        summary.DeliveredVehicles = await db.VehicleDeliveries
            .AsNoTracking()
            .CountAsync(x => x.IsActive &&
                             x.DeliveredAtUtc >= fromUtc &&
                             x.DeliveredAtUtc < toExclusiveUtc,
                       ct);

        summary.Appointments = await db.Appointments
            .AsNoTracking()
            .CountAsync(x => x.IsActive &&
                             x.ScheduledAtUtc >= fromUtc &&
                             x.ScheduledAtUtc < toExclusiveUtc &&
                             x.Status != "Cancelada", ct);

        summary.NewCustomers = await db.Customers
            .AsNoTracking()
            .CountAsync(x => x.IsActive &&
                             x.CreatedAtUtc >= fromUtc &&
                             x.CreatedAtUtc < toExclusiveUtc, ct);

        // Casting to decimal? makes an empty set sum to null, which ?? turns into 0. A plain
        // decimal Sum over no rows would fail when translated to SQL. The same pattern is repeated
        // below.
        summary.Invoiced = await invoices.SumAsync(
            x => (decimal?)x.TotalAmount,
            ct) ?? 0;

        summary.Collected = await payments.SumAsync(
            x => (decimal?)x.Amount,
            ct) ?? 0;

        // Outstanding and the stock and payable figures below ignore the date range. They are
        // current balances at the moment the report runs, so rerunning an old range gives
        // different values.
        summary.Outstanding = await db.Invoices
            .AsNoTracking()
            .Where(x => x.IsActive && x.BalanceDue > 0)
            .SumAsync(x => (decimal?)x.BalanceDue, ct) ?? 0;

        // These line filters check the line's IsActive but not the invoice's, unlike TopServices,
        // so this figure can differ from the top-services total.
        summary.PartsRevenue = await db.InvoiceItems
            .AsNoTracking()
            .Where(x => x.IsActive &&
                        x.Invoice.InvoiceDateUtc >= fromUtc &&
                        x.Invoice.InvoiceDateUtc < toExclusiveUtc &&
                        x.ItemType == "Pieza")
            .SumAsync(x => (decimal?)x.LineTotal, ct) ?? 0;

        summary.LaborRevenue = await db.InvoiceItems
            .AsNoTracking()
            .Where(x => x.IsActive &&
                        x.Invoice.InvoiceDateUtc >= fromUtc &&
                        x.Invoice.InvoiceDateUtc < toExclusiveUtc &&
                        x.ItemType == "Mano de obra")
            .SumAsync(x => (decimal?)x.LineTotal, ct) ?? 0;

        summary.OperatingExpenses =
            await expenses.SumAsync(
                x => (decimal?)x.Amount,
                ct) ?? 0;

        summary.SupplierPayments =
            await supplierPayments.SumAsync(
                x => (decimal?)x.Amount,
                ct) ?? 0;

        summary.PayrollPaid =
            await payrollPaid.SumAsync(
                x => (decimal?)x.TotalPay,
                ct) ?? 0;

        summary.InventoryValue =
            await db.InventoryItems
                .AsNoTracking()
                .Where(x => x.IsActive)
                .SumAsync(
                    x => (decimal?)(
                        x.StockQuantity * x.CostPrice
                    ),
                    ct) ?? 0;

        summary.OpenPayables =
            await db.SupplierPayables
                .AsNoTracking()
                .Where(x => x.IsActive && x.BalanceDue > 0)
                .SumAsync(
                    x => (decimal?)x.BalanceDue,
                    ct) ?? 0;

        // Overdue is judged against the current UTC time, not the end of the report range.
        summary.OverduePayables =
            await db.SupplierPayables
                .AsNoTracking()
                .Where(x => x.IsActive &&
                            x.BalanceDue > 0 &&
                            x.DueAtUtc < DateTime.UtcNow)
                .SumAsync(
                    x => (decimal?)x.BalanceDue,
                    ct) ?? 0;

        // Cash view: money collected minus cash paid out. Invoiced but unpaid amounts and unpaid
        // payables do not affect it.
        summary.NetOperatingCash =
            summary.Collected
            - summary.OperatingExpenses
            - summary.SupplierPayments
            - summary.PayrollPaid;

        // This issues an extra count query only when something was invoiced. Max(1, …) keeps the
        // divisor non-zero. Example: 1500 invoiced over 3 invoices gives 500.
        summary.AverageTicket =
            summary.Invoiced > 0
                ? summary.Invoiced /
                  Math.Max(
                      1,
                      await invoices.CountAsync(ct))
                : 0;

        // Collected can come from invoices of earlier periods, so the rate can exceed 100.
        // Example: 1200 collected against 1000 invoiced gives 120.
        summary.CollectionRate =
            summary.Invoiced > 0
                ? summary.Collected /
                  summary.Invoiced * 100m
                : 0;

        // The cast to decimal avoids integer division. Example: 7 of 9 orders gives about 77.78,
        // not 0.
        summary.CompletionRate =
            summary.WorkOrders > 0
                ? (decimal)summary.CompletedWorkOrders /
                  summary.WorkOrders * 100m
                : 0;

        var previousInvoices = db.Invoices
            .AsNoTracking()
            .Where(x => x.IsActive &&
                        x.InvoiceDateUtc >= previousFromUtc &&
                        x.InvoiceDateUtc < previousToExclusiveUtc);

        var previousPayments = db.Payments
            .AsNoTracking()
            .Where(x => x.IsActive &&
                        x.PaidAtUtc >= previousFromUtc &&
                        x.PaidAtUtc < previousToExclusiveUtc);

        var previousExpenses = db.Expenses
            .AsNoTracking()
            .Where(x => x.IsActive &&
                        x.ExpenseDateUtc >= previousFromUtc &&
                        x.ExpenseDateUtc < previousToExclusiveUtc);

        var previousSupplierPayments = db.SupplierPayments
            .AsNoTracking()
            .Where(x => x.IsActive &&
                        x.PaidAtUtc >= previousFromUtc &&
                        x.PaidAtUtc < previousToExclusiveUtc);

        var previousPayroll = db.TechnicianPayrollPeriods
            .AsNoTracking()
            .Where(x => x.IsActive &&
                        x.PaidAtUtc != null &&
                        x.PaidAtUtc >= previousFromUtc &&
                        x.PaidAtUtc < previousToExclusiveUtc);

        summary.PreviousInvoiced =
            await previousInvoices.SumAsync(
                x => (decimal?)x.TotalAmount,
                ct) ?? 0;

        summary.PreviousCollected =
            await previousPayments.SumAsync(
                x => (decimal?)x.Amount,
                ct) ?? 0;

        var previousExpensesTotal =
            await previousExpenses.SumAsync(
                x => (decimal?)x.Amount,
                ct) ?? 0;

        var previousSupplierTotal =
            await previousSupplierPayments.SumAsync(
                x => (decimal?)x.Amount,
                ct) ?? 0;

        var previousPayrollTotal =
            await previousPayroll.SumAsync(
                x => (decimal?)x.TotalPay,
                ct) ?? 0;

        // Uses the same formula as NetOperatingCash, so the percent change compares like with
        // like.
        summary.PreviousNetOperatingCash =
            summary.PreviousCollected
            - previousExpensesTotal
            - previousSupplierTotal
            - previousPayrollTotal;

        summary.InvoicedChangePercent =
            PercentChange(
                summary.Invoiced,
                summary.PreviousInvoiced);

        summary.CollectedChangePercent =
            PercentChange(
                summary.Collected,
                summary.PreviousCollected);

        // Net cash can be negative in either period, so the sign of this change needs care when
        // the result is read.
        summary.NetCashChangePercent =
            PercentChange(
                summary.NetOperatingCash,
                summary.PreviousNetOperatingCash);

        summary.WorkOrdersByStatus =
            await workOrders
                .GroupBy(x => x.Status)
                .Select(x => new
                {
                    Status = x.Key,
                    Quantity = x.Count()
                })
                .OrderByDescending(x => x.Quantity)
                .Select(x => new ReportStatusItem(
                    x.Status,
                    x.Quantity))
                .ToListAsync(ct);

        // Orders without a technician are left out, so these counts can add up to less than
        // WorkOrders. Grouping by id as well as name keeps two technicians with the same name
        // apart.
        summary.TechnicianPerformance =
            await workOrders
                .Where(x => x.TechnicianId != null)
                .GroupBy(x => new
                {
                    x.TechnicianId,
                    Name = x.Technician!.FullName
                })
                .Select(x => new
                {
                    Technician = x.Key.Name,
                    WorkOrders = x.Count(),
                    Completed = x.Count(
                        y => y.Status == "Completada" ||
                             y.Status == "Entregada"),
                    BilledAmount =
                        x.SelectMany(y => y.Items)
                         .Where(i =>
                             i.IsActive &&
                             i.Status != "No realizado")
                         .Sum(i => (decimal?)i.LineTotal)
                         ?? 0
                })
                .OrderByDescending(x => x.BilledAmount)
                .Select(x => new ReportTechnicianItem(
                    x.Technician,
                    x.WorkOrders,
                    x.Completed,
                    x.BilledAmount))
                .ToListAsync(ct);

        summary.ExpensesByCategory =
            await expenses
                .GroupBy(x => x.Category)
                .Select(x => new
                {
                    Name = x.Key,
                    Amount =
                        x.Sum(y => (decimal)y.Amount)
                })
                .OrderByDescending(x => x.Amount)
                .Select(x => new ReportNamedAmountItem(
                    x.Name,
                    x.Amount))
                .ToListAsync(ct);

        // Services are grouped by their free-text Description, so a spelling variant becomes a
        // separate row. Only the 10 largest are kept.
        summary.TopServices =
            await db.InvoiceItems
                .AsNoTracking()
                .Where(x => x.IsActive &&
                            x.Invoice.IsActive &&
                            x.Invoice.InvoiceDateUtc >= fromUtc &&
                            x.Invoice.InvoiceDateUtc < toExclusiveUtc &&
                            x.ItemType == "Mano de obra")
                .GroupBy(x => x.Description)
                .Select(x => new
                {
                    Name = x.Key,
                    Amount =
                        x.Sum(y => (decimal)y.LineTotal)
                })
                .OrderByDescending(x => x.Amount)
                .Take(10)
                .Select(x => new ReportNamedAmountItem(
                    x.Name,
                    x.Amount))
                .ToListAsync(ct);

        // Grouping includes CustomerId so two customers with the same name stay separate, even
        // though only the name is shown.
        summary.TopCustomers =
            await db.Invoices
                .AsNoTracking()
                .Where(x => x.IsActive &&
                            x.InvoiceDateUtc >= fromUtc &&
                            x.InvoiceDateUtc < toExclusiveUtc)
                .GroupBy(x => new
                {
                    x.WorkOrder.VehicleReception
                        .Vehicle.CustomerId,
                    FirstName =
                        x.WorkOrder.VehicleReception
                            .Vehicle.Customer.FirstName,
                    LastName =
                        x.WorkOrder.VehicleReception
                            .Vehicle.Customer.LastName
                })
                .Select(x => new
                {
                    Name =
                        x.Key.FirstName + " " +
                        x.Key.LastName,
                    Amount =
                        x.Sum(y =>
                            (decimal)y.TotalAmount)
                })
                .OrderByDescending(x => x.Amount)
                .Take(10)
                .Select(x => new ReportNamedAmountItem(
                    x.Name,
                    x.Amount))
                .ToListAsync(ct);

        // Days come from the .Date of the UTC timestamp, not the local date. Records near local
        // midnight can fall on a neighbouring day here, and the dates may differ from the report's
        // local range.
        var invoiceDays = await invoices
            .GroupBy(x => x.InvoiceDateUtc.Date)
            .Select(x => new
            {
                Day = x.Key,
                Amount = x.Sum(y =>
                                (decimal)y.TotalAmount)
            })
            .ToListAsync(ct);

        var paymentDays = await payments
            .GroupBy(x => x.PaidAtUtc.Date)
            .Select(x => new
            {
                Day = x.Key,
                Amount = x.Sum(y =>
                                (decimal)y.Amount)
            })
            .ToListAsync(ct);

        var expenseDays = await expenses
            .GroupBy(x => x.ExpenseDateUtc.Date)
            .Select(x => new
            {
                Day = x.Key,
                Amount = x.Sum(y =>
                                (decimal)y.Amount)
            })
            .ToListAsync(ct);

        var supplierDays = await supplierPayments
            .GroupBy(x => x.PaidAtUtc.Date)
            .Select(x => new
            {
                Day = x.Key,
                Amount = x.Sum(y =>
                                (decimal)y.Amount)
            })
            .ToListAsync(ct);

        // Only days with at least one movement appear. Days with no activity are absent, not zero
        // rows.
        var allDays = invoiceDays
            .Select(x => x.Day)
            .Union(paymentDays.Select(x => x.Day))
            .Union(expenseDays.Select(x => x.Day))
            .Union(supplierDays.Select(x => x.Day))
            .OrderBy(x => x)
            .ToList();

        summary.DailyFinance =
            allDays.Select(day =>
            {
                // Each lookup scans a list with at most one entry per day, so the work grows with
                // the square of the number of active days. That is fine for report-sized ranges.
                var invoice =
                    invoiceDays.FirstOrDefault(
                        x => x.Day == day);

                var payment =
                    paymentDays.FirstOrDefault(
                        x => x.Day == day);

                var expense =
                    expenseDays.FirstOrDefault(
                        x => x.Day == day);

                var supplier =
                    supplierDays.FirstOrDefault(
                        x => x.Day == day);

                // Daily outflow here is expenses plus supplier payments. Payroll is not included,
                // so the daily net will not add up to NetOperatingCash when payroll was paid.
                var operatingExpense =
                    (expense?.Amount ?? 0)
                    + (supplier?.Amount ?? 0);

                return new ReportDailyFinanceItem(
                    day,
                    invoice?.Amount ?? 0,
                    payment?.Amount ?? 0,
                    operatingExpense,
                    (payment?.Amount ?? 0)
                    - operatingExpense);
            })
            .ToList();

        return summary;
    }
}
