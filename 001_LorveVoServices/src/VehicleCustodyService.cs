using LorveVo.Core.Entities;
using LorveVo.Data;
using LorveVo.Services.Models;
using LorveVo.Shared;
using Microsoft.EntityFrameworkCore;

namespace LorveVo.Services;

/// <summary>
/// Custody of a vehicle and its key in the yard. Rows with IsActive false are ignored everywhere.
/// Each vehicle has at most one open custody, and a non-blank key tag belongs to at most one open
/// custody.
/// </summary>
public sealed class VehicleCustodyService
{
    private readonly DbContextFactory _dbFactory;
    private readonly AuditService _auditService;

    public VehicleCustodyService(DbContextFactory dbFactory, AuditService auditService)
    {
        _dbFactory = dbFactory;
        _auditService = auditService;
    }

    /// <summary>Open custodies, plus released ones when includeHistory is set; newest first.</summary>
    public async Task<IReadOnlyList<VehicleCustodyListItem>> SearchAsync(string? search, bool includeHistory, CancellationToken cancellationToken = default)
    {
        await using var db = _dbFactory.Create();
        // Inactive records are hidden even when history is requested.
        var query = db.VehicleCustodyRecords.AsNoTracking().Where(x => x.IsActive);
        if (!includeHistory)
            query = query.Where(x => x.ReleasedAtUtc == null);
        // A blank or null search applies no filter.
        var term = (search ?? string.Empty).Trim();
        if (term.Length > 0)
        {
            // The reception number is matched only when a reception is linked. Case sensitivity of
            // Contains follows the database collation.
            query = query.Where(x => x.Vehicle.LicensePlate.Contains(term)
                                     || x.Vehicle.Make.Contains(term)
                                     || x.Vehicle.Model.Contains(term)
                                     || x.Vehicle.Customer.FirstName.Contains(term)
                                     || x.Vehicle.Customer.LastName.Contains(term)
                                     || x.KeyTag.Contains(term)
                                     || x.ParkingZone.Contains(term)
                                     || x.ParkingSpot.Contains(term)
                                     || (x.VehicleReception != null && x.VehicleReception.ReceptionNumber.Contains(term)));
        }

        // Filtering, ordering and projection run in the database. Conversion to local time happens
        // in memory afterwards.
        var rows = await query.OrderByDescending(x => x.ReceivedAtUtc)
            .Select(x => new
            {
                x.Id,
                x.VehicleId,
                x.VehicleReceptionId,
                ReceptionNumber = x.VehicleReception != null ? x.VehicleReception.ReceptionNumber : "",
                VehicleDisplay = x.Vehicle.LicensePlate + " · " + x.Vehicle.Make + " " + x.Vehicle.Model,
                CustomerName = x.Vehicle.Customer.FirstName + " " + x.Vehicle.Customer.LastName,
                x.KeyTag,
                x.KeyLocation,
                x.ParkingZone,
                x.ParkingSpot,
                x.ReceivedAtUtc,
                x.ReleasedAtUtc,
                x.Notes
            })
            .ToListAsync(cancellationToken);

        return rows.Select(x => new VehicleCustodyListItem(
            x.Id, x.VehicleId, x.VehicleReceptionId, x.ReceptionNumber, x.VehicleDisplay, x.CustomerName,
            x.KeyTag, x.KeyLocation, x.ParkingZone, x.ParkingSpot, ToLocal(x.ReceivedAtUtc),
            x.ReleasedAtUtc is null ? null : ToLocal(x.ReleasedAtUtc.Value), x.Notes)).ToList();
    }

    public async Task<VehicleCustodySummary> GetSummaryAsync(CancellationToken cancellationToken = default)
    {
        // Local midnight expressed in UTC. For example, at UTC-6, today's 00:00 becomes 06:00 UTC.
        var todayUtc = DateTime.Today.ToUniversalTime();
        await using var db = _dbFactory.Create();
        // Each CountAsync below is a separate query. The counts are: open custodies, open with a
        // key tag, open with no parking spot, and all received since local midnight, released or
        // not.
        var open = db.VehicleCustodyRecords.AsNoTracking().Where(x => x.IsActive && x.ReleasedAtUtc == null);
        return new VehicleCustodySummary(
            await open.CountAsync(cancellationToken),
            await open.CountAsync(x => x.KeyTag != "", cancellationToken),
            await open.CountAsync(x => x.ParkingSpot == "", cancellationToken),
            await db.VehicleCustodyRecords.CountAsync(x => x.IsActive && x.ReceivedAtUtc >= todayUtc, cancellationToken));
    }

