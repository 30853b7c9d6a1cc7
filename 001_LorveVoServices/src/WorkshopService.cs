/*
 * Manages workshop technicians and service bays: it issues sequential codes, builds listings and
 * summary counts from open work orders, and saves records behind permission checks with audit
 * entries. Each public method opens its own short-lived context from the factory, so calls share
 * no state except the static status list. Write methods check the permission first, then normalize
 * input with Clean, validate it, check the database for duplicate codes and open orders, save, and
 * write the audit record only after the save completes. An order counts as open when it is active
 * and its status is not in FinalStatuses.
 */
using LorveVo.Core.Entities;
using LorveVo.Data;
using LorveVo.Security;
using LorveVo.Services.Models;
using LorveVo.Shared;
using Microsoft.EntityFrameworkCore;

namespace LorveVo.Services;

/// <summary>
/// dbFactory supplies a fresh context for every call and is also handed to the permission guard;
/// auditService records each successful write.
/// </summary>
public sealed class WorkshopService(DbContextFactory dbFactory, AuditService auditService)
{
    /// <summary>
    /// Statuses that close an order. Any active order with another status is treated as open when
    /// counting, listing and checking whether deactivation is allowed.
    /// </summary>
    private static readonly string[] FinalStatuses = ["Completada", "Entregada", "Cancelada"];

    public async Task<string> GetNextTechnicianCodeAsync(CancellationToken cancellationToken = default)
    {
        await using var db = dbFactory.Create();
        // Codes are read from every technician, inactive ones included, because there is no
        // IsActive filter. SaveTechnicianAsync still rejects a duplicate code at save time.
        var codes = await db.Technicians.AsNoTracking().Select(x => x.Code).ToListAsync(cancellationToken);
        return SequentialCodeGenerator.Next("TEC", codes, 6);
    }

    public async Task<string> GetNextBayCodeAsync(CancellationToken cancellationToken = default)
    {
        await using var db = dbFactory.Create();
        var codes = await db.ServiceBays.AsNoTracking().Select(x => x.Code).ToListAsync(cancellationToken);
        // Same approach as technician codes, with the BAY prefix and a width of 2 passed to the
        // generator.
        return SequentialCodeGenerator.Next("BAY", codes, 2);
    }

    public async Task<WorkshopSummary> GetSummaryAsync(CancellationToken cancellationToken = default)
    {
        await using var db = dbFactory.Create();
        // activeOrders is an unexecuted query, so each count below sends its own SQL. The counts
        // are awaited one at a time because a single EF Core context does not allow parallel
        // operations.
        var activeOrders = db.WorkOrders.AsNoTracking().Where(x => x.IsActive && !FinalStatuses.Contains(x.Status));
        // OccupiedBays counts distinct bay ids among open orders, so open orders on bays 3, 3 and
        // 5 give 2. AvailableBays reads the stored Status instead, so it need not equal TotalBays
        // minus OccupiedBays.
        return new WorkshopSummary
        {
            ActiveTechnicians = await db.Technicians.CountAsync(x => x.IsActive, cancellationToken),
            AvailableTechnicians = await db.Technicians.CountAsync(x => x.IsActive && x.IsAvailable, cancellationToken),
            TotalBays = await db.ServiceBays.CountAsync(x => x.IsActive, cancellationToken),
            OccupiedBays = await activeOrders.Where(x => x.ServiceBayId != null).Select(x => x.ServiceBayId).Distinct().CountAsync(cancellationToken),
            AvailableBays = await db.ServiceBays.CountAsync(x => x.IsActive && x.Status == "Disponible", cancellationToken),
            ActiveWorkOrders = await activeOrders.CountAsync(cancellationToken),
            WaitingParts = await activeOrders.CountAsync(x => x.Status == "Esperando piezas", cancellationToken)
        };
    }

