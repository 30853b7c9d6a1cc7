/*
 * Builds and serves per-user in-app notifications for workshop operations. RefreshAsync scans
 * appointments, maintenance reminders and plans, inventory, supplier payables, follow-ups,
 * warranties, technician payroll and client authorizations. It turns each matching row into a
 * Candidate with a key of prefix plus id, such as "STK:42", and reconciles those against the
 * user's stored SystemNotification rows in one save. GetActiveAsync and GetSummaryAsync read only
 * the stored rows, so they show the state as of the last refresh. MarkReadAsync, MarkAllReadAsync
 * and DismissAsync change the read and dismissed flags after a permission check, and a dismissal
 * outlasts later refreshes.
 */
using Microsoft.EntityFrameworkCore;
using LorveVo.Core.Entities;
using LorveVo.Data;
using LorveVo.Services.Models;
using LorveVo.Shared;

namespace LorveVo.Services;

public sealed class NotificationService
{
    /// <summary>
    /// Each method creates and disposes its own context from this factory, so no tracked entities
    /// are shared between calls.
    /// </summary>
    private readonly DbContextFactory _dbFactory;
    /// <summary>
    /// Used only by MarkAllReadAsync to record the bulk read.
    /// </summary>
    private readonly AuditService _auditService;

    public NotificationService(DbContextFactory dbFactory, AuditService audit)
    {
        _dbFactory = dbFactory;
        _auditService = audit;
    }

