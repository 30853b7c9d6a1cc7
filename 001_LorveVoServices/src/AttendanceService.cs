/*
 * Records technicians' working shifts and reports on them. Clock-in and clock-out stamp the
 * current UTC time. Manual entries and every date range arrive in local time and pass through
 * Range or ToUtc before querying, and results are turned back into local time with ToLocal. Hours
 * computes worked time the same way for lists, summaries and productivity, and it measures a
 * still-open shift up to the current moment. Only the writing methods check ATTENDANCE.EDIT.
 * Deleting sets IsActive to false, and every shift query filters on IsActive.
 */
using LorveVo.Core.Entities;
using LorveVo.Data;
using LorveVo.Services.Models;
using LorveVo.Shared;
using Microsoft.EntityFrameworkCore;

namespace LorveVo.Services;

public sealed class AttendanceService
{
    /// <summary>
    /// Upper bound, in minutes, for a break. ClockOutAsync and SaveManualAsync both check it, and
    /// their error text repeats the number.
    /// </summary>
    private const int MaxBreakMinutes = 720;
    private readonly DbContextFactory _dbFactory;
    private readonly AuditService _auditService;

    public AttendanceService(DbContextFactory dbFactory, AuditService auditService)
    {
        _dbFactory = dbFactory;
        _auditService = auditService;
    }

    /// <summary>
    /// Loads the active technicians and all open shifts in two queries and pairs them in memory. A
    /// technician with more than one open shift shows whichever one FirstOrDefault meets first.
    /// </summary>
    public async Task<IReadOnlyList<AttendanceTechnicianStatus>> GetTechnicianStatusAsync(CancellationToken cancellationToken = default)
    {
        await using var db = _dbFactory.Create();
        var technicians = await db.Technicians.AsNoTracking()
            .Where(x => x.IsActive)
            .OrderBy(x => x.FullName)
            .Select(x => new { x.Id, x.FullName })
            .ToListAsync(cancellationToken);
        // Open shifts of every technician are loaded, including inactive ones. Those simply find
        // no match below.
        var open = await db.TechnicianAttendances.AsNoTracking()
            .Where(a => a.IsActive && a.ClockOutUtc == null)
            .Select(a => new { a.Id, a.TechnicianId, a.ClockInUtc })
            .ToListAsync(cancellationToken);

        return technicians.Select(x =>
        {
            var shift = open.FirstOrDefault(a => a.TechnicianId == x.Id);
            return new AttendanceTechnicianStatus(
                x.Id,
                x.FullName,
                shift is null ? "Fuera de turno" : "En turno",
                shift is null ? null : ToLocal(shift.ClockInUtc),
                shift?.Id);
        }).ToList();
    }

    /// <summary>Shifts whose clock-in falls on the local days from..to, newest first.</summary>
    public async Task<IReadOnlyList<AttendanceRecordListItem>> SearchAsync(DateTime from, DateTime to, string? search, CancellationToken cancellationToken = default)
    {
        // Range makes the upper day inclusive. When from and to are the same day, the bounds run
        // from that local midnight to the next one, expressed in UTC.
        var (fromUtc, toUtc) = Range(from, to);
        await using var db = _dbFactory.Create();
        var query = db.TechnicianAttendances.AsNoTracking()
            .Where(x => x.IsActive && x.ClockInUtc >= fromUtc && x.ClockInUtc < toUtc);
        var term = (search ?? string.Empty).Trim();
        // The term matches a substring of the technician's name or code, or of the notes.
        if (term.Length > 0)
            query = query.Where(x => x.Technician.FullName.Contains(term) || x.Technician.Code.Contains(term) || x.Notes.Contains(term));

        var rows = await query.OrderByDescending(x => x.ClockInUtc)
            .Select(x => new { x.Id, x.TechnicianId, x.Technician.FullName, x.ClockInUtc, x.ClockOutUtc, x.BreakMinutes, x.Notes })
            .ToListAsync(cancellationToken);

        // One "now" is taken for all rows, so open shifts are measured to the same instant. Their
        // hours grow on each call while the clock-out stays null.
        var now = DateTime.UtcNow;
        return rows.Select(x => new AttendanceRecordListItem(
            x.Id,
            x.TechnicianId,
            x.FullName,
            ToLocal(x.ClockInUtc).Date,
            ToLocal(x.ClockInUtc),
            x.ClockOutUtc is null ? null : ToLocal(x.ClockOutUtc.Value),
            x.BreakMinutes,
            Hours(x.ClockInUtc, x.ClockOutUtc ?? now, x.BreakMinutes),
            x.Notes)).ToList();
    }