    /// <summary>Active receptions not delivered or cancelled whose vehicle is not already in custody.</summary>
    public async Task<IReadOnlyList<VehicleCustodyVehicleOption>> GetVehicleOptionsAsync(CancellationToken cancellationToken = default)
    {
        await using var db = _dbFactory.Create();
        // Status names are compared literally. Vehicles with an open custody are left out, because
        // CreateAsync would reject them.
        return await db.VehicleReceptions.AsNoTracking()
            .Where(x => x.IsActive && x.Status != "Entregado" && x.Status != "Cancelado"
                        && !db.VehicleCustodyRecords.Any(c => c.VehicleId == x.VehicleId && c.IsActive && c.ReleasedAtUtc == null))
            .OrderByDescending(x => x.ReceivedAtUtc)
            .Select(x => new VehicleCustodyVehicleOption
            {
                VehicleId = x.VehicleId,
                ReceptionId = x.Id,
                Display = x.ReceptionNumber + " · " + x.Vehicle.LicensePlate + " · " + x.Vehicle.Make + " " + x.Vehicle.Model + " · " + x.Vehicle.Customer.FirstName + " " + x.Vehicle.Customer.LastName
            })
            .ToListAsync(cancellationToken);
    }

    public async Task<OperationResult> CreateAsync(int vehicleId, int? receptionId, string keyTag, string parkingZone, string parkingSpot, string keyLocation, string notes, int userId, CancellationToken cancellationToken = default)
    {
        // The permission check runs before any input is validated.
        await ServicePermissionGuard.RequireAsync(_dbFactory, userId, "VEHICLE_CUSTODY.EDIT", cancellationToken);

        // Apply cleans the input, so the required-zone check runs without opening the database.
        var entity = new VehicleCustodyRecord { VehicleId = vehicleId, VehicleReceptionId = receptionId, ReceivedAtUtc = DateTime.UtcNow, ReceivedByUserId = userId };
        Apply(entity, keyTag, parkingZone, parkingSpot, keyLocation, notes);
        if (entity.ParkingZone.Length == 0)
            return OperationResult.Fail("La zona o patio es obligatoria.");

        await using var db = _dbFactory.Create();
        if (!await db.Vehicles.AnyAsync(x => x.Id == vehicleId && x.IsActive, cancellationToken))
            return OperationResult.Fail("El vehículo no existe o está inactivo.");
        // A given reception must belong to the same vehicle and be active. A null reception skips
        // this check.
        if (receptionId is not null && !await db.VehicleReceptions.AnyAsync(x => x.Id == receptionId && x.VehicleId == vehicleId && x.IsActive, cancellationToken))
            return OperationResult.Fail("La recepción no corresponde al vehículo o está inactiva.");
        if (await db.VehicleCustodyRecords.AnyAsync(x => x.VehicleId == vehicleId && x.IsActive && x.ReleasedAtUtc == null, cancellationToken))
            return OperationResult.Fail("El vehículo ya tiene una custodia abierta.");
        // 0 is passed because the new record has no id yet.
        if (await KeyTagInUseAsync(db, entity.KeyTag, 0, cancellationToken))
            return OperationResult.Fail($"La etiqueta de llave {entity.KeyTag} ya está asignada a otra custodia abierta.");

        db.VehicleCustodyRecords.Add(entity);
        await db.SaveChangesAsync(cancellationToken);
        // Written after saving, so entity.Id holds the generated key.
        await _auditService.WriteAsync(userId, "CREATE", nameof(VehicleCustodyRecord), entity.Id.ToString(), $"{entity.ParkingZone} {entity.ParkingSpot} · {entity.KeyTag}".Trim(), cancellationToken);
        return OperationResult.Ok();
    }

