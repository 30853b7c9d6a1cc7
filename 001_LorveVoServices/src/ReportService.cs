/*
 * Builds a dashboard snapshot and date-range business reports from read-only EF Core queries, and
 * exports a report to PDF with workshop details read from the settings table. Each public method
 * creates its own context from the injected factory, awaits its queries one at a time and disposes
 * the context on return, so the factory is the only state shared between calls.
 * ExportProfessionalPdfAsync takes a ReportSummary, such as the one GetReportAsync returns, and
 * recomputes none of its figures. Local calendar days become half-open UTC windows before
 * querying, and stored UTC times are converted back to local time for display.
 */
using LorveVo.Data;
using LorveVo.Services.Models;
using Microsoft.EntityFrameworkCore;

namespace LorveVo.Services;

public sealed partial class ReportService
{
    /// <summary>
    /// Source of a fresh context for each call, so contexts are never reused across methods or
    /// concurrent callers.
    /// </summary>
    private DbContextFactory _dbFactory;

    /// <summary>
    /// The factory is stored without a null check, so a null argument only fails later, when a
    /// method calls Create on it.
    /// </summary>
    public ReportService(DbContextFactory dbFactory)
    {
        _dbFactory = dbFactory;
    }

    /// <summary>
    /// Receptions and work orders use different status strings for their final states, so each gets
    /// its own list. Rows in these statuses are left out of the dashboard's "open" counts and
    /// lists.
    /// </summary>
    private static readonly string[] FinalReceptionStatuses = ["Entregado", "Cancelado"];
    private static readonly string[] FinalWorkOrderStatuses = ["Entregada", "Cancelada"];