    public async Task<IReadOnlyList<TechnicianListItem>> GetTechniciansAsync(string? search = null, CancellationToken cancellationToken = default)
    {
        // Clean turns null or whitespace into an empty string, and an empty term skips the filter
        // so every technician is listed.
        var term = Clean(search);
        await using var db = dbFactory.Create();
        var query = db.Technicians.AsNoTracking();
        if (term.Length > 0)
            query = query.Where(x => x.Code.Contains(term) || x.FullName.Contains(term) || x.Specialty.Contains(term) || x.Phone.Contains(term));
        // The list is built in one query with correlated subqueries per technician. Inactive
        // overrides IsAvailable in Availability. CurrentBay looks only at orders that have a bay,
        // so it can come from an older order than CurrentVehicle. A dash is used when nothing
        // matches.
        return await query.OrderBy(x => x.FullName).Select(t => new TechnicianListItem
        {
            Id = t.Id, Code = t.Code, FullName = t.FullName, Specialty = t.Specialty, Phone = t.Phone,
            Availability = !t.IsActive ? "Inactivo" : t.IsAvailable ? "Disponible" : "No disponible",
            ActiveWorkOrders = db.WorkOrders.Count(w => w.IsActive && w.TechnicianId == t.Id && !FinalStatuses.Contains(w.Status)),
            CurrentVehicle = db.WorkOrders.Where(w => w.IsActive && w.TechnicianId == t.Id && !FinalStatuses.Contains(w.Status)).OrderByDescending(w => w.OpenedAtUtc).Select(w => w.VehicleReception.Vehicle.Make + " " + w.VehicleReception.Vehicle.Model + " · " + w.VehicleReception.Vehicle.LicensePlate).FirstOrDefault() ?? "—",
            CurrentBay = db.WorkOrders.Where(w => w.IsActive && w.TechnicianId == t.Id && !FinalStatuses.Contains(w.Status) && w.ServiceBay != null).OrderByDescending(w => w.OpenedAtUtc).Select(w => w.ServiceBay!.Name).FirstOrDefault() ?? "—",
            IsActive = t.IsActive
        }).ToListAsync(cancellationToken);
    }

