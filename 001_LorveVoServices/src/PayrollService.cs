/*
 * Payroll for technicians moves through draft, approved and paid stages, with read queries for
 * listing periods, their entries and dashboard totals. PreviewAsync works out each active
 * technician's pay from completed or delivered work orders in a local date range.
 * CreatePeriodAsync reruns that calculation and stores it as a draft period with one entry per
 * technician. ApproveAsync and PayAsync then advance the status one step at a time. Each method
 * opens its own short-lived context from the factory, and editing methods check the "PAYROLL.EDIT"
 * permission before touching data.
 */
using LorveVo.Core.Entities;
using LorveVo.Data;
using LorveVo.Services.Models;
using LorveVo.Shared;
using Microsoft.EntityFrameworkCore;

namespace LorveVo.Services;

public sealed class PayrollService
{
    /// <summary>
    /// Creates a new context for each call and is also handed to the permission guard, so no
    /// context is shared between methods.
    /// </summary>
    private readonly DbContextFactory _dbFactory;
    private readonly AuditService _audit;

    public PayrollService(DbContextFactory dbFactory, AuditService auditService)
    {
        _dbFactory = dbFactory;
        _audit = auditService;
    }

    /// <summary>
    /// Lists active periods, newest start first, filtered by the trimmed search text against period
    /// number, status or payment method.
    /// </summary>
    public async Task<IReadOnlyList<PayrollPeriodListItem>> SearchPeriodsAsync(string? search, CancellationToken ct = default)
    {
        // A null or whitespace-only search becomes an empty term, which skips the filter and
        // returns every active period.
        var term = (search ?? string.Empty).Trim();
        await using var db = _dbFactory.Create();
        var query = db.TechnicianPayrollPeriods.AsNoTracking().Where(x => x.IsActive);
        if (term.Length > 0)
            query = query.Where(x => x.PeriodNumber.Contains(term) || x.Status.Contains(term) || x.PaymentMethod.Contains(term));
        // The *Local fields receive raw UTC values here and are converted in the loop below, after
        // the query has run.
        var rows = await query.OrderByDescending(x => x.StartDateUtc).Select(x => new PayrollPeriodListItem
        {
            Id = x.Id,
            PeriodNumber = x.PeriodNumber,
            StartDateLocal = x.StartDateUtc,
            EndDateLocal = x.EndDateUtc,
            Status = x.Status,
            TechnicianCount = x.Entries.Count(e => e.IsActive),
            TotalBasePay = x.TotalBasePay,
            TotalCommission = x.TotalCommission,
            TotalPay = x.TotalPay,
            PaymentMethod = x.PaymentMethod
        }).ToListAsync(ct);
        foreach (var row in rows)
        {
            // Entidades guardan UTC, pero Kind queda Unspecified al materializar desde la DB.
            row.StartDateLocal = DateTime.SpecifyKind(row.StartDateLocal, DateTimeKind.Utc).ToLocalTime();
            row.EndDateLocal = DateTime.SpecifyKind(row.EndDateLocal, DateTimeKind.Utc).ToLocalTime();
        }
        return rows;
    }

    /// <summary>
    /// Returns the active entries of one period, ordered by technician name, with rates read from
    /// the snapshot columns written at creation rather than the technician's current rates.
    /// </summary>
    public async Task<IReadOnlyList<PayrollEntryListItem>> GetEntriesAsync(int periodId, CancellationToken ct = default)
    {
        await using var db = _dbFactory.Create();
        return await db.TechnicianPayrollEntries.AsNoTracking()
            .Where(x => x.IsActive && x.TechnicianPayrollPeriodId == periodId)
            .OrderBy(x => x.Technician.FullName)
            .Select(x => new PayrollEntryListItem
            {
                Id = x.Id,
                TechnicianId = x.TechnicianId,
                TechnicianCode = x.Technician.Code,
                TechnicianName = x.Technician.FullName,
                Specialty = x.Technician.Specialty,
                CompletedWorkOrders = x.CompletedWorkOrders,
                LaborHours = x.LaborHours,
                LaborSales = x.LaborSales,
                HourlyRate = x.HourlyRateSnapshot,
                CommissionPercent = x.CommissionPercentSnapshot,
                BasePay = x.BasePay,
                CommissionAmount = x.CommissionAmount,
                TotalPay = x.TotalPay
            }).ToListAsync(ct);
    }