    public async Task<DashboardSummary> GetDashboardAsync(CancellationToken ct = default)
    {
        // The local calendar day is turned into a UTC window because timestamps are stored in UTC.
        // For example, at UTC-5 local midnight is 05:00 UTC, so the window runs from 05:00 UTC
        // today up to, but not including, 05:00 UTC tomorrow.
        var today = DateTime.Now.Date;
        var dayStartUtc = today.ToUniversalTime();
        var dayEndUtc = today.AddDays(1).ToUniversalTime();

        // One context serves every query below, and it is disposed only after the last awaited
        // query has finished.
        await using var db = _dbFactory.Create();

        // This only composes a query and runs nothing here. Each CountAsync or Where added later
        // sends its own SQL with this filter included.
        var receptions = db.VehicleReceptions.AsNoTracking()
            .Where(x => x.IsActive && !FinalReceptionStatuses.Contains(x.Status));

        // This work-order query is reused by InRepair, WaitingParts and OccupiedBays, so all three
        // count only active orders not in a final status.
        var workOrders = db.WorkOrders.AsNoTracking()
            .Where(x => x.IsActive && !FinalWorkOrderStatuses.Contains(x.Status));

        // Initializers run in written order, so the queries run one after another on the same
        // context. Empty tables give zeros and empty lists, because the sums fall back to 0m when
        // there are no rows.
        return new DashboardSummary
        {
            VehiclesInShop =
                await receptions.CountAsync(ct),

            InRepair = await workOrders.CountAsync(
                x => x.Status == "En reparación" || x.Status == "Asignada",
                ct),

            WaitingApproval = await db.Quotes.AsNoTracking().CountAsync(x =>
                x.IsActive && (x.Status == "Borrador" || x.Status == "Enviada"),
                ct),

            WaitingParts = await workOrders.CountAsync(
                x => x.Status == "Esperando piezas",
                ct),

            ReadyForDelivery = await db.WorkOrders.AsNoTracking().CountAsync(
                x => x.IsActive && x.Status == "Completada",
                ct),

            // La agenda es el día en que el asesor debe asomarse al panel: se
            // incluyen las citas ya atendidas para no mostrar "0 hoy" a media
            // mañana, pero se saltan las canceladas para no engañarnos.
            AppointmentsToday = await db.Appointments.AsNoTracking().CountAsync(x =>
                x.IsActive &&
                x.ScheduledAtUtc >= dayStartUtc &&
                x.ScheduledAtUtc < dayEndUtc &&
                x.Status != "Cancelada",
                ct),

            // OccupiedBays se mide a nivel de puesto: una bahía distinta con
            // una OT asignada siquiera (p. ej. Esperando piezas) sigue contando
            // como ocupada. Es una cuenta deliberadamente independiente del
            // filtro de IsActive de la bahía: queremos que un puesto bloqueado
            // siga viéndose como ocupado hasta que se libere de verdad.
            OccupiedBays = await workOrders
                .Where(x => x.ServiceBayId != null)
                .Select(x => x.ServiceBayId)
                .Distinct()
                .CountAsync(ct),

            ActiveTechnicians = await db.Technicians.AsNoTracking().CountAsync(x => x.IsActive, ct),

            LowStockItems = await db.InventoryItems.AsNoTracking().CountAsync(x =>
                x.IsActive && x.StockQuantity <= x.MinimumStock, ct),

            InvoicedToday = await db.Invoices.AsNoTracking().Where(x =>
                x.IsActive && x.InvoiceDateUtc >= dayStartUtc && x.InvoiceDateUtc < dayEndUtc)
                .SumAsync(x => (decimal?)x.TotalAmount, ct) ?? 0m,

            CollectedToday = await db.Payments.AsNoTracking().Where(x =>
                x.IsActive && x.PaidAtUtc >= dayStartUtc && x.PaidAtUtc < dayEndUtc)
                .SumAsync(x => (decimal?)x.Amount, ct) ?? 0m,

            Outstanding = await db.Invoices.AsNoTracking()
                .Where(x => x.IsActive && x.BalanceDue > 0)
                .SumAsync(x => (decimal?)x.BalanceDue, ct) ?? 0m,

            ActiveWorkOrders = await db.WorkOrders.AsNoTracking()
                .Where(x => x.IsActive && !FinalWorkOrderStatuses.Contains(x.Status))
                .OrderByDescending(x => x.OpenedAtUtc)
                .Take(8)
                .Select(x => new DashboardWorkOrderItem(
                    x.WorkOrderNumber,
                    x.VehicleReception.Vehicle.LicensePlate,
                    x.VehicleReception.Vehicle.Make + " " + x.VehicleReception.Vehicle.Model,
                    x.VehicleReception.Vehicle.Customer.FirstName + " " + x.VehicleReception.Vehicle.Customer.LastName,
                    x.Status,
                    x.Technician != null ? x.Technician.FullName : "Sin asignar",
                    x.ServiceBay != null ? x.ServiceBay.Name : "—",
                    x.EstimatedDeliveryUtc.HasValue
                        ? DateTime.SpecifyKind(x.EstimatedDeliveryUtc.Value, DateTimeKind.Utc).ToLocalTime().ToString("MM/dd HH:mm")
                        : "—"))
                .ToListAsync(ct),

            TodayAppointments = (await db.Appointments.AsNoTracking()
                .Where(x => x.IsActive
                    && x.ScheduledAtUtc >= dayStartUtc
                    && x.ScheduledAtUtc < dayEndUtc
                    && x.Status != "Cancelada")
                .OrderBy(x => x.ScheduledAtUtc)
                .Take(8)
                .Select(x => new
                {
                    x.ScheduledAtUtc,
                    Customer = x.Customer.FirstName + " " + x.Customer.LastName,
                    Vehicle = x.Vehicle != null ? x.Vehicle.Make + " " + x.Vehicle.Model : "—",
                    Plate = x.Vehicle != null ? x.Vehicle.LicensePlate : "—",
                    x.ServiceType,
                    x.Status
                })
                .ToListAsync(ct))
                .Select(x =>
                {
                    // The list has already been materialized, so this conversion runs in memory.
                    // SpecifyKind marks the stored value as UTC first, so that ToLocalTime
                    // actually shifts it rather than treating it as already local. The result is
                    // formatted as a 24-hour "HH:mm" label.
                    var local = DateTime.SpecifyKind(x.ScheduledAtUtc, DateTimeKind.Utc).ToLocalTime();
                    return new DashboardAppointmentItem(
                        local.ToString("HH:mm"),
                        x.Customer,
                        x.Vehicle,
                        x.Plate,
                        x.ServiceType,
                        x.Status);
                })
                .ToList(),

            InventoryAlerts = await db.InventoryItems.AsNoTracking()
                .Where(x => x.IsActive && x.StockQuantity <= x.MinimumStock)
                .OrderBy(x => x.StockQuantity - x.MinimumStock)
                .Take(8)
                .Select(x => new DashboardInventoryAlertItem(
                    x.Sku,
                    x.Name,
                    x.StockQuantity,
                    x.MinimumStock,
                    x.StockQuantity <= 0 ? "Agotado" : "Bajo"))
                .ToListAsync(ct)
        };
    }