    /// <summary>
    /// Attended hours against the labor hours of the orders each technician completed in the range,
    /// counted as payroll counts them (labor and service lines not marked "No realizado").
    /// </summary>
    public async Task<IReadOnlyList<AttendanceProductivityItem>> GetProductivityAsync(DateTime from, DateTime to, CancellationToken cancellationToken = default)
    {
        var (fromUtc, toUtc) = Range(from, to);
        await using var db = _dbFactory.Create();
        var shifts = await db.TechnicianAttendances.AsNoTracking()
            .Where(x => x.IsActive && x.ClockInUtc >= fromUtc && x.ClockInUtc < toUtc)
            .Select(x => new { x.TechnicianId, x.ClockInUtc, x.ClockOutUtc, x.BreakMinutes })
            .ToListAsync(cancellationToken);
        // Counts only orders that have an assigned technician, were completed within the range and
        // have status Completada or Entregada. An order's hours are the sum of Quantity over its
        // active "Mano de obra" and "Servicio" lines that are not "No realizado".
        var orders = await db.WorkOrders.AsNoTracking()
            .Where(w => w.IsActive && w.TechnicianId != null && w.CompletedAtUtc != null
                        && w.CompletedAtUtc >= fromUtc && w.CompletedAtUtc < toUtc
                        && (w.Status == "Completada" || w.Status == "Entregada"))
            .Select(w => new
            {
                TechnicianId = w.TechnicianId!.Value,
                Hours = w.Items.Where(i => i.IsActive && i.Status != "No realizado"
                                           && (i.ItemType == "Mano de obra" || i.ItemType == "Servicio"))
                    .Sum(i => i.Quantity)
            })
            .ToListAsync(cancellationToken);
        // Only active technicians get a row, so the shifts and orders of inactive ones are
        // ignored.
        var technicians = await db.Technicians.AsNoTracking()
            .Where(x => x.IsActive)
            .OrderBy(x => x.FullName)
            .Select(x => new { x.Id, x.FullName })
            .ToListAsync(cancellationToken);

        var now = DateTime.UtcNow;
        return technicians.Select(t =>
        {
            var own = shifts.Where(s => s.TechnicianId == t.Id).ToList();
            // Shifts are picked by clock-in date, and open ones count up to now. Example: 08:00 to
            // 17:30 with a 30-minute break gives 570 − 30 = 540 minutes, which is 9.00 hours. A
            // break longer than the span gives 0.
            var worked = own.Sum(s => Hours(s.ClockInUtc, s.ClockOutUtc ?? now, s.BreakMinutes));
            var done = orders.Where(o => o.TechnicianId == t.Id).ToList();
            var labor = done.Sum(o => o.Hours);
            // Example: 6 labor hours over 8 worked hours gives 6 / 8 × 100 = 75.0. With no worked
            // hours, the percentage is 0 instead of a division by zero.
            return new AttendanceProductivityItem(t.FullName, own.Count, worked, done.Count, labor,
                worked > 0 ? Math.Round(labor / worked * 100m, 1) : 0m);
        }).ToList();
    }

    public async Task<AttendanceSummary> GetSummaryAsync(DateTime from, DateTime to, CancellationToken cancellationToken = default)
    {
        var (fromUtc, toUtc) = Range(from, to);
        // Today's bounds use the same Range, so "today" runs from local midnight to the next
        // midnight.
        var (todayUtc, tomorrowUtc) = Range(DateTime.Today, DateTime.Today);
        // One query serves both windows by starting at the earlier of from and today. Open shifts
        // are also loaded whatever their start, so the first figure counts every open shift,
        // including those begun before the range.
        var lower = fromUtc < todayUtc ? fromUtc : todayUtc;
        await using var db = _dbFactory.Create();
        var shifts = await db.TechnicianAttendances.AsNoTracking()
            .Where(x => x.IsActive && (x.ClockOutUtc == null || x.ClockInUtc >= lower))
            .Select(x => new { x.TechnicianId, x.ClockInUtc, x.ClockOutUtc, x.BreakMinutes })
            .ToListAsync(cancellationToken);

        var now = DateTime.UtcNow;
        var today = shifts.Where(x => x.ClockInUtc >= todayUtc && x.ClockInUtc < tomorrowUtc).ToList();
        var period = shifts.Where(x => x.ClockInUtc >= fromUtc && x.ClockInUtc < toUtc);
        return new AttendanceSummary(
            shifts.Count(x => x.ClockOutUtc == null),
            today.Select(x => x.TechnicianId).Distinct().Count(),
            today.Sum(x => Hours(x.ClockInUtc, x.ClockOutUtc ?? now, x.BreakMinutes)),
            period.Sum(x => Hours(x.ClockInUtc, x.ClockOutUtc ?? now, x.BreakMinutes)));
    }