    /// <summary>
    /// Computes pay per technician without saving anything, and CreatePeriodAsync builds its
    /// entries from this result.
    /// </summary>
    public async Task<IReadOnlyList<PayrollPreviewItem>> PreviewAsync(DateTime fromLocal, DateTime toLocal, CancellationToken ct = default)
    {
        // Both bounds are whole local days converted to UTC, so any time of day on fromLocal or
        // toLocal is ignored.
        var from = DateTime.SpecifyKind(fromLocal.Date, DateTimeKind.Local).ToUniversalTime();
        // The upper bound is midnight after toLocal and is exclusive, so choosing the 1st to the
        // 15th counts completions until just before the 16th begins locally.
        var to = DateTime.SpecifyKind(toLocal.Date.AddDays(1), DateTimeKind.Local).ToUniversalTime();
        await using var db = _dbFactory.Create();
        var technicians = await db.Technicians.AsNoTracking().Where(t => t.IsActive).OrderBy(t => t.FullName).ToListAsync(ct);
        var result = new List<PayrollPreviewItem>();
        // Each technician's orders are loaded with a separate query inside this loop.
        foreach (var t in technicians)
        {
            // Only labor or service items that are active and not marked "No realizado" count, and
            // their Quantity is treated as hours.
            var orders = await db.WorkOrders.AsNoTracking()
                .Where(w => w.IsActive && w.TechnicianId == t.Id && w.CompletedAtUtc != null
                            && w.CompletedAtUtc >= from && w.CompletedAtUtc < to
                            && (w.Status == "Completada" || w.Status == "Entregada"))
                .Select(w => new
                {
                    w.Id,
                    Items = w.Items.Where(i => i.IsActive && i.Status != "No realizado"
                            && (i.ItemType == "Mano de obra" || i.ItemType == "Servicio"))
                        .Select(i => new { i.Quantity, i.LineTotal })
                        .ToList()
                })
                .ToListAsync(ct);
            // Technicians with no qualifying orders get no row, so the result can be empty even
            // when active technicians exist.
            if (orders.Count == 0) continue;
            var laborHours = orders.Sum(o => o.Items.Sum(i => i.Quantity));
            var laborSales = orders.Sum(o => o.Items.Sum(i => i.LineTotal));
            // Example: 7.5 hours at an HourlyRate of 12.00 gives a base pay of 90.00, rounded to
            // cents using Math.Round's default to-even midpoint rule.
            var basePay = Math.Round(laborHours * t.HourlyRate, 2);
            // CommissionPercent is stored as a whole percentage, so 250.00 in labor sales at 10
            // gives 250 × 0.10 = 25.00.
            var commission = Math.Round(laborSales * (t.CommissionPercent / 100m), 2);
            result.Add(new PayrollPreviewItem
            {
                TechnicianId = t.Id,
                TechnicianName = t.FullName,
                CompletedWorkOrders = orders.Count,
                LaborHours = laborHours,
                LaborSales = laborSales,
                HourlyRate = t.HourlyRate,
                CommissionPercent = t.CommissionPercent,
                BasePay = basePay,
                CommissionAmount = commission
            });
        }
        return result;
    }