    /// <summary>
    /// Dates are compared by calendar day only, and the time part of either argument is ignored. If
    /// the range is reversed, the two ends are swapped first, so a request from day 10 to day 3
    /// reports day 3 through day 10.
    /// </summary>
    public async Task<ReportSummary> GetReportAsync(
        DateTime fromLocal,
        DateTime toLocal,
        CancellationToken ct = default)
    {
        if (toLocal.Date < fromLocal.Date)
        {
            var temp = toLocal;
            toLocal = fromLocal;
            fromLocal = temp;
        }

        // The inclusive local range becomes a half-open UTC window. The end is the local midnight
        // after toLocal, so every moment of the last day is included. The Date values are treated
        // as local time when converted.
        var fromUtc = fromLocal.Date.ToUniversalTime();
        var toExclusiveUtc = toLocal.Date.AddDays(1).ToUniversalTime();
        // Counts the days in the range, both ends included: a range from day 1 to day 7 gives 6 +
        // 1 = 7. After the swap the difference can't be negative, so the result is at least 1.
        var days = Math.Max(1, (toLocal.Date - fromLocal.Date).Days + 1);
        // The comparison period has the same length and ends exactly where the current one starts.
        // A seven-day report is compared with the seven days just before fromUtc, with no gap and
        // no overlap.
        var previousFromUtc = fromUtc.AddDays(-days);
        var previousToExclusiveUtc = fromUtc;

        await using var db = _dbFactory.Create();

        // These filtered queries are built once and reused below for sums, counts and daily
        // groupings. Every figure taken from one of them therefore covers the same rows.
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

        // Payroll periods count only once they have a payment time inside the window. Unpaid
        // periods, whose PaidAtUtc is null, never contribute.
        var payrollPaid = db.TechnicianPayrollPeriods
            .AsNoTracking()
            .Where(x => x.IsActive &&
                        x.PaidAtUtc != null &&
                        x.PaidAtUtc >= fromUtc &&
                        x.PaidAtUtc < toExclusiveUtc);

        // Only the range dates and the reception count are set here. The other properties are
        // filled one awaited query at a time, because the shared context runs a single operation
        // at a time.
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
        // Work orders in either "Completada" or "Entregada" count as completed. Only orders opened
        // inside the range are considered, wherever they now stand.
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

        // Casting to decimal? makes the sum null when no rows match, and ?? 0 then turns an empty
        // range into zero.
        summary.Invoiced = await invoices.SumAsync(
            x => (decimal?)x.TotalAmount,
            ct) ?? 0;

        summary.Collected = await payments.SumAsync(
            x => (decimal?)x.Amount,
            ct) ?? 0;

        // Outstanding ignores the report range. It is the current unpaid balance across all active
        // invoices, whatever their date.
        summary.Outstanding = await db.Invoices
            .AsNoTracking()
            .Where(x => x.IsActive && x.BalanceDue > 0)
            .SumAsync(x => (decimal?)x.BalanceDue, ct) ?? 0;

        // These line filters check both the line's and the invoice's IsActive, as TopServices does.
        summary.PartsRevenue = await db.InvoiceItems
            .AsNoTracking()
            .Where(x => x.IsActive && x.Invoice.IsActive &&
                        x.Invoice.InvoiceDateUtc >= fromUtc &&
                        x.Invoice.InvoiceDateUtc < toExclusiveUtc &&
                        x.ItemType == "Pieza")
            .SumAsync(x => (decimal?)x.LineTotal, ct) ?? 0;

        // Same filter as PartsRevenue, but for the "Mano de obra" line type. Lines of any other
        // type fall into neither revenue figure.
        summary.LaborRevenue = await db.InvoiceItems
            .AsNoTracking()
            .Where(x => x.IsActive && x.Invoice.IsActive &&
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

        // Payroll is summed by TotalPay of periods paid inside the range, using the payrollPaid
        // query defined above.
        summary.PayrollPaid =
            await payrollPaid.SumAsync(
                x => (decimal?)x.TotalPay,
                ct) ?? 0;

        // This is a current snapshot, not a figure for the range: quantity times cost price,
        // summed over all active items. Example: 12 units at 8.50 add 102.00.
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

        // Overdue is measured against the moment this query runs, not the report end date. Only
        // payables with a remaining balance and a due time already past are summed.
        summary.OverduePayables =
            await db.SupplierPayables
                .AsNoTracking()
                .Where(x => x.IsActive &&
                            x.BalanceDue > 0 &&
                            x.DueAtUtc < DateTime.UtcNow)
                .SumAsync(
                    x => (decimal?)x.BalanceDue,
                    ct) ?? 0;

        // Cash actually collected, less all three kinds of outflow. Example: 10,000 collected −
        // 3,000 expenses − 2,500 supplier payments − 1,500 payroll = 3,000.
        summary.NetOperatingCash =
            summary.Collected
            - summary.OperatingExpenses
            - summary.SupplierPayments
            - summary.PayrollPaid;

        // The invoice count query runs only when Invoiced is positive, because the conditional
        // operator evaluates just one branch. Math.Max keeps the divisor at least 1. Example:
        // 1,500 over 3 invoices gives 500.
        summary.AverageTicket =
            summary.Invoiced > 0
                ? summary.Invoiced /
                  Math.Max(
                      1,
                      await invoices.CountAsync(ct))
                : 0;

        // Collected over Invoiced as a percentage: 1,200 of 1,500 gives 80. Payments are matched
        // by payment time, not by invoice, so the rate can go above 100.
        summary.CollectionRate =
            summary.Invoiced > 0
                ? summary.Collected /
                  summary.Invoiced * 100m
                : 0;

        // The cast to decimal avoids integer division: 3 completed of 4 gives 75 instead of 0.
        summary.CompletionRate =
            summary.WorkOrders > 0
                ? (decimal)summary.CompletedWorkOrders /
                  summary.WorkOrders * 100m
                : 0;

        // The same filters as the current period, moved to the previous window, so the current and
        // previous figures compare like with like.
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

        // The previous period's outflows are kept in locals, since the summary only holds the
        // previous net cash built from them.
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

        summary.PreviousNetOperatingCash =
            summary.PreviousCollected
            - previousExpensesTotal
            - previousSupplierTotal
            - previousPayrollTotal;

        // All three change percentages use PercentChange, so a zero previous value follows the
        // same rule for each.
        summary.InvoicedChangePercent =
            PercentChange(
                summary.Invoiced,
                summary.PreviousInvoiced);

        summary.CollectedChangePercent =
            PercentChange(
                summary.Collected,
                summary.PreviousCollected);

        summary.NetCashChangePercent =
            PercentChange(
                summary.NetOperatingCash,
                summary.PreviousNetOperatingCash);

        // Counts the orders opened in the range by their current status, most frequent first.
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

        // Orders with no technician are filtered out first, which is what lets the null-forgiving
        // access to Technician below go through. Grouping also by the id keeps two technicians
        // with the same name apart. BilledAmount adds the active work-order items not marked "No
        // realizado", whether or not they were invoiced.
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

        // Sums the range's expenses by category, largest amount first.
        summary.ExpensesByCategory =
            await expenses
                .GroupBy(x => x.Category)
                .Select(x => new
                {
                    Name = x.Key,
                    Amount =
                        x.Sum(y => y.Amount)
                })
                .OrderByDescending(x => x.Amount)
                .Select(x => new ReportNamedAmountItem(
                    x.Name,
                    x.Amount))
                .ToListAsync(ct);

        // Labor lines are grouped by their description text, so lines with different wording are
        // counted as separate services. Only the ten highest totals are kept.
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
                        x.Sum(y => y.LineTotal)
                })
                .OrderByDescending(x => x.Amount)
                .Take(10)
                .Select(x => new ReportNamedAmountItem(
                    x.Name,
                    x.Amount))
                .ToListAsync(ct);

