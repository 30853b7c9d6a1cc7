/*
 * Serves a workshop agenda. It searches appointments and active maintenance reminders, lists
 * active customers and vehicles for selection, and creates or updates appointments and reminders.
 * Each method creates its own database context from the factory and disposes it when done. Read
 * methods use no-tracking queries and project the results into list models. Write methods check
 * the permission for the given user id, validate the input, save, and write an audit entry only
 * after the save succeeds. Times are stored in UTC and converted to local time for display.
 */
using LorveVo.Core.Entities;
using LorveVo.Data;
using LorveVo.Services.Models;
using LorveVo.Shared;
using Microsoft.EntityFrameworkCore;

namespace LorveVo.Services;

public sealed class AgendaService
{
    /// <summary>
    /// Used only to create a new context in each call, so no context is shared between calls.
    /// </summary>
    private readonly DbContextFactory _factory;
    private readonly AuditService _audit;

    public AgendaService(DbContextFactory factory, AuditService audit)
    {
        _factory = factory;
        _audit = audit;
    }

    public async Task<List<AppointmentListItem>> SearchAppointmentsAsync(string? term, DateTime? day = null)
    {
        await using var db = _factory.Create();
        var q = db.Appointments.AsNoTracking().Include(x => x.Customer).Include(x => x.Vehicle).AsQueryable();
        if (day is not null)
        {
            // The local midnight of the chosen day is converted to UTC, so the filter covers the
            // local calendar day. For example, at UTC-6, day 5 runs from 06:00 UTC on day 5 to
            // 06:00 UTC on day 6.
            var from = day.Value.Date.ToUniversalTime();
            var to = day.Value.Date.AddDays(1).ToUniversalTime();
            q = q.Where(x => x.ScheduledAtUtc >= from && x.ScheduledAtUtc < to);
        }
        if (!string.IsNullOrWhiteSpace(term))
        {
            var t = term.Trim();
            // Matches if the trimmed term appears in any customer or appointment text field.
            // Vehicle fields are tested only when a vehicle is linked.
            q = q.Where(x => x.Customer.FirstName.Contains(t) || x.Customer.LastName.Contains(t) ||
                             x.ServiceType.Contains(t) || x.Reason.Contains(t) ||
                             (x.Vehicle != null && (x.Vehicle.LicensePlate.Contains(t) || x.Vehicle.Make.Contains(t) || x.Vehicle.Model.Contains(t))));
        }
        // Appointments without a vehicle get empty strings for the vehicle description and plate
        // rather than null.
        return await q.OrderBy(x => x.ScheduledAtUtc).Select(x => new AppointmentListItem(x.Id, x.ScheduledAtUtc.ToLocalTime(), x.DurationMinutes,
            x.Customer.FirstName + " " + x.Customer.LastName, x.Vehicle == null ? "" : x.Vehicle.Make + " " + x.Vehicle.Model, x.Vehicle == null ? "" : x.Vehicle.LicensePlate, x.ServiceType, x.Reason, x.Status, x.Notes)).ToListAsync();
    }