    public async Task<OperationResult> UpdateLocationAsync(int id, string keyTag, string parkingZone, string parkingSpot, string keyLocation, string notes, int userId, CancellationToken cancellationToken = default)
    {
        await ServicePermissionGuard.RequireAsync(_dbFactory, userId, "VEHICLE_CUSTODY.EDIT", cancellationToken);

        await using var db = _dbFactory.Create();
        var entity = await db.VehicleCustodyRecords.FirstOrDefaultAsync(x => x.Id == id && x.IsActive, cancellationToken);
        if (entity is null)
            return OperationResult.Fail("Custodia no encontrada.");
        if (entity.ReleasedAtUtc is not null)
            return OperationResult.Fail("La custodia ya fue cerrada.");

        // Every field is overwritten, so a blank input clears the stored value.
        Apply(entity, keyTag, parkingZone, parkingSpot, keyLocation, notes);
        // Returning here leaves the tracked changes unsaved, and they are discarded when the
        // context is disposed.
        if (entity.ParkingZone.Length == 0)
            return OperationResult.Fail("La zona o patio es obligatoria.");
        // The record's own id is excluded, so keeping the same tag is allowed.
        if (await KeyTagInUseAsync(db, entity.KeyTag, id, cancellationToken))
            return OperationResult.Fail($"La etiqueta de llave {entity.KeyTag} ya está asignada a otra custodia abierta.");

        entity.UpdatedAtUtc = DateTime.UtcNow;
        await db.SaveChangesAsync(cancellationToken);
        await _auditService.WriteAsync(userId, "UPDATE", nameof(VehicleCustodyRecord), id.ToString(), $"{entity.ParkingZone} {entity.ParkingSpot} · {entity.KeyTag}".Trim(), cancellationToken);
        return OperationResult.Ok();
    }

    /// <summary>Closes the custody: the vehicle and its key leave the yard, recorded with who released them.</summary>
    public async Task<OperationResult> ReleaseAsync(int id, int userId, CancellationToken cancellationToken = default)
    {
        await ServicePermissionGuard.RequireAsync(_dbFactory, userId, "VEHICLE_CUSTODY.EDIT", cancellationToken);

        await using var db = _dbFactory.Create();
        var entity = await db.VehicleCustodyRecords.FirstOrDefaultAsync(x => x.Id == id && x.IsActive, cancellationToken);
        if (entity is null)
            return OperationResult.Fail("Custodia no encontrada.");
        if (entity.ReleasedAtUtc is not null)
            return OperationResult.Fail("La custodia ya está cerrada.");

        // The record stays IsActive, so it appears only in history searches and no longer blocks a
        // new custody or its key tag.
        entity.ReleasedAtUtc = DateTime.UtcNow;
        entity.ReleasedByUserId = userId;
        entity.UpdatedAtUtc = entity.ReleasedAtUtc;
        await db.SaveChangesAsync(cancellationToken);
        await _auditService.WriteAsync(userId, "RELEASE", nameof(VehicleCustodyRecord), id.ToString(), null, cancellationToken);
        return OperationResult.Ok();
    }

    /// <summary>
    /// Null or whitespace becomes empty, and everything else is trimmed.
    /// </summary>
    private static void Apply(VehicleCustodyRecord entity, string? keyTag, string? parkingZone, string? parkingSpot, string? keyLocation, string? notes)
    {
        entity.KeyTag = Clean(keyTag);
        entity.ParkingZone = Clean(parkingZone);
        entity.ParkingSpot = Clean(parkingSpot);
        entity.KeyLocation = Clean(keyLocation);
        entity.Notes = Clean(notes);
    }

    /// <summary>A blank tag is never in use: several open custodies may have no key tag.</summary>
    private static async Task<bool> KeyTagInUseAsync(LorveVoDbContext db, string keyTag, int exceptId, CancellationToken cancellationToken)
        => keyTag.Length > 0 && await db.VehicleCustodyRecords.AnyAsync(x => x.KeyTag == keyTag && x.Id != exceptId && x.IsActive && x.ReleasedAtUtc == null, cancellationToken);

    /// <summary>
    /// Forces the UTC kind, so ToLocalTime converts the value whatever kind the database returned.
    /// </summary>
    private static DateTime ToLocal(DateTime utc) => DateTime.SpecifyKind(utc, DateTimeKind.Utc).ToLocalTime();

    private static string Clean(string? value)
        => string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim();
}