    public async Task<OperationResult> ClockInAsync(int technicianId, int userId, CancellationToken cancellationToken = default)
    {
        await ServicePermissionGuard.RequireAsync(_dbFactory, userId, "ATTENDANCE.EDIT", cancellationToken);

        await using var db = _dbFactory.Create();
        if (!await db.Technicians.AnyAsync(x => x.Id == technicianId && x.IsActive, cancellationToken))
            return OperationResult.Fail("El técnico no existe o está inactivo.");
        // Passing 0 as the id to skip makes every open shift of this technician count, since a new
        // shift has no id yet.
        if (await HasOpenShiftAsync(db, technicianId, 0, cancellationToken))
            return OperationResult.Fail("El técnico ya tiene una jornada abierta.");

        // ClockInUtc is stamped from the clock here, not taken from the caller.
        var entity = new TechnicianAttendance { TechnicianId = technicianId, ClockInUtc = DateTime.UtcNow, CreatedByUserId = userId };
        db.TechnicianAttendances.Add(entity);
        await db.SaveChangesAsync(cancellationToken);
        await _auditService.WriteAsync(userId, "CLOCK_IN", nameof(TechnicianAttendance), entity.Id.ToString(), $"Técnico {technicianId}", cancellationToken);
        return OperationResult.Ok();
    }

    public async Task<OperationResult> ClockOutAsync(int technicianId, int breakMinutes, string? notes, int userId, CancellationToken cancellationToken = default)
    {
        await ServicePermissionGuard.RequireAsync(_dbFactory, userId, "ATTENDANCE.EDIT", cancellationToken);

        // The break is checked before the database is touched.
        if (breakMinutes is < 0 or > MaxBreakMinutes)
            return OperationResult.Fail("La pausa debe estar entre 0 y 720 minutos.");

        await using var db = _dbFactory.Create();
        // Closes the latest open shift when there are several.
        var entity = await db.TechnicianAttendances
            .Where(x => x.TechnicianId == technicianId && x.IsActive && x.ClockOutUtc == null)
            .OrderByDescending(x => x.ClockInUtc)
            .FirstOrDefaultAsync(cancellationToken);
        if (entity is null)
            return OperationResult.Fail("El técnico no tiene una jornada abierta.");

        var now = DateTime.UtcNow;
        // Fails when the stored clock-in is not earlier than now, which a hand-entered clock-in in
        // the future can cause.
        if (now <= entity.ClockInUtc)
            return OperationResult.Fail("La salida debe ser posterior a la entrada.");

        entity.ClockOutUtc = now;
        entity.BreakMinutes = breakMinutes;
        // Blank notes keep the notes the shift already has instead of clearing them.
        if (!string.IsNullOrWhiteSpace(notes))
            entity.Notes = notes.Trim();
        entity.UpdatedAtUtc = now;
        await db.SaveChangesAsync(cancellationToken);
        await _auditService.WriteAsync(userId, "CLOCK_OUT", nameof(TechnicianAttendance), entity.Id.ToString(), $"Pausa {breakMinutes} min", cancellationToken);
        return OperationResult.Ok();
    }