    public async Task<List<ReminderListItem>> SearchRemindersAsync(string? term)
    {
        await using var db = _factory.Create();
        // Only active reminders are listed. Customer is loaded through Vehicle because the result
        // shows the owner's name.
        var q = db.MaintenanceReminders.AsNoTracking().Include(x => x.Vehicle).ThenInclude(v => v.Customer).Where(x => x.IsActive).AsQueryable();
        if (!string.IsNullOrWhiteSpace(term))
        {
            var t = term.Trim();
            q = q.Where(x => x.Vehicle.LicensePlate.Contains(t) || x.Vehicle.Make.Contains(t) || x.Vehicle.Model.Contains(t) ||
                             x.Vehicle.Customer.FirstName.Contains(t) || x.Vehicle.Customer.LastName.Contains(t) || x.Description.Contains(t));
        }
        // Results are loaded into memory first because the status labels below are computed
        // against the current UTC date.
        var list = await q.OrderBy(x => x.DueDateUtc).ToListAsync();
        var now = DateTime.UtcNow.Date;
        return list.Select(x =>
        {
            // Because && binds tighter than ||, a reminder is overdue if its due date is today or
            // earlier, or if the vehicle's mileage has reached the due mileage. For example, a due
            // mileage of 50000 with a vehicle at 50200 is overdue even without a date.
            var vencido = x.DueDateUtc.HasValue && x.DueDateUtc.Value.Date <= now || (x.DueMileage.HasValue && x.Vehicle.Mileage.HasValue && x.Vehicle.Mileage.Value >= x.DueMileage.Value);
            // Any due date within the next 14 days counts as upcoming. Mileage plays no part in
            // this check.
            var proximo = x.DueDateUtc.HasValue && x.DueDateUtc.Value.Date <= now.AddDays(14);
            // Overdue takes priority over upcoming, and the label falls back to scheduled.
            var estado = vencido ? "Vencido" : proximo ? "Próximo" : "Programado";
            return new ReminderListItem(x.Id, x.Vehicle.Make + " " + x.Vehicle.Model, x.Vehicle.LicensePlate, x.Vehicle.Customer.FirstName + " " + x.Vehicle.Customer.LastName, x.ReminderType, x.Description, x.DueDateUtc?.ToLocalTime(), x.DueMileage, x.Vehicle.Mileage, x.Status, estado);
        }).ToList();
    }

    public async Task<List<AgendaCustomerOption>> GetCustomersAsync()
    {
        await using var db = _factory.Create();
        return await db.Customers.AsNoTracking().Where(x => x.IsActive).OrderBy(x => x.FirstName).ThenBy(x => x.LastName).Select(x => new AgendaCustomerOption(x.Id, x.FirstName + " " + x.LastName)).ToListAsync();
    }

    public async Task<List<AgendaVehicleOption>> GetVehiclesAsync()
    {
        await using var db = _factory.Create();
        return await db.Vehicles.AsNoTracking().Include(x => x.Customer).Where(x => x.IsActive).OrderBy(x => x.LicensePlate).Select(x => new AgendaVehicleOption(x.Id, x.CustomerId, x.Make + " " + x.Model, x.LicensePlate, x.Customer.FirstName + " " + x.Customer.LastName, x.Mileage)).ToListAsync();
    }

    public async Task<OperationResult> CreateAppointmentAsync(int customerId, int? vehicleId, DateTime scheduledLocal, int duration, string serviceType, string reason, string notes, int userId)
    {
        await ServicePermissionGuard.RequireAsync(_factory, userId, "AGENDA.EDIT");
        // Allows a 5-minute grace period in local time, so a slot picked moments ago is still
        // accepted.
        if (scheduledLocal < DateTime.Now.AddMinutes(-5)) return OperationResult.Fail("La cita no puede programarse en el pasado.");
        // The inclusive range is 15 to 720 minutes.
        if (duration < 15 || duration > 720) return OperationResult.Fail("La duración debe estar entre 15 y 720 minutos.");
        if (string.IsNullOrWhiteSpace(serviceType) || string.IsNullOrWhiteSpace(reason)) return OperationResult.Fail("Servicio y motivo son obligatorios.");
        await using var db = _factory.Create();
        if (!await db.Customers.AnyAsync(x => x.Id == customerId && x.IsActive)) return OperationResult.Fail("Cliente no válido.");
        // The vehicle is optional, but when given it must be active and belong to the chosen
        // customer.
        if (vehicleId.HasValue && !await db.Vehicles.AnyAsync(x => x.Id == vehicleId && x.CustomerId == customerId && x.IsActive)) return OperationResult.Fail("El vehículo no pertenece al cliente seleccionado.");
        var start = scheduledLocal.ToUniversalTime();
        var end = start.AddMinutes(duration);
        // Any non-cancelled appointment, for any customer, blocks the slot if the two intervals
        // overlap. Touching intervals are allowed: an existing 10:00 booking of 60 minutes ends at
        // 11:00, which is not after a new 11:00 start.
        if (await db.Appointments.AnyAsync(x => x.Status != "Cancelada" && x.ScheduledAtUtc < end && x.ScheduledAtUtc.AddMinutes(x.DurationMinutes) > start)) return OperationResult.Fail("Ya existe otra cita en ese horario. Ajuste la hora o duración.");
        var entity = new Appointment { CustomerId = customerId, VehicleId = vehicleId, ScheduledAtUtc = start, DurationMinutes = duration, ServiceType = serviceType.Trim(), Reason = reason.Trim(), Notes = notes?.Trim() ?? "", CreatedByUserId = userId };
        db.Appointments.Add(entity);
        await db.SaveChangesAsync();
        // entity.Id holds the generated key only after SaveChangesAsync has run.
        await _audit.WriteAsync(userId, "CREATE", nameof(Appointment), entity.Id.ToString());
        return OperationResult.Ok();
    }