    /// <summary>
    /// The same now is used for every window, every overdue test and every timestamp, so one
    /// refresh judges all sources against a single instant. The queries and the final save share
    /// one context.
    /// </summary>
    public async Task RefreshAsync(int userId, CancellationToken ct = default)
    {
        // The queries compare this with the stored UtcNow-based fields; a stored value in another
        // zone would shift every window below.
        var now = DateTime.UtcNow;
        var candidates = new List<Candidate>();

        await using (var db = _dbFactory.Create())
        {
            // Agenda: citas activas con menos de 24 horas.
            var appointments = await db.Appointments.AsNoTracking()
                .Where(x => x.IsActive && (x.Status == "Programada" || x.Status == "Confirmada") && x.ScheduledAtUtc >= now && x.ScheduledAtUtc <= now.AddHours(24))
                .Select(x => new { x.Id, x.ScheduledAtUtc, x.ServiceType, Customer = x.Customer.FirstName + " " + x.Customer.LastName, Plate = x.Vehicle != null ? x.Vehicle.LicensePlate : "" })
                .ToListAsync(ct);
            // Only appointments from now to now plus 24 hours are kept, so ones already past are
            // excluded and never reach the list.
            foreach (var a in appointments)
                candidates.Add(new Candidate($"APT:{a.Id}", "Agenda", "Info", "Cita próxima", $"{a.Customer} · {a.Plate} · {a.ServiceType}", nameof(Appointment), a.Id, a.ScheduledAtUtc));

            // Mantenimiento: recordatorios abiertos vencidos o próximos a 14 días o 500 km.
            var reminders = await db.MaintenanceReminders.AsNoTracking()
                .Where(x => x.IsActive && x.Status != "Completado" && ((x.DueDateUtc != null && x.DueDateUtc <= now.AddDays(14)) || (x.DueMileage != null && x.Vehicle.Mileage != null && x.DueMileage <= x.Vehicle.Mileage + 500)))
                .Select(x => new { x.Id, x.Description, x.DueDateUtc, x.DueMileage, Plate = x.Vehicle.LicensePlate, Vehicle = x.Vehicle.Make + " " + x.Vehicle.Model, x.Vehicle.Mileage })
                .ToListAsync(ct);
            // A reminder is selected up to 14 days or 500 km early. For example, DueMileage 10,200
            // on a vehicle at 9,800 km passes, since 10,200 <= 10,300.
            foreach (var r in reminders)
            {
                // && binds tighter than ||, so either the date is past or the due mileage is
                // reached. In the example, 10,200 <= 9,800 is false, so the reminder is
                // "Advertencia" rather than "Crítica".
                var overdue = r.DueDateUtc is { } d && d < now || r.DueMileage is { } m && r.Mileage is { } km && m <= km;
                candidates.Add(new Candidate($"MNT:{r.Id}", "Mantenimiento", overdue ? "Crítica" : "Advertencia", overdue ? "Mantenimiento vencido" : "Mantenimiento próximo", $"{r.Plate} · {r.Vehicle} · {r.Description}", nameof(MaintenanceReminder), r.Id, r.DueDateUtc));
            }

            // Mantenimiento: planes de mantenimiento por kilometraje o fecha cumplidos o próximos.
            var planDue = await db.VehicleMaintenancePlans.AsNoTracking()
                .Where(x => x.IsActive && x.Status == "Activo" && ((x.NextDueDateUtc != null && x.NextDueDateUtc <= now.AddDays(30)) || (x.NextDueMileage != null && x.Vehicle.Mileage != null && x.NextDueMileage <= x.Vehicle.Mileage + 500)))
                .Select(x => new { x.Id, x.NextDueDateUtc, x.NextDueMileage, Plate = x.Vehicle.LicensePlate, Vehicle = x.Vehicle.Make + " " + x.Vehicle.Model, Plan = x.MaintenancePlan.Name, x.Vehicle.Mileage })
                .ToListAsync(ct);
            // Plans use a wider 30-day date window but the same 500 km margin as reminders, and
            // the same rule for choosing critical or warning.
            foreach (var p in planDue)
            {
                // The plan counts as overdue if either its due date is before now or the vehicle's
                // mileage has reached NextDueMileage.
                var overdue = p.NextDueDateUtc is { } dueOn && dueOn < now ||
                    p.NextDueMileage is { } dueKm && p.Mileage is { } currentKm && dueKm <= currentKm;
                candidates.Add(new Candidate(
                    $"MPLAN:{p.Id}",
                    "Mantenimiento",
                    overdue ? "Crítica" : "Advertencia",
                    overdue ? "Plan de mantenimiento vencido" : "Plan de mantenimiento próximo",
                    $"{p.Plate} · {p.Vehicle} · {p.Plan}",
                    nameof(VehicleMaintenancePlan),
                    p.Id,
                    p.NextDueDateUtc));
            }

            // Inventario: productos agotados o bajo mínimo.
            var stock = await db.InventoryItems.AsNoTracking()
                .Where(x => x.IsActive && x.StockQuantity <= x.MinimumStock)
                .Select(x => new { x.Id, x.Sku, x.Name, x.StockQuantity, x.MinimumStock })
                .ToListAsync(ct);
            // Stock at or below zero is critical and anything up to the minimum is a warning. For
            // example, 0 of minimum 5 gives "Producto agotado", while 3 of minimum 5 gives "Stock
            // bajo". The candidate carries no due date.
            foreach (var s in stock)
                candidates.Add(new Candidate($"STK:{s.Id}", "Inventario", s.StockQuantity <= 0 ? "Crítica" : "Advertencia", s.StockQuantity <= 0 ? "Producto agotado" : "Stock bajo", $"{s.Sku} · {s.Name} · Stock {s.StockQuantity:0.##} / mínimo {s.MinimumStock:0.##}", nameof(InventoryItem), s.Id, null));

            // Finanzas: cuentas por pagar vencidas o que vencen en 7 días o menos.
            var payables = await db.SupplierPayables.AsNoTracking()
                .Where(x => x.IsActive && x.BalanceDue > 0 && x.DueAtUtc <= now.AddDays(7))
                .Select(x => new { x.Id, x.PayableNumber, x.DueAtUtc, x.BalanceDue, Supplier = x.Supplier.CompanyName })
                .ToListAsync(ct);
            // Payables with a positive balance due within 7 days are selected, including every one
            // already past due.
            foreach (var p in payables)
            {
                // Only calendar dates are compared. A payable due at 08:00 today is still
                // "próxima" at 15:00 today and becomes "vencida" from tomorrow.
                var overdue = p.DueAtUtc.Date < now.Date;
                candidates.Add(new Candidate(
                    $"CXP:{p.Id}",
                    "Finanzas",
                    overdue ? "Crítica" : "Advertencia",
                    overdue ? "Cuenta por pagar vencida" : "Cuenta por pagar próxima",
                    $"{p.PayableNumber} · {p.Supplier} · Balance {p.BalanceDue:C}",
                    nameof(SupplierPayable),
                    p.Id,
                    p.DueAtUtc));
            }

            // Posventa: recordatorios de seguimiento pendientes o debidos.
            var followUps = await db.ServiceFollowUps.AsNoTracking()
                .Where(x => x.IsActive && x.Status == "Pendiente" && x.ScheduledAtUtc <= now.AddDays(1))
                .Select(x => new { x.Id, x.FollowUpNumber, x.ScheduledAtUtc, Plate = x.Vehicle.LicensePlate, Customer = x.Vehicle.Customer.FirstName + " " + x.Vehicle.Customer.LastName })
                .ToListAsync(ct);
            // Pending follow-ups up to one day ahead are included. One scheduled before now is
            // raised to "Advertencia"; otherwise it stays "Info".
            foreach (var f in followUps)
                candidates.Add(new Candidate($"FUP:{f.Id}", "Posventa", f.ScheduledAtUtc < now ? "Advertencia" : "Info", "Seguimiento post-servicio", $"{f.Customer} · {f.Plate} · {f.FollowUpNumber}", nameof(ServiceFollowUp), f.Id, f.ScheduledAtUtc));

            // Garantías: próximas a vencer en 30 días.
            var warranties = await db.Warranties.AsNoTracking()
                .Where(x => x.IsActive && x.Status == "Activa" && x.EndDateUtc != null && x.EndDateUtc <= now.AddDays(30) && x.EndDateUtc >= now)
                .Select(x => new { x.Id, x.WarrantyNumber, x.EndDateUtc, Plate = x.Vehicle.LicensePlate })
                .ToListAsync(ct);
            // The window is bounded on both sides, so a warranty that has already ended drops out
            // and its notification is deactivated as stale.
            foreach (var w in warranties)
                candidates.Add(new Candidate($"WAR:{w.Id}", "Garantías", "Info", "Garantía próxima a vencer", $"{w.WarrantyNumber} · {w.Plate}", nameof(Warranty), w.Id, w.EndDateUtc));

            // Nómina técnica: período aprobado pendiente de pago efectivo.
            var payrollPeriods = await db.TechnicianPayrollPeriods.AsNoTracking()
                .Where(x => x.IsActive && x.Status == "Aprobada" && x.PaidAtUtc == null)
                .Select(x => new { x.Id, x.PeriodNumber, x.TotalPay })
                .ToListAsync(ct);
            // An approved period shows until PaidAtUtc is set; the candidate has no due date, so
            // it sorts after dated items of the same severity.
            foreach (var p in payrollPeriods)
                candidates.Add(new Candidate($"PAY:{p.Id}", "Nómina", "Advertencia", "Nómina aprobada pendiente de pago", $"{p.PeriodNumber} · Total {p.TotalPay:C}", nameof(TechnicianPayrollPeriod), p.Id, null));

            // Clientes: autorizaciones por vencer.
            var authorizations = await db.ServiceAuthorizations.AsNoTracking()
                .Where(x => x.IsActive && x.Status == "Pendiente" && x.ExpiresAtUtc != null && x.ExpiresAtUtc <= now.AddDays(2))
                .Select(x => new { x.Id, x.AuthorizationNumber, x.ExpiresAtUtc, Quote = x.Quote.QuoteNumber, Customer = x.Customer.FirstName + " " + x.Customer.LastName })
                .ToListAsync(ct);
            // Pending authorizations expiring within 2 days are kept, including ones that expired
            // earlier and are still pending.
            foreach (var a in authorizations)
                candidates.Add(new Candidate($"AUT:{a.Id}", "Clientes", "Advertencia", "Autorización de cliente por vencer", $"{a.AuthorizationNumber} · {a.Quote} · {a.Customer}", nameof(ServiceAuthorization), a.Id, a.ExpiresAtUtc));

            // Desactivar notificaciones que ya no aplican (autorización firmada, pagado, etc.)
            var existing = await db.SystemNotifications.Where(x => x.TargetUserId == userId).ToListAsync(ct);
            // The set lets the stale check below run one lookup per stored notification, and it
            // ignores case when matching keys.
            var activeKeys = candidates.Select(x => x.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Only rows still active are deactivated; rows whose source no longer qualifies, for
            // example a paid payable, fall out here.
            var staleNotifications = existing
                .Where(x => x.IsActive && !activeKeys.Contains(x.NotificationKey));
            foreach (var stale in staleNotifications)
            {
                stale.IsActive = false;
                stale.UpdatedAtUtc = now;
            }

            // Upsert seguro: no reabre avisos descartados por el usuario.
            foreach (var c in candidates)
            {
                // Inactive and dismissed rows are also in existing, so a key that returns reuses
                // its old row instead of inserting a duplicate.
                var item = existing.FirstOrDefault(x => x.NotificationKey == c.Key);
                // A key seen for the first time becomes a new row, unread and not dismissed by
                // default, stamped with GeneratedAtUtc.
                if (item is null)
                {
                    db.SystemNotifications.Add(new SystemNotification { NotificationKey = c.Key, TargetUserId = userId, Category = c.Category, Severity = c.Severity, Title = c.Title, Message = c.Message, SourceType = c.SourceType, SourceId = c.SourceId, DueAtUtc = c.DueAtUtc, GeneratedAtUtc = now });
                }
                else if (!item.IsDismissed)
                {
                    // The text and severity are overwritten each refresh, so a warning that turns
                    // overdue is upgraded in place. IsRead is not reset, so an already-read notice
                    // stays read.
                    item.Category = c.Category; item.Severity = c.Severity; item.Title = c.Title; item.Message = c.Message; item.SourceType = c.SourceType; item.SourceId = c.SourceId; item.DueAtUtc = c.DueAtUtc;
                    // This reactivates a row the stale pass turned off earlier, when its source
                    // qualifies again. Dismissed rows skip this branch and stay inactive.
                    item.IsActive = true;
                    item.UpdatedAtUtc = now;
                }
            }
            // Deactivations, inserts and updates are written together in this single call.
            await db.SaveChangesAsync(ct);
        }
    }

    /// <summary>
    /// Returns the stored, non-dismissed active notifications of one user, optionally filtered by a
    /// trimmed search term.
    /// </summary>
    public async Task<IReadOnlyList<NotificationListItem>> GetActiveAsync(int userId, string? search = null, CancellationToken ct = default)
    {
        await using var db = _dbFactory.Create();
        var term = (search ?? "").Trim();
        var q = db.SystemNotifications.AsNoTracking().Where(x => x.IsActive && !x.IsDismissed && x.TargetUserId == userId);
        // A blank or whitespace-only search applies no filter; otherwise the term may match title,
        // message, category or severity.
        if (term.Length > 0) q = q.Where(x => x.Title.Contains(term) || x.Message.Contains(term) || x.Category.Contains(term) || x.Severity.Contains(term));
        // Unread rows come first because false sorts before true. Within each group, "Crítica"
        // ranks 0, "Advertencia" 1 and any other severity 2. Rows without a due date use
        // DateTime.MaxValue and so come last.
        var rows = await q.OrderBy(x => x.IsRead).ThenBy(x => x.Severity == "Crítica" ? 0 : x.Severity == "Advertencia" ? 1 : 2).ThenBy(x => x.DueAtUtc ?? DateTime.MaxValue)
            .Select(x => new NotificationListItem(x.Id, x.Category, x.Severity, x.Title, x.Message, x.SourceType, x.DueAtUtc, x.IsRead, x.GeneratedAtUtc)).ToListAsync(ct);
        // The projection puts the stored UTC values into DueLocal and GeneratedLocal; here they
        // are marked as UTC and converted to the machine's local time, and a null due date stays
        // null.
        return rows.Select(x => x with { DueLocal = x.DueLocal.HasValue ? DateTime.SpecifyKind(x.DueLocal.Value, DateTimeKind.Utc).ToLocalTime() : null, GeneratedLocal = DateTime.SpecifyKind(x.GeneratedLocal, DateTimeKind.Utc).ToLocalTime() }).ToList();
    }

    /// <summary>
    /// Counts only unread, active, non-dismissed rows. The total includes every severity, while the
    /// other three counts cover only the three named ones. Each count is a separate query.
    /// </summary>
    public async Task<NotificationSummary> GetSummaryAsync(int userId, CancellationToken ct = default)
    {
        await using var db = _dbFactory.Create();
        var q = db.SystemNotifications.AsNoTracking().Where(x => x.IsActive && !x.IsDismissed && x.TargetUserId == userId && !x.IsRead);
        return new NotificationSummary(await q.CountAsync(ct), await q.CountAsync(x => x.Severity == "Crítica", ct), await q.CountAsync(x => x.Severity == "Advertencia", ct), await q.CountAsync(x => x.Severity == "Info", ct));
    }

    public async Task<OperationResult> MarkReadAsync(int id, int userId, CancellationToken ct = default)
    {
        // The permission check runs before any change, and the lookup is limited to the caller's
        // own rows.
        await ServicePermissionGuard.RequireAsync(_dbFactory, userId, "NOTIFICATIONS.VIEW", ct);
        await using var db = _dbFactory.Create();
        var entity = await db.SystemNotifications.FirstOrDefaultAsync(n => n.Id == id && n.TargetUserId == userId, ct);
        // An id that is missing or belongs to another user gives the same failure message.
        if (entity is null) return OperationResult.Fail("Notificación no encontrada.");
        // Active and dismissed state are not checked, so any row of the caller can be marked read.
        entity.IsRead = true; entity.ReadAtUtc = DateTime.UtcNow; entity.UpdatedAtUtc = DateTime.UtcNow;
        await db.SaveChangesAsync(ct); return OperationResult.Ok();
    }


    public async Task<OperationResult> MarkAllReadAsync(int userId, CancellationToken ct = default)
    {
        await ServicePermissionGuard.RequireAsync(_dbFactory, userId, "NOTIFICATIONS.VIEW", ct);
        await using var db = _dbFactory.Create();
        // Only the rows the caller can see as unread are changed, so the audit count equals the
        // unread total at the time of the call.
        var entities = await db.SystemNotifications.Where(x => x.TargetUserId == userId && x.IsActive && !x.IsDismissed && !x.IsRead).ToListAsync(ct);
        foreach (var entity in entities) { entity.IsRead = true; entity.ReadAtUtc = DateTime.UtcNow; entity.UpdatedAtUtc = DateTime.UtcNow; }
        await db.SaveChangesAsync(ct);
        // The audit entry is written after the save and is given default instead of ct, so ct does
        // not cancel it.
        await _auditService.WriteAsync(userId, "READ_ALL", nameof(SystemNotification), null, $"{entities.Count} notificaciones", default);
        return OperationResult.Ok();
    }
    public async Task<OperationResult> DismissAsync(int id, int userId, CancellationToken ct = default)
    {
        // Dismissing requires the edit permission, unlike marking as read.
        await ServicePermissionGuard.RequireAsync(_dbFactory, userId, "NOTIFICATIONS.EDIT", ct);
        await using var db = _dbFactory.Create();
        var entity = await db.SystemNotifications.FirstOrDefaultAsync(n => n.Id == id && n.TargetUserId == userId, ct);
        if (entity is null) return OperationResult.Fail("Notificación no encontrada.");
        // IsDismissed is what stops RefreshAsync from reactivating or overwriting this row, since
        // it only updates rows that are not dismissed.
        entity.IsDismissed = true; entity.DismissedAtUtc = DateTime.UtcNow; entity.IsActive = false; entity.UpdatedAtUtc = DateTime.UtcNow;
        await db.SaveChangesAsync(ct); return OperationResult.Ok();
    }

    /// <summary>
    /// The key is prefix plus id, such as "MNT:7". It must stay stable across refreshes because
    /// reconciliation matches stored rows by it alone.
    /// </summary>
    private sealed record Candidate(string Key, string Category, string Severity, string Title, string Message, string SourceType, int? SourceId, DateTime? DueAtUtc);
}