    public async Task<IReadOnlyList<TechnicianOption>> GetTechnicianOptionsAsync(CancellationToken cancellationToken = default)
    {
        await using var db = _dbFactory.Create();
        return await db.Technicians.AsNoTracking()
            .Where(x => x.IsActive)
            .OrderBy(x => x.FullName)
            .Select(x => new TechnicianOption { Id = x.Id, Display = x.FullName + (x.Specialty == "" ? "" : " · " + x.Specialty) })
            .ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Creates (id 0) or corrects a shift entered by hand; times are local. A shift without
    /// clock-out stays open, which is refused while the technician has another open one.
    /// </summary>
    public async Task<OperationResult> SaveManualAsync(int id, int technicianId, DateTime clockIn, DateTime? clockOut, int breakMinutes, string? notes, int userId, CancellationToken cancellationToken = default)
    {
        await ServicePermissionGuard.RequireAsync(_dbFactory, userId, "ATTENDANCE.EDIT", cancellationToken);

        if (breakMinutes is < 0 or > MaxBreakMinutes)
            return OperationResult.Fail("La pausa debe estar entre 0 y 720 minutos.");
        // Compared on the local values before conversion. A clock-out equal to the clock-in is
        // refused.
        if (clockOut is not null && clockOut <= clockIn)
            return OperationResult.Fail("La salida debe ser posterior a la entrada.");

        await using var db = _dbFactory.Create();
        if (!await db.Technicians.AnyAsync(x => x.Id == technicianId && x.IsActive, cancellationToken))
            return OperationResult.Fail("El técnico no existe o está inactivo.");
        // Only a shift left open is checked. Passing the edited id skips that shift itself, so it
        // can stay or become open when no other shift is open. A closed shift is not checked
        // against other shifts.
        if (clockOut is null && await HasOpenShiftAsync(db, technicianId, id, cancellationToken))
            return OperationResult.Fail("El técnico ya tiene una jornada abierta.");

        TechnicianAttendance? entity;
        // Id 0 creates a shift and sets CreatedByUserId. An update keeps the creator and stamps
        // UpdatedAtUtc instead.
        if (id == 0)
        {
            entity = new TechnicianAttendance { CreatedByUserId = userId };
            db.TechnicianAttendances.Add(entity);
        }
        else
        {
            entity = await db.TechnicianAttendances.FirstOrDefaultAsync(x => x.Id == id && x.IsActive, cancellationToken);
            if (entity is null)
                return OperationResult.Fail("Registro de asistencia no encontrado.");
            entity.UpdatedAtUtc = DateTime.UtcNow;
        }

        // Every field is overwritten on both paths, so an edit can move a shift to another
        // technician. Blank notes are stored as empty.
        entity.TechnicianId = technicianId;
        entity.ClockInUtc = ToUtc(clockIn);
        entity.ClockOutUtc = clockOut is null ? null : ToUtc(clockOut.Value);
        entity.BreakMinutes = breakMinutes;
        entity.Notes = (notes ?? string.Empty).Trim();
        await db.SaveChangesAsync(cancellationToken);
        await _auditService.WriteAsync(userId, id == 0 ? "CREATE" : "UPDATE", nameof(TechnicianAttendance), entity.Id.ToString(), $"Técnico {technicianId} · {clockIn:g}", cancellationToken);
        return OperationResult.Ok();
    }

    public async Task<OperationResult> DeleteAsync(int id, int userId, CancellationToken cancellationToken = default)
    {
        await ServicePermissionGuard.RequireAsync(_dbFactory, userId, "ATTENDANCE.EDIT", cancellationToken);

        await using var db = _dbFactory.Create();
        // Archives rather than removes: the row stays with IsActive false and drops out of every
        // query here. A second delete of the same id reports "not found".
        var entity = await db.TechnicianAttendances.FirstOrDefaultAsync(x => x.Id == id && x.IsActive, cancellationToken);
        if (entity is null)
            return OperationResult.Fail("Registro de asistencia no encontrado.");

        entity.IsActive = false;
        entity.UpdatedAtUtc = DateTime.UtcNow;
        await db.SaveChangesAsync(cancellationToken);
        await _auditService.WriteAsync(userId, "ARCHIVE", nameof(TechnicianAttendance), id.ToString(), null, cancellationToken);
        return OperationResult.Ok();
    }

    /// <summary>
    /// The exceptId lets SaveManualAsync ignore the shift being edited.
    /// </summary>
    private static Task<bool> HasOpenShiftAsync(LorveVoDbContext db, int technicianId, int exceptId, CancellationToken cancellationToken)
        => db.TechnicianAttendances.AnyAsync(x => x.TechnicianId == technicianId && x.IsActive && x.ClockOutUtc == null && x.Id != exceptId, cancellationToken);

    /// <summary>UTC bounds of the local days from..to: midnight of the first day up to midnight after the last.</summary>
    private static (DateTime From, DateTime To) Range(DateTime from, DateTime to)
        => (ToUtc(from.Date), ToUtc(to.Date.AddDays(1)));

    /// <summary>
    /// SpecifyKind Local makes the conversion use the machine's time zone, whatever Kind the value
    /// arrived with.
    /// </summary>
    private static DateTime ToUtc(DateTime local) => DateTime.SpecifyKind(local, DateTimeKind.Local).ToUniversalTime();

    /// <summary>
    /// Values read back are marked Utc first, so ToLocalTime converts them even when they arrive
    /// with Kind Unspecified.
    /// </summary>
    private static DateTime ToLocal(DateTime utc) => DateTime.SpecifyKind(utc, DateTimeKind.Utc).ToLocalTime();

    /// <summary>Worked hours: the span less the break, never below zero, rounded to 2 decimals.</summary>
    private static decimal Hours(DateTime inUtc, DateTime outUtc, int breakMinutes)
        => Math.Round(Math.Max(0m, (decimal)(outUtc - inUtc).TotalMinutes - breakMinutes) / 60m, 2);
}