        // The customer is reached through each invoice's work order, reception and vehicle.
        // Grouping by customer id as well as name keeps namesakes apart, and the ten largest
        // invoiced totals are kept.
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
                            y.TotalAmount)
                })
                .OrderByDescending(x => x.Amount)
                .Take(10)
                .Select(x => new ReportNamedAmountItem(
                    x.Name,
                    x.Amount))
                .ToListAsync(ct);

        // Rows are grouped by the calendar date of the stored UTC timestamp, and the daily rows
        // below are keyed and labelled by that date.
        var invoiceDays = await invoices
            .GroupBy(x => x.InvoiceDateUtc.Date)
            .Select(x => new
            {
                Day = x.Key,
                Amount = x.Sum(y =>
                                y.TotalAmount)
            })
            .ToListAsync(ct);

        var paymentDays = await payments
            .GroupBy(x => x.PaidAtUtc.Date)
            .Select(x => new
            {
                Day = x.Key,
                Amount = x.Sum(y =>
                                y.Amount)
            })
            .ToListAsync(ct);

        var expenseDays = await expenses
            .GroupBy(x => x.ExpenseDateUtc.Date)
            .Select(x => new
            {
                Day = x.Key,
                Amount = x.Sum(y =>
                                y.Amount)
            })
            .ToListAsync(ct);

        var supplierDays = await supplierPayments
            .GroupBy(x => x.PaidAtUtc.Date)
            .Select(x => new
            {
                Day = x.Key,
                Amount = x.Sum(y =>
                                y.Amount)
            })
            .ToListAsync(ct);

        // Union removes duplicates, so each day with any invoice, payment, expense or supplier
        // payment appears once, in ascending order. Days with no activity at all produce no row.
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
                // Each grouped list holds at most one entry per day, so FirstOrDefault finds that
                // entry or returns null when the source had nothing that day.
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

                // Expenses and supplier payments are added together as the day's outflow. Payroll
                // is not part of the daily figures.
                var operatingExpense =
                    (expense?.Amount ?? 0)
                    + (supplier?.Amount ?? 0);

                // The daily net is payments minus that outflow. Example: 800 collected, 200
                // expenses and 150 to suppliers give 450.
                return new ReportDailyFinanceItem(
                    day.ToString("MM/dd/yyyy"),
                    invoice?.Amount ?? 0,
                    payment?.Amount ?? 0,
                    expense?.Amount ?? 0,
                    supplier?.Amount ?? 0,
                    (payment?.Amount ?? 0)
                    - operatingExpense);
            })
            .ToList();

        return summary;
    }

    /// <summary>
    /// Change is measured relative to the size of the previous value. 100 to 150 gives 50; with
    /// Math.Abs, −100 to −50 gives +50. A zero previous value gives 0 if the current value is also
    /// zero, and otherwise 100 whatever the current value's sign.
    /// </summary>
    private static decimal PercentChange(decimal current, decimal previous)
    {
        if (previous == 0m) return current == 0m ? 0m : 100m;
        return ((current - previous) / Math.Abs(previous)) * 100m;
    }

    /// <summary>
    /// Reads workshop settings and an optional logo, packs them into a profile, and hands them with
    /// the given report to the PDF exporter. Only a null report is rejected up front.
    /// </summary>
    public async Task ExportProfessionalPdfAsync(
        string filePath,
        ReportSummary report,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(report);

        await using var db = _dbFactory.Create();
        // Only these setting keys are loaded. Any key missing from the table simply falls back in
        // Setting below.
        var keys = new[]
        {
            "Workshop.Name","Workshop.LegalName","Workshop.TaxId","Workshop.Phone",
            "Workshop.SecondaryPhone","Workshop.Email","Workshop.Website","Workshop.Address",
            "Workshop.City","Workshop.StateProvince","Workshop.PostalCode","Workshop.Country",
            "Workshop.LogoPath","Finance.Currency","Documents.CommercialMessage","Documents.InvoiceFooter"
        };

        // ToDictionaryAsync throws if the table returns the same key twice. A null Value is stored
        // as an empty string.
        var settings = await db.SystemSettings
            .AsNoTracking()
            .Where(x => keys.Contains(x.Key))
            .ToDictionaryAsync(
                x => x.Key,
                x => x.Value ?? "",
                ct);

        // Missing, empty or whitespace-only values give the fallback, and anything else is
        // trimmed. Example: a stored value " 555-0100 " comes back as "555-0100".
        string Setting(string key, string fallback = "")
            => settings.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value)
                ? value.Trim()
                : fallback;

        // Stays null unless every check below passes, so the PDF is produced without a logo in all
        // other cases.
        byte[]? logoBytes = null;
        var logoPath = Setting("Workshop.LogoPath");
        if (!string.IsNullOrWhiteSpace(logoPath))
        {
            try
            {
                // A relative path resolves against the process's current directory.
                var fullPath = Path.GetFullPath(logoPath);
                var extension = Path.GetExtension(fullPath);
                var fileInfo = new FileInfo(fullPath);
                // Loads the file only if it exists, is not empty, is at most 5 × 1024 × 1024 =
                // 5,242,880 bytes, and has a .jpg or .jpeg extension in any letter case.
                if (fileInfo.Exists && fileInfo.Length > 0 && fileInfo.Length <= 5 * 1024 * 1024 &&
                    (extension.Equals(".jpg", StringComparison.OrdinalIgnoreCase) || extension.Equals(".jpeg", StringComparison.OrdinalIgnoreCase)))
                {
                    logoBytes = await File.ReadAllBytesAsync(fullPath, ct);
                }
            }
            catch
            {
                // Any failure while resolving or reading the logo is swallowed, and the export
                // continues without it.
                logoBytes = null;
            }
        }

        // Blank phones are dropped before joining. Two numbers give "A / B", one gives just that
        // number, and none gives an empty string.
        var phones = string.Join(" / ", new[]
        {
            Setting("Workshop.Phone"),
            Setting("Workshop.SecondaryPhone")
        }.Where(x => !string.IsNullOrWhiteSpace(x)));

        // The workshop name and the currency have fixed fallbacks, while every other field falls
        // back to an empty string. The argument order must match the ReportPdfProfile constructor.
        var profile = new ReportPdfProfile(
            Setting("Workshop.Name", "LorveVo Workshop"),
            phones,
            Setting("Workshop.Email"),
            Setting("Workshop.Address"),
            Setting("Finance.Currency", "USD"),
            Setting("Workshop.LegalName"),
            Setting("Workshop.TaxId"),
            Setting("Workshop.Website"),
            Setting("Workshop.City"),
            Setting("Workshop.StateProvince"),
            Setting("Workshop.PostalCode"),
            Setting("Workshop.Country"),
            logoBytes,
            Setting("Documents.CommercialMessage"),
            Setting("Documents.InvoiceFooter"));

        // The file is written synchronously, after the context's only query has already finished,
        // and the current local time is passed along with the report and profile.
        ProfessionalReportPdfExporter.Save(filePath, report, profile, DateTime.Now);
    }
}
