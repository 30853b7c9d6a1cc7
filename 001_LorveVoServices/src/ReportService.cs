using LorveVo.Data;
using LorveVo.Services.Models;
using Microsoft.EntityFrameworkCore;

namespace LorveVo.Services;

public sealed partial class ReportService
{
    private DbContextFactory _dbFactory;

    public ReportService(DbContextFactory dbFactory)
    {
        _dbFactory = dbFactory;
    }

    private static readonly string[] FinalReceptionStatuses = ["Entregado", "Cancelado"];
    private static readonly string[] FinalWorkOrderStatuses = ["Entregada", "Cancelada"];

    public async Task<DashboardSummary> GetDashboardAsync(CancellationToken ct = default)
    {
        await using var db = _dbFactory.Create();
        // "Today" is the UTC calendar day, so near local midnight the appointment list can cover a
        // different day than the one the user sees.
        var now = DateTime.UtcNow;
        var dayStartUtc = now.Date;
        var dayEndUtc = dayStartUtc.AddDays(1);

        // This query is reused by the three counts and the list below; final statuses and
        // soft-deleted orders are always left out.
        var activeWorkOrders = db.WorkOrders
            .AsNoTracking()
            .Where(x =>
                x.DeletedAt == null &&
                !FinalWorkOrderStatuses.Contains(x.Status));

        var customerWaitingCount = await activeWorkOrders.CountAsync(x => x.Priority == "Cliente espera", ct);
        var prewarningCount = await activeWorkOrders.CountAsync(x => x.Prewarning, ct);
        var partsPendingCount = await activeWorkOrders.CountAsync(x => x.PartsAvailabilityPending.HasValue && x.PartsAvailabilityPending.Value > 0m, ct);

        var appointments = await db.Appointments
            .AsNoTracking()
            .Where(x =>
                x.DeletedAt == null &&
                x.ScheduledAtUtc >= dayStartUtc &&
                x.ScheduledAtUtc < dayEndUtc &&
                x.Status != "Cancelada" &&
                x.Status != "No-show")
            .OrderBy(x => x.ScheduledAtUtc)
            .Take(12)
            .Select(x => new
            {
                x.ScheduledAtUtc,
                Customer = x.CustomerName,
                Vehicle = (x.Vehicle.Make + " " + x.Vehicle.Model).Trim(),
                x.Vehicle.Plate,
                x.ServiceType,
                x.Status
            })
            .ToListAsync(ct);

        var todayAppointments = appointments.Select(x =>
        {
            // The stored value is marked as UTC before conversion, so the displayed time becomes
            // local even when the provider returns an unspecified Kind.
            var localTime = DateTime.SpecifyKind(x.ScheduledAtUtc, DateTimeKind.Utc).ToLocalTime();
            return new DashboardAppointmentItem(
                localTime.ToString("HH:mm"),
                x.Customer,
                x.Vehicle,
                x.Plate,
                x.ServiceType,
                x.Status);
        }).ToList();

        // Pre-warned orders come first, then those expected soonest; orders with no expected date
        // go last, and ties go to the most recently touched.
        var workOrders = await activeWorkOrders
            .OrderByDescending(x => x.Prewarning)
            .ThenBy(x => x.NextExpectedAtUtc ?? (DateTime?)DateTime.MaxValue)
            .ThenByDescending(x => x.UpdatedAt ?? x.CreatedAt)
            .Take(12)
            .Select(x => new DashboardWorkOrderItem(
                x.Code,
                x.CustomerName,
                (x.Vehicle.Make + " " + x.Vehicle.Model).Trim(),
                x.Status,
                x.Priority,
                x.Prewarning,
                x.NextExpectedAtUtc,
                x.Lines.Where(l => l.DeletedAt == null).Sum(l => (decimal?)l.TotalAmount) ?? 0m))
            .ToListAsync(ct);

        // Items already below minimum come first, because the most negative gap sorts first.
        var inventoryAlerts = await db.InventoryItems
            .AsNoTracking()
            .Where(x => x.DeletedAt == null && x.IsActive && x.CurrentStock <= x.MinimumStock)
            .OrderBy(x => x.CurrentStock - x.MinimumStock)
            .Take(12)
            .Select(x => new DashboardInventoryAlertItem(x.Code, x.Name, x.CurrentStock, x.MinimumStock))
            .ToListAsync(ct);

        var summary = new DashboardSummary(
            customerWaitingCount,
            prewarningCount,
            partsPendingCount,
            todayAppointments,
            workOrders,
            inventoryAlerts);

        return summary;
    }