    public async Task<OperationResult<int>> CreatePeriodAsync(DateTime fromLocal, DateTime toLocal, string? notes, int userId, CancellationToken ct = default)
    {
        // The permission check runs before the dates are validated or any data is read.
        await ServicePermissionGuard.RequireAsync(_dbFactory, userId, "PAYROLL.EDIT", ct);
        // A range that begins and ends on the same day is accepted, and only a reversed range is
        // rejected.
        if (toLocal.Date < fromLocal.Date)
            return OperationResult<int>.Fail("La fecha final no puede ser menor que la inicial.");

        var from = DateTime.SpecifyKind(fromLocal.Date, DateTimeKind.Local).ToUniversalTime();
        // The stored end is the last tick of toLocal's day, while PreviewAsync uses the next
        // midnight as an exclusive bound, so both cover the same days.
        var toEnd = DateTime.SpecifyKind(toLocal.Date.AddDays(1).AddTicks(-1), DateTimeKind.Local).ToUniversalTime();

        await using var db = _dbFactory.Create();
        // The overlap test is inclusive at both ends and ignores cancelled periods, so a new
        // period may begin on the day after an existing one ends but not on its last day.
        var occupied = await db.TechnicianPayrollPeriods.AnyAsync(p =>
            p.IsActive && p.Status != "Cancelada" && p.StartDateUtc <= toEnd && p.EndDateUtc >= from, ct);
        if (occupied)
            return OperationResult<int>.Fail("Ya existe un período de nómina que se solapa con esas fechas.");

        // The preview runs on its own context, so its figures are read separately from this
        // overlap check.
        var preview = await PreviewAsync(fromLocal, toLocal, ct);
        if (preview.Count == 0)
            return OperationResult<int>.Fail("No hay trabajos completados asignados a técnicos en el período seleccionado.");

        // Period totals are summed from the same preview rows that become the entries, so they
        // agree when saved.
        var period = new TechnicianPayrollPeriod
        {
            PeriodNumber = await GeneratePeriodNumberAsync(db, ct),
            StartDateUtc = from,
            EndDateUtc = toEnd,
            Status = "Borrador",
            Notes = (notes ?? string.Empty).Trim(),
            CreatedByUserId = userId,
            TotalBasePay = preview.Sum(x => x.BasePay),
            TotalCommission = preview.Sum(x => x.CommissionAmount),
            TotalPay = preview.Sum(x => x.TotalPay),
            Entries = preview.Select(x => new TechnicianPayrollEntry
            {
                TechnicianId = x.TechnicianId,
                CompletedWorkOrders = x.CompletedWorkOrders,
                LaborHours = x.LaborHours,
                LaborSales = x.LaborSales,
                HourlyRateSnapshot = x.HourlyRate,
                CommissionPercentSnapshot = x.CommissionPercent,
                BasePay = x.BasePay,
                CommissionAmount = x.CommissionAmount,
                TotalPay = x.TotalPay
            }).ToList()
        };
        // Adding the period also inserts its Entries collection in the same SaveChangesAsync call.
        db.TechnicianPayrollPeriods.Add(period);
        await db.SaveChangesAsync(ct);
        // The audit entry is written after saving so it can use the Id set by SaveChangesAsync.
        await _audit.WriteAsync(userId, "CREATE", "TechnicianPayrollPeriod", period.Id.ToString(), $"{period.PeriodNumber} · {period.TotalPay:C}", ct);
        return OperationResult<int>.Ok(period.Id);
    }

    /// <summary>
    /// Moves a period from "Borrador" to "Aprobada" and records who approved it and when.
    /// </summary>
    public async Task<OperationResult> ApproveAsync(int periodId, int userId, CancellationToken ct = default)
    {
        await ServicePermissionGuard.RequireAsync(_dbFactory, userId, "PAYROLL.EDIT", ct);
        await using var db = _dbFactory.Create();
        var p = await db.TechnicianPayrollPeriods.FirstOrDefaultAsync(x => x.Id == periodId && x.IsActive, ct);
        if (p == null) return OperationResult.Fail("Período no encontrado.");
        // Periods in any other status, including ones already approved or paid, are refused.
        if (p.Status != "Borrador") return OperationResult.Fail("Solo un período en borrador puede aprobarse.");
        p.Status = "Aprobada";
        p.ApprovedAtUtc = DateTime.UtcNow;
        p.ApprovedByUserId = userId;
        p.UpdatedAtUtc = DateTime.UtcNow;
        await db.SaveChangesAsync(ct);
        await _audit.WriteAsync(userId, "APPROVE", "TechnicianPayrollPeriod", p.Id.ToString(), p.PeriodNumber, ct);
        return OperationResult.Ok();
    }