    public async Task<OperationResult> ChangeAppointmentStatusAsync(int id, string status, int userId)
    {
        await ServicePermissionGuard.RequireAsync(_factory, userId, "AGENDA.EDIT");
        // The status must exactly match one of these six labels.
        if (!new[] { "Programada", "Confirmada", "En taller", "Completada", "No asistió", "Cancelada" }.Contains(status)) return OperationResult.Fail("Estado no válido.");
        await using var db = _factory.Create();
        // FindAsync returns a tracked entity, so the assignments below are saved by
        // SaveChangesAsync.
        var item = await db.Appointments.FindAsync(id);
        if (item is null) return OperationResult.Fail("Cita no encontrada.");
        item.Status = status;
        item.UpdatedAtUtc = DateTime.UtcNow;
        await db.SaveChangesAsync();
        await _audit.WriteAsync(userId, "STATUS", nameof(Appointment), id.ToString(), status);
        return OperationResult.Ok();
    }

    public async Task<int> SyncMaintenanceRemindersAsync(int userId)
    {
        await ServicePermissionGuard.RequireAsync(_factory, userId, "REMINDERS.EDIT");
        await using var db = _factory.Create();
        // Only records that define a next service date or mileage can produce a reminder.
        var records = await db.MaintenanceRecords.AsNoTracking().Where(x => x.IsActive && (x.NextServiceDateUtc != null || x.NextServiceMileage != null)).ToListAsync();
        var created = 0;
        foreach (var record in records)
        {
            // Runs one query per record and skips any record that already has an active reminder.
            // Repeated syncs therefore do not create duplicates.
            var exists = await db.MaintenanceReminders.AnyAsync(x => x.MaintenanceRecordId == record.Id && x.IsActive);
            if (exists) continue;
            db.MaintenanceReminders.Add(new MaintenanceReminder { VehicleId = record.VehicleId, MaintenanceRecordId = record.Id, ReminderType = record.ServiceType, Description = string.IsNullOrWhiteSpace(record.Description) ? "Próximo mantenimiento recomendado" : record.Description, DueDateUtc = record.NextServiceDateUtc, DueMileage = record.NextServiceMileage, CreatedByUserId = userId });
            created++;
        }
        // Nothing is saved or audited when no reminder was added. The caller still receives the
        // count, which can be zero.
        if (created > 0)
        {
            await db.SaveChangesAsync();
            await _audit.WriteAsync(userId, "SYNC", nameof(MaintenanceReminder), null, $"{created} recordatorio(s) creado(s)");
        }
        return created;
    }

    public async Task<OperationResult> CompleteReminderAsync(int id, int userId)
    {
        await ServicePermissionGuard.RequireAsync(_factory, userId, "REMINDERS.EDIT");
        await using var db = _factory.Create();
        var item = await db.MaintenanceReminders.FindAsync(id);
        if (item is null) return OperationResult.Fail("Recordatorio no encontrado.");
        // IsActive is left unchanged, so a completed reminder still passes the active filters in
        // the search and in the sync duplicate check.
        item.Status = "Completado";
        item.CompletedAtUtc = DateTime.UtcNow;
        item.UpdatedAtUtc = DateTime.UtcNow;
        await db.SaveChangesAsync();
        await _audit.WriteAsync(userId, "COMPLETE", nameof(MaintenanceReminder), id.ToString());
        return OperationResult.Ok();
    }
}