    public async Task<ReportSummary> GetReportAsync(DateTime fromLocal, DateTime toLocal, CancellationToken ct = default)
    {
        await using var db = _dbFactory.Create();
        // Dates are taken as local calendar days and converted to UTC bounds; the upper bound is
        // the start of the day after toLocal, so the whole last day is included and every range
        // below is half-open.
        var fromUtc = fromLocal.Date.ToUniversalTime();
        var toExclusiveUtc = toLocal.Date.AddDays(1).ToUniversalTime();
        // The previous window has the same length as the current one and ends where it starts; for
        // 1–7 March local it covers the seven days just before.
        var previousFromUtc = fromUtc.AddTicks(-(toExclusiveUtc - fromUtc).Ticks);
        var previousToExclusiveUtc = fromUtc;

        var totalSales = await db.Invoices
            .AsNoTracking()
            .Where(x =>
                x.DeletedAt == null &&
                x.Status != "Borrador" &&
                x.Status != "Anulada" &&
                x.IssuedAt >= fromUtc &&
                x.IssuedAt < toExclusiveUtc)
            .SumAsync(x => (decimal?)x.TotalAmount, ct) ?? 0m;

        var previousTotalSales = await db.Invoices
            .AsNoTracking()
            .Where(x =>
                x.DeletedAt == null &&
                x.Status != "Borrador" &&
                x.Status != "Anulada" &&
                x.IssuedAt >= previousFromUtc &&
                x.IssuedAt < previousToExclusiveUtc)
            .SumAsync(x => (decimal?)x.TotalAmount, ct) ?? 0m;

        var receptionCount = await db.Receptions
            .AsNoTracking()
            .Where(x =>
                x.DeletedAt == null &&
                x.ReceivedAt >= fromUtc &&
                x.ReceivedAt < toExclusiveUtc)
            .CountAsync(ct);

        var previousReceptionCount = await db.Receptions
            .AsNoTracking()
            .Where(x =>
                x.DeletedAt == null &&
                x.ReceivedAt >= previousFromUtc &&
                x.ReceivedAt < previousToExclusiveUtc)
            .CountAsync(ct);

        var workOrderCount = await db.WorkOrders
            .AsNoTracking()
            .Where(x =>
                x.DeletedAt == null &&
                x.CreatedAt >= fromUtc &&
                x.CreatedAt < toExclusiveUtc)
            .CountAsync(ct);

        var previousWorkOrderCount = await db.WorkOrders
            .AsNoTracking()
            .Where(x =>
                x.DeletedAt == null &&
                x.CreatedAt >= previousFromUtc &&
                x.CreatedAt < previousToExclusiveUtc)
            .CountAsync(ct);

        var statusRows = await db.WorkOrders
            .AsNoTracking()
            .Where(x =>
                x.DeletedAt == null &&
                x.CreatedAt >= fromUtc &&
                x.CreatedAt < toExclusiveUtc)
            .GroupBy(x => x.Status)
            .Select(g => new { Status = g.Key, Quantity = g.Count() })
            .OrderByDescending(x => x.Quantity)
            .ToListAsync(ct);

        var statuses = statusRows.Select(x => new ReportStatusItem(x.Status, x.Quantity)).ToList();

        // Orders with a null or empty technician name are pooled under one "Sin técnico" row. An
        // order counts as completed when it is either "Entregada" or "Costos".
        var technicianRows = await db.WorkOrders
            .AsNoTracking()
            .Where(x =>
                x.DeletedAt == null &&
                x.CreatedAt >= fromUtc &&
                x.CreatedAt < toExclusiveUtc)
            .Select(x => new
            {
                Technician = x.AssignedTechnicianName == null || x.AssignedTechnicianName == ""
                    ? "Sin técnico"
                    : x.AssignedTechnicianName,
                x.Status,
                BilledAmount = x.Lines.Where(l => l.DeletedAt == null).Sum(l => (decimal?)l.TotalAmount)
            })
            .GroupBy(x => x.Technician)
            .Select(g => new
            {
                Technician = g.Key,
                WorkOrders = g.Count(),
                Completed = g.Count(x => x.Status == "Entregada" || x.Status == "Costos"),
                BilledAmount = g.Sum(x => x.BilledAmount ?? 0m)
            })
            .OrderByDescending(x => x.BilledAmount)
            .ToListAsync(ct);

        var technicians = technicianRows.Select(x => new ReportTechnicianItem(x.Technician, x.WorkOrders, x.Completed, x.BilledAmount)).ToList();

        // Only live part lines linked to an inventory item are counted, and they are ranked by
        // quantity sold, not by amount.
        var partRows = await db.Invoices
            .AsNoTracking()
            .Where(x =>
                x.DeletedAt == null &&
                x.Status != "Borrador" &&
                x.Status != "Anulada" &&
                x.IssuedAt >= fromUtc &&
                x.IssuedAt < toExclusiveUtc)
            .SelectMany(x => x.Lines.Where(l => l.DeletedAt == null && l.Source == "Repuesto" && l.InventoryItem != null), (invoice, line) => new { Key = line.InventoryItem!.Name, line.Quantity })
            .GroupBy(x => x.Key)
            .Select(g => new { Name = g.Key, Amount = g.Sum(x => x.Quantity) })
            .OrderByDescending(x => x.Amount)
            .ToListAsync(ct);

        var parts = partRows.Select(x => new ReportNamedAmountItem(x.Name, x.Amount)).ToList();

        var laborRows = await db.Invoices
            .AsNoTracking()
            .Where(x =>
                x.DeletedAt == null &&
                x.Status != "Borrador" &&
                x.Status != "Anulada" &&
                x.IssuedAt >= fromUtc &&
                x.IssuedAt < toExclusiveUtc)
            .SelectMany(x => x.Lines.Where(l => l.DeletedAt == null && l.Source == "Mano de obra" && l.LaborService != null), (invoice, line) => new { Key = line.LaborService!.Name, line.TotalAmount })
            .GroupBy(x => x.Key)
            .Select(g => new { Name = g.Key, Amount = g.Sum(x => x.TotalAmount) })
            .OrderByDescending(x => x.Amount)
            .ToListAsync(ct);

        var laborServices = laborRows.Select(x => new ReportNamedAmountItem(x.Name, x.Amount)).ToList();

        // Revenue here is credited to the technician on each invoice line, so it can differ from
        // the per-order technician shown in the table above.
        var technicianRevenueRows = await db.Invoices
            .AsNoTracking()
            .Where(x =>
                x.DeletedAt == null &&
                x.Status != "Borrador" &&
                x.Status != "Anulada" &&
                x.IssuedAt >= fromUtc &&
                x.IssuedAt < toExclusiveUtc)
            .SelectMany(x => x.Lines.Where(l => l.DeletedAt == null), (invoice, line) => new { Key = line.Technician == null || line.Technician == "" ? "Sin técnico" : line.Technician, line.TotalAmount })
            .GroupBy(x => x.Key)
            .Select(g => new { Name = g.Key, Amount = g.Sum(x => x.TotalAmount) })
            .OrderByDescending(x => x.Amount)
            .ToListAsync(ct);

        var technicianRevenue = technicianRevenueRows.Select(x => new ReportNamedAmountItem(x.Name, x.Amount)).ToList();

        // This balance is not limited to the report period; it sums every open receivable with a
        // positive balance.
        var receivableBalance = await db.AccountsReceivable.Where(x => x.DeletedAt == null && x.Status != "Pagada" && x.Status != "Anulada" && x.Balance > 0m).SumAsync(x => (decimal?)x.Balance, ct) ?? 0m;
        // Overdue is measured against the current time, not the end of the report period, so
        // rerunning an old report can give a different figure.
        var overdueBalance = await db.AccountsReceivable.Where(x => x.DeletedAt == null && x.Status != "Pagada" && x.Status != "Anulada" && x.Balance > 0m && x.DueDate < DateTime.UtcNow).SumAsync(x => (decimal?)x.Balance, ct) ?? 0m;

        var expensesTotal = await db.Expenses.Where(x => x.DeletedAt == null && x.IsActive && x.IncurredAt >= fromUtc && x.IncurredAt < toExclusiveUtc).SumAsync(x => (decimal?)x.Amount, ct) ?? 0m;
        var paymentsTotal = await db.Payments.Where(x => x.DeletedAt == null && x.Status == "Pagado" && x.PaidAt >= fromUtc && x.PaidAt < toExclusiveUtc).SumAsync(x => (decimal?)x.AppliedAmount, ct) ?? 0m;

        // Moves between the workshop's own accounts are left out so they are not counted as
        // supplier spending.
        var supplierPaymentsTotal = await db.SupplierPayments
            .AsNoTracking()
            .Where(x =>
                x.DeletedAt == null &&
                x.Method != "Traslado entre cuentas" &&
                x.PaidAt >= fromUtc &&
                x.PaidAt < toExclusiveUtc)
            .SumAsync(x => (decimal?)x.Amount, ct) ?? 0m;

        // Days are grouped by the UTC date of IssuedAt, not the local date, so near midnight an
        // invoice can fall on a different day than the local calendar shows.
        var invoiceDays = await db.Invoices
            .AsNoTracking()
            .Where(x =>
                x.DeletedAt == null &&
                x.Status != "Borrador" &&
                x.Status != "Anulada" &&
                x.IssuedAt >= fromUtc &&
                x.IssuedAt < toExclusiveUtc)
            .GroupBy(x => x.IssuedAt.Date)
            .Select(g => new { Day = g.Key, Amount = g.Sum(x => x.TotalAmount) })
            .ToListAsync(ct);

        var paymentDays = await db.Payments
            .AsNoTracking()
            .Where(x =>
                x.DeletedAt == null &&
                x.Status == "Pagado" &&
                x.PaidAt >= fromUtc &&
                x.PaidAt < toExclusiveUtc)
            .GroupBy(x => x.PaidAt.Date)
            .Select(g => new { Day = g.Key, Amount = g.Sum(x => x.AppliedAmount) })
            .ToListAsync(ct);

        var expenseDays = await db.Expenses
            .AsNoTracking()
            .Where(x =>
                x.DeletedAt == null &&
                x.IsActive &&
                x.IncurredAt >= fromUtc &&
                x.IncurredAt < toExclusiveUtc)
            .GroupBy(x => x.IncurredAt.Date)
            .Select(g => new { Day = g.Key, Amount = g.Sum(x => x.Amount) })
            .ToListAsync(ct);

        var supplierDays = await db.SupplierPayments
            .AsNoTracking()
            .Where(x =>
                x.DeletedAt == null &&
                x.Method != "Traslado entre cuentas" &&
                x.PaidAt >= fromUtc &&
                x.PaidAt < toExclusiveUtc)
            .GroupBy(x => x.PaidAt.Date)
            .Select(g => new { Day = g.Key, Amount = g.Sum(x => x.Amount) })
            .ToListAsync(ct);

        // Each day that has any invoice, payment, expense or supplier payment appears once, in
        // date order; days with no movement at all are left out instead of shown as zero.
        var dailyFinance = invoiceDays.Select(x => x.Day)
            .Concat(paymentDays.Select(x => x.Day))
            .Concat(expenseDays.Select(x => x.Day))
            .Concat(supplierDays.Select(x => x.Day))
            .Distinct()
            .OrderBy(x => x)
            .Select(d =>
            {
                // A source with no rows on that day contributes 0 instead of failing the lookup.
                var invoiced = invoiceDays.FirstOrDefault(x => x.Day == d)?.Amount ?? 0m;
                var collected = paymentDays.FirstOrDefault(x => x.Day == d)?.Amount ?? 0m;
                var expenses = expenseDays.FirstOrDefault(x => x.Day == d)?.Amount ?? 0m;
                var suppliers = supplierDays.FirstOrDefault(x => x.Day == d)?.Amount ?? 0m;
                // Net cash for the day counts only money collected, not money invoiced, so
                // collected 500, expenses 120 and suppliers 80 give 300.
                return new ReportDailyFinanceItem(
                    d.ToLocalTime().ToString("MM/dd/yyyy"),
                    invoiced,
                    collected,
                    expenses,
                    suppliers,
                    collected - expenses - suppliers);
            })
            .ToList();

        return new ReportSummary(
            fromLocal.Date,
            toLocal.Date,
            totalSales,
            PercentChange(totalSales, previousTotalSales),
            receptionCount,
            PercentChange(receptionCount, previousReceptionCount),
            workOrderCount,
            PercentChange(workOrderCount, previousWorkOrderCount),
            paymentsTotal,
            expensesTotal,
            supplierPaymentsTotal,
            paymentsTotal - expensesTotal - supplierPaymentsTotal,
            receivableBalance,
            overdueBalance,
            statuses,
            technicians,
            parts,
            laborServices,
            technicianRevenue,
            dailyFinance);
    }