    /// <summary>
    /// Marks an approved period as paid, and for cash payments also records the money leaving the
    /// open cash session.
    /// </summary>
    public async Task<OperationResult> PayAsync(int periodId, string method, int userId, CancellationToken ct = default)
    {
        await ServicePermissionGuard.RequireAsync(_dbFactory, userId, "PAYROLL.EDIT", ct);
        // Any value that is not exactly "Efectivo", "ACH" or "Cheque" after trimming is recorded
        // as "Transferencia".
        var normalized = NormalizeMethod(method);
        await using var db = _dbFactory.Create();
        // The transaction keeps the status change, the cash movement and the session's expected
        // amount together in one commit.
        await using var tx = await db.Database.BeginTransactionAsync(ct);
        var p = await db.TechnicianPayrollPeriods.FirstOrDefaultAsync(x => x.Id == periodId && x.IsActive, ct);
        if (p == null) return OperationResult.Fail("Período no encontrado.");
        if (p.Status != "Aprobada") return OperationResult.Fail("Solo una nómina aprobada puede pagarse.");
        CashSession? session = null;
        // Only cash payments require an open cash session, and other methods leave CashSessionId
        // null.
        if (normalized == "Efectivo")
        {
            session = await db.CashSessions.FirstOrDefaultAsync(x => x.IsActive && x.Status == "Abierta", ct);
            if (session == null) return OperationResult.Fail("Debe abrir la caja antes de pagar una nómina en efectivo.");
        }
        p.Status = "Pagada";
        p.PaymentMethod = normalized;
        p.PaidAtUtc = DateTime.UtcNow;
        p.PaidByUserId = userId;
        p.CashSessionId = session?.Id;
        p.UpdatedAtUtc = DateTime.UtcNow;
        if (session != null)
        {
            db.CashMovements.Add(new CashMovement
            {
                CashSessionId = session.Id,
                MovementType = "Salida",
                Amount = p.TotalPay,
                Category = "Nómina técnicos",
                Reference = p.PeriodNumber,
                Notes = "Pago de nómina de técnicos",
                CreatedByUserId = userId
            });
            // Reduces what the drawer should hold by the full period total, matching the "Salida"
            // movement added above.
            session.ExpectedAmount -= p.TotalPay;
            session.UpdatedAtUtc = DateTime.UtcNow;
        }
        await db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);
        // The audit entry is written only after the commit has succeeded.
        await _audit.WriteAsync(userId, "PAY", "TechnicianPayrollPeriod", p.Id.ToString(), $"{p.PeriodNumber} · {p.TotalPay:C} · {normalized}", ct);
        return OperationResult.Ok();
    }

    /// <summary>
    /// Counts drafts and approved periods, sums the pay still owed, and sums what has been paid in
    /// the current UTC calendar month.
    /// </summary>
    public async Task<PayrollSummary> GetSummaryAsync(CancellationToken ct = default)
    {
        await using var db = _dbFactory.Create();
        var today = DateTime.UtcNow.Date;
        // Steps back to the first of the month: on the 17th, AddDays(1 - 17) moves back 16 days to
        // the 1st.
        var month = today.AddDays(1 - DateTime.UtcNow.Day);
        var next = month.AddMonths(1);
        return new PayrollSummary
        {
            DraftPeriods = await db.TechnicianPayrollPeriods.CountAsync(x => x.IsActive && x.Status == "Borrador", ct),
            ApprovedPeriods = await db.TechnicianPayrollPeriods.CountAsync(x => x.IsActive && x.Status == "Aprobada", ct),
            PendingToPay = await db.TechnicianPayrollPeriods.Where(x => x.IsActive && x.Status == "Aprobada").SumAsync(x => (decimal?)x.TotalPay, ct) ?? 0m,
            PaidThisMonth = await db.TechnicianPayrollPeriods.Where(x => x.IsActive && x.Status == "Pagada" && x.PaidAtUtc >= month && x.PaidAtUtc < next).SumAsync(x => (decimal?)x.TotalPay, ct) ?? 0m
        };
    }

    /// <summary>
    /// Matching is case-sensitive, so "efectivo" in lowercase, null and empty input all become
    /// "Transferencia".
    /// </summary>
    private static string NormalizeMethod(string? value) => (value?.Trim()) switch
    {
        "Efectivo" => "Efectivo",
        "ACH" => "ACH",
        "Cheque" => "Cheque",
        _ => "Transferencia"
    };

    /// <summary>
    /// Period numbers come from the shared document number generator using the "NOM" series.
    /// </summary>
    private static Task<string> GeneratePeriodNumberAsync(LorveVoDbContext db, CancellationToken ct)
        => DocumentNumberGenerator.NextAsync(db, "NOM", ct);
}