    public async Task<Technician?> GetTechnicianAsync(int id, CancellationToken cancellationToken = default)
    {
        await using var db = dbFactory.Create();
        // Returns null for an unknown id. The entity is untracked, and SaveTechnicianAsync reloads
        // it before editing.
        return await db.Technicians.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id, cancellationToken);
    }

    public async Task<OperationResult<int>> SaveTechnicianAsync(Technician value, int userId, CancellationToken cancellationToken = default)
    {
        // Runs before the input object is altered or the database is read.
        await ServicePermissionGuard.RequireAsync(dbFactory, userId, "TECHNICIANS.EDIT", cancellationToken);
        // value is mutated in place, so the caller sees the normalized fields. For example, "
        // tec01 " becomes "TEC01", which keeps the code comparison below consistent.
        value.Code = Clean(value.Code).ToUpperInvariant();
        value.FullName = Clean(value.FullName); value.Specialty = Clean(value.Specialty); value.Phone = Clean(value.Phone); value.Email = Clean(value.Email); value.Notes = Clean(value.Notes);
        // Lengths are measured after trimming, so a two-letter name such as "Al" is rejected.
        if (value.Code.Length < 2 || value.FullName.Length < 3) return OperationResult<int>.Fail("Código y nombre del técnico son obligatorios.");
        // Commission must lie in 0–100 inclusive. A zero hourly rate is accepted.
        if (value.HourlyRate < 0 || value.CommissionPercent < 0 || value.CommissionPercent > 100) return OperationResult<int>.Fail("Tarifa y comisión deben contener valores válidos.");
        await using var db = dbFactory.Create();
        // Excluding the record's own Id lets an update keep its current code. A new record (Id 0)
        // is compared against every technician.
        if (await db.Technicians.AnyAsync(x => x.Code == value.Code && x.Id != value.Id, cancellationToken)) return OperationResult<int>.Fail("Ya existe un técnico con ese código.");
        Technician entity; string action;
        // For a new technician the caller's object is added itself, so EF Core writes the
        // generated Id back into it during SaveChangesAsync.
        if (value.Id == 0) { entity = value; entity.CreatedAtUtc = DateTime.UtcNow; db.Technicians.Add(entity); action = "CREATE"; }
        else
        {
            // An unknown id throws instead of returning a Fail result.
            entity = await db.Technicians.FirstOrDefaultAsync(x => x.Id == value.Id, cancellationToken) ?? throw new InvalidOperationException("Técnico no encontrado.");
            // Only deactivation is blocked by open orders. Marking a technician unavailable is not
            // checked here.
            if (!value.IsActive && await db.WorkOrders.AnyAsync(w => w.IsActive && w.TechnicianId == value.Id && !FinalStatuses.Contains(w.Status), cancellationToken)) return OperationResult<int>.Fail("No puede desactivar un técnico con órdenes de trabajo activas.");
            // Fields are copied one by one, so CreatedAtUtc and any field not listed keep their
            // stored values.
            entity.Code = value.Code; entity.FullName = value.FullName; entity.Specialty = value.Specialty; entity.Phone = value.Phone; entity.Email = value.Email; entity.HourlyRate = value.HourlyRate; entity.CommissionPercent = value.CommissionPercent; entity.HireDateUtc = value.HireDateUtc; entity.Notes = value.Notes; entity.IsAvailable = value.IsAvailable; entity.IsActive = value.IsActive; entity.UpdatedAtUtc = DateTime.UtcNow; action = "UPDATE";
        }
        await db.SaveChangesAsync(cancellationToken);
        // Written after the save so that a new row's generated Id appears in the audit entry.
        await auditService.WriteAsync(userId, action, nameof(Technician), entity.Id.ToString(), entity.Code + " · " + entity.FullName, cancellationToken);
        return OperationResult<int>.Ok(entity.Id);
    }

    public async Task<IReadOnlyList<BayBoardItem>> GetBaysAsync(string? search = null, CancellationToken cancellationToken = default)
    {
        var term = Clean(search);
        await using var db = dbFactory.Create();
        var query = db.ServiceBays.AsNoTracking();
        // Unlike the technician search, this one also matches the stored Status text.
        if (term.Length > 0) query = query.Where(x => x.Code.Contains(term) || x.Name.Contains(term) || x.BayType.Contains(term) || x.Status.Contains(term));
        // Each column runs its own subquery for the most recently opened open order. The
        // Technician subquery skips orders without a technician, so its name can come from a
        // different order than the plate.
        return await query.OrderBy(x => x.Name).Select(b => new BayBoardItem
        {
            Id = b.Id, Code = b.Code, Name = b.Name, BayType = b.BayType, Status = b.Status, IsActive = b.IsActive,
            WorkOrderNumber = db.WorkOrders.Where(w => w.IsActive && w.ServiceBayId == b.Id && !FinalStatuses.Contains(w.Status)).OrderByDescending(w => w.OpenedAtUtc).Select(w => w.WorkOrderNumber).FirstOrDefault() ?? "—",
            Vehicle = db.WorkOrders.Where(w => w.IsActive && w.ServiceBayId == b.Id && !FinalStatuses.Contains(w.Status)).OrderByDescending(w => w.OpenedAtUtc).Select(w => w.VehicleReception.Vehicle.Make + " " + w.VehicleReception.Vehicle.Model).FirstOrDefault() ?? "—",
            LicensePlate = db.WorkOrders.Where(w => w.IsActive && w.ServiceBayId == b.Id && !FinalStatuses.Contains(w.Status)).OrderByDescending(w => w.OpenedAtUtc).Select(w => w.VehicleReception.Vehicle.LicensePlate).FirstOrDefault() ?? "—",
            Technician = db.WorkOrders.Where(w => w.IsActive && w.ServiceBayId == b.Id && !FinalStatuses.Contains(w.Status) && w.Technician != null).OrderByDescending(w => w.OpenedAtUtc).Select(w => w.Technician!.FullName).FirstOrDefault() ?? "—",
            Priority = db.WorkOrders.Where(w => w.IsActive && w.ServiceBayId == b.Id && !FinalStatuses.Contains(w.Status)).OrderByDescending(w => w.OpenedAtUtc).Select(w => w.Priority).FirstOrDefault() ?? "—"
        }).ToListAsync(cancellationToken);
    }

    public async Task<ServiceBay?> GetBayAsync(int id, CancellationToken cancellationToken = default)
    {
        await using var db = dbFactory.Create();
        // Untracked read that returns null when the id is unknown.
        return await db.ServiceBays.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id, cancellationToken);
    }

    public async Task<OperationResult<int>> SaveBayAsync(ServiceBay value, int userId, CancellationToken cancellationToken = default)
    {
        await ServicePermissionGuard.RequireAsync(dbFactory, userId, "BAYS.EDIT", cancellationToken);
        // Any status outside the four known values is stored as "Disponible".
        value.Code = Clean(value.Code).ToUpperInvariant(); value.Name = Clean(value.Name); value.BayType = Clean(value.BayType); value.Status = NormalizeBayStatus(value.Status); value.Notes = Clean(value.Notes);
        if (value.Code.Length < 2 || value.Name.Length < 2) return OperationResult<int>.Fail("Código y nombre de la bahía son obligatorios.");
        await using var db = dbFactory.Create();
        if (await db.ServiceBays.AnyAsync(x => x.Code == value.Code && x.Id != value.Id, cancellationToken)) return OperationResult<int>.Fail("Ya existe una bahía con ese código.");
        // A new bay (Id 0) cannot have orders, so the query is skipped.
        var occupied = value.Id != 0 && await db.WorkOrders.AnyAsync(w => w.IsActive && w.ServiceBayId == value.Id && !FinalStatuses.Contains(w.Status), cancellationToken);
        // With an open order, the bay cannot be deactivated or moved to Disponible, Fuera de
        // servicio or Mantenimiento. For example, requesting "Mantenimiento" for such a bay fails,
        // while "Ocupada" is saved.
        if (occupied && (!value.IsActive || value.Status is "Disponible" or "Fuera de servicio" or "Mantenimiento")) return OperationResult<int>.Fail("La bahía tiene una orden activa. Libere o reasigne la orden antes de cambiar su disponibilidad.");
        ServiceBay entity; string action;
        if (value.Id == 0) { entity = value; entity.CreatedAtUtc = DateTime.UtcNow; db.ServiceBays.Add(entity); action = "CREATE"; }
        else
        {
            entity = await db.ServiceBays.FirstOrDefaultAsync(x => x.Id == value.Id, cancellationToken) ?? throw new InvalidOperationException("Bahía no encontrada.");
            // An occupied bay always stores "Ocupada". A free bay takes the requested status,
            // which can be "Ocupada" even with no order.
            entity.Code = value.Code; entity.Name = value.Name; entity.BayType = value.BayType; entity.Status = occupied ? "Ocupada" : value.Status; entity.Notes = value.Notes; entity.IsActive = value.IsActive; entity.UpdatedAtUtc = DateTime.UtcNow; action = "UPDATE";
        }
        await db.SaveChangesAsync(cancellationToken);
        // The audit detail records the final status, which may differ from the requested one.
        await auditService.WriteAsync(userId, action, nameof(ServiceBay), entity.Id.ToString(), $"{entity.Code} · {entity.Name} · {entity.Status}", cancellationToken);
        return OperationResult<int>.Ok(entity.Id);
    }

    public async Task<OperationResult> SetTechnicianAvailabilityAsync(int id, bool available, int userId, CancellationToken cancellationToken = default)
    {
        await ServicePermissionGuard.RequireAsync(dbFactory, userId, "TECHNICIANS.EDIT", cancellationToken);
        await using var db = dbFactory.Create();
        // Inactive technicians are treated as not found and get the same message as a missing id.
        var technician = await db.Technicians.FirstOrDefaultAsync(x => x.Id == id && x.IsActive, cancellationToken);
        if (technician is null) return OperationResult.Fail("Técnico no encontrado.");
        // No open-order check applies, and the change is saved and audited even if the value is
        // unchanged.
        technician.IsAvailable = available; technician.UpdatedAtUtc = DateTime.UtcNow; await db.SaveChangesAsync(cancellationToken);
        await auditService.WriteAsync(userId, "AVAILABILITY", nameof(Technician), id.ToString(), available ? "Disponible" : "No disponible", cancellationToken);
        return OperationResult.Ok();
    }

    private static string NormalizeBayStatus(string? value)
    {
        var status = Clean(value);
        // The match is exact and case-sensitive, so "ocupada" in lowercase falls back to
        // "Disponible".
        return status is "Disponible" or "Ocupada" or "Mantenimiento" or "Fuera de servicio" ? status : "Disponible";
    }
    /// <summary>
    /// Never returns null, which lets callers check Length and call ToUpperInvariant without null
    /// checks.
    /// </summary>
    private static string Clean(string? value) => string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim();
}