    private static decimal PercentChange(decimal current, decimal previous)
    {
        // A zero baseline would divide by zero, so any growth from nothing reports 100% and no
        // activity in either period reports 0%.
        if (previous == 0m) return current == 0m ? 0m : 100m;
        // Dividing by the absolute previous value keeps the sign meaning "up" or "down" even when
        // the baseline is negative; for example, 150 against 120 gives 25.
        return ((current - previous) / Math.Abs(previous)) * 100m;
    }

    public async Task ExportProfessionalPdfAsync(
        string filePath,
        ReportSummary report,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(report);

        await using var db = _dbFactory.Create();
        var keys = new[]
        {
            "Workshop.Name","Workshop.LegalName","Workshop.TaxId","Workshop.Phone",
            "Workshop.SecondaryPhone","Workshop.Email","Workshop.Website","Workshop.Address",
            "Workshop.City","Workshop.StateProvince","Workshop.PostalCode","Workshop.Country",
            "Workshop.LogoPath","Finance.Currency","Documents.CommercialMessage","Documents.InvoiceFooter"
        };

        // Null setting values are stored as empty strings, so the helper below treats them the
        // same as missing keys.
        var settings = await db.SystemSettings
            .AsNoTracking()
            .Where(x => keys.Contains(x.Key))
            .ToDictionaryAsync(
                x => x.Key,
                x => x.Value ?? "",
                ct);

        // A blank value falls back to the default, and any value found is trimmed.
        string Setting(string key, string fallback = "")
            => settings.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value)
                ? value.Trim()
                : fallback;

        byte[]? logoBytes = null;
        var logoPath = Setting("Workshop.LogoPath");
        if (!string.IsNullOrWhiteSpace(logoPath))
        {
            try
            {
                var fullPath = Path.GetFullPath(logoPath);
                var extension = Path.GetExtension(fullPath);
                var fileInfo = new FileInfo(fullPath);
                // The logo is used only if it is a non-empty .jpg or .jpeg file of at most 5 MB.
                if (fileInfo.Exists && fileInfo.Length > 0 && fileInfo.Length <= 5 * 1024 * 1024 &&
                    (extension.Equals(".jpg", StringComparison.OrdinalIgnoreCase) || extension.Equals(".jpeg", StringComparison.OrdinalIgnoreCase)))
                {
                    logoBytes = await File.ReadAllBytesAsync(fullPath, ct);
                }
            }
            catch
            {
                logoBytes = null;
            }
        }

        // Only phone numbers that are filled in are joined, so one number appears without a
        // dangling separator.
        var phones = string.Join(" / ", new[]
        {
            Setting("Workshop.Phone"),
            Setting("Workshop.SecondaryPhone")
        }.Where(x => !string.IsNullOrWhiteSpace(x)));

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

        // The print time uses local time, which matches the local dates the report range was built
        // from.
        ProfessionalReportPdfExporter.Save(filePath, report, profile, DateTime.Now);
    }
}
