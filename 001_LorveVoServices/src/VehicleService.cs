/*
 * Loads, searches, saves and activates or deactivates vehicle records, each call working on its
 * own short-lived context from the factory. Reads are untracked and include the owning customer.
 * Writes first await the permission guard with the edit permission, then normalise and validate
 * the input, then persist, and write an audit entry only after the save succeeds. Failures the
 * caller can act on come back as OperationResult messages.
 */
using LorveVo.Data;
using LorveVo.Services.Models;
using LorveVo.Shared;
using Microsoft.EntityFrameworkCore;

namespace LorveVo.Services;

public sealed class VehicleService
{
    private readonly DbContextFactory _dbFactory;
    private readonly AuditService _auditService;

    public VehicleService(DbContextFactory dbFactory, AuditService auditService)
    {
        _dbFactory = dbFactory;
        _auditService = auditService;
    }

    /// <summary>
    /// An empty or whitespace-only search returns every vehicle, narrowed only by customerId when
    /// one is given.
    /// </summary>
    public async Task<IReadOnlyList<VehicleListItem>> SearchAsync(string? search, int? customerId = null, CancellationToken cancellationToken = default)
    {
        await using var db = _dbFactory.Create();
        var term = (search ?? string.Empty).Trim();

        var query = db.Vehicles
            .AsNoTracking()
            .Include(x => x.Customer)
            .AsQueryable();

        if (customerId.HasValue)
            query = query.Where(x => x.CustomerId == customerId.Value);

        // A single trimmed term is matched against the plate, VIN, make, model and the owner's
        // first or last name, so "Ana" matches either a customer named Ana or a model containing
        // it.
        if (term.Length > 0)
        {
            query = query.Where(x =>
                x.LicensePlate.Contains(term) ||
                x.Vin.Contains(term) ||
                x.Make.Contains(term) ||
                x.Model.Contains(term) ||
                x.Customer.FirstName.Contains(term) ||
                x.Customer.LastName.Contains(term));
        }

        // A vehicle that was never updated sorts by its creation time, so it can appear above an
        // older record that was edited long ago.
        return await query
            .OrderByDescending(x => x.UpdatedAtUtc ?? x.CreatedAtUtc)
            .Select(x => new VehicleListItem
            {
                Id = x.Id,
                CustomerId = x.CustomerId,
                CustomerName = x.Customer.FirstName + " " + x.Customer.LastName,
                LicensePlate = x.LicensePlate,
                Vin = x.Vin,
                VehicleName = x.Make + " " + x.Model,
                Year = x.Year,
                Engine = x.Engine ?? string.Empty,
                Color = x.Color ?? string.Empty,
                Mileage = x.Mileage,
                IsActive = x.IsActive
            })
            .ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Returns null when the id is not found; the result is untracked, so changes made to it only
    /// persist by passing it to SaveAsync.
    /// </summary>
    public async Task<Core.Entities.Vehicle?> GetAsync(int id, CancellationToken cancellationToken = default)
    {
        await using var db = _dbFactory.Create();
        return await db.Vehicles
            .AsNoTracking()
            .Include(x => x.Customer)
            .FirstOrDefaultAsync(x => x.Id == id, cancellationToken);
    }

    /// <summary>
    /// A vehicle with Id 0 is inserted; any other Id updates the stored row.
    /// </summary>
    public async Task<OperationResult<int>> SaveAsync(Core.Entities.Vehicle vehicle, int userId, CancellationToken cancellationToken = default)
    {
        await ServicePermissionGuard.RequireAsync(_dbFactory, userId, "VEHICLES.EDIT", cancellationToken);

        // VIN and plate are upper-cased after trimming, so " abc123 " is stored and compared as
        // "ABC123".
        vehicle.Vin = vehicle.Vin.Trim().ToUpperInvariant();
        vehicle.LicensePlate = vehicle.LicensePlate.Trim().ToUpperInvariant();
        vehicle.Make = vehicle.Make.Trim();
        vehicle.Model = vehicle.Model.Trim();
        vehicle.Engine = Clean(vehicle.Engine);
        vehicle.Color = Clean(vehicle.Color);

        if (vehicle.CustomerId <= 0)
            return OperationResult<int>.Fail("Debe seleccionar el propietario.");

        if (vehicle.LicensePlate.Length == 0 || vehicle.Make.Length == 0 || vehicle.Model.Length == 0)
            return OperationResult<int>.Fail("Placa, marca y modelo son obligatorios.");

        // An empty VIN is allowed; any other length must be exactly 17.
        if (vehicle.Vin.Length > 0 && vehicle.Vin.Length != 17)
            return OperationResult<int>.Fail("El VIN debe contener exactamente 17 caracteres o dejarse vacío.");

        // Both bounds are inclusive, so 1886 and 2100 are accepted.
        if (vehicle.Year is < 1886 or > 2100)
            return OperationResult<int>.Fail("El año del vehículo no es válido.");

        if (vehicle.Mileage is < 0)
            return OperationResult<int>.Fail("El kilometraje no puede ser negativo.");

        await using var db = _dbFactory.Create();

        // Checks that the owner exists and is active; an inactive owner is rejected the same way
        // as a missing one.
        if (!await db.Customers.AnyAsync(x => x.Id == vehicle.CustomerId && x.IsActive, cancellationToken))
            return OperationResult<int>.Fail("El propietario no existe o está inactivo.");

        // Runs only for a 17-character VIN and excludes the vehicle's own Id, so re-saving an
        // unchanged vehicle does not count as a duplicate.
        var duplicatedVin = vehicle.Vin.Length == 17 && await db.Vehicles.AnyAsync(x => x.Vin == vehicle.Vin && x.Id != vehicle.Id, cancellationToken);
        if (duplicatedVin)
            return OperationResult<int>.Fail("Ya existe un vehículo registrado con ese VIN.");

        var isNew = vehicle.Id == 0;

        if (isNew)
        {
            db.Vehicles.Add(vehicle);
        }
        else
        {
            // Updates copy fields onto a freshly loaded tracked row rather than attaching the
            // caller's object.
            var entity = await db.Vehicles.FirstOrDefaultAsync(x => x.Id == vehicle.Id, cancellationToken);
            if (entity is null)
                return OperationResult<int>.Fail("El vehículo ya no existe.");

            // Setting the caller's RowVersion as the original value makes the save compare against
            // the version the caller last read; an empty or null RowVersion skips that comparison.
            if (vehicle.RowVersion is { Length: > 0 })
                db.Entry(entity).Property(x => x.RowVersion).OriginalValue = vehicle.RowVersion;

            entity.CustomerId = vehicle.CustomerId;
            entity.Vin = vehicle.Vin;
            entity.LicensePlate = vehicle.LicensePlate;
            entity.Make = vehicle.Make;
            entity.Model = vehicle.Model;
            entity.Year = vehicle.Year;
            entity.Engine = vehicle.Engine;
            entity.Color = vehicle.Color;
            entity.Mileage = vehicle.Mileage;
            entity.IsActive = vehicle.IsActive;
            entity.UpdatedAtUtc = DateTime.UtcNow;
        }

        try
        {
            await db.SaveChangesAsync(cancellationToken);
        }
        catch (DbUpdateConcurrencyException)
        {
            // Nothing is audited when the save is rejected here.
            return OperationResult<int>.Fail("El registro fue modificado por otro usuario. Recárguelo antes de guardar nuevamente.");
        }

        // For a new vehicle, this reads vehicle.Id after the save, so the audit key and the
        // returned id depend on the generated key being written back to the added instance.
        await _auditService.WriteAsync(userId, isNew ? "CREATE" : "UPDATE", nameof(Core.Entities.Vehicle), vehicle.Id.ToString(), $"{vehicle.Make} {vehicle.Model} · {vehicle.LicensePlate}", cancellationToken);
        return OperationResult<int>.Ok(vehicle.Id);
    }

    /// <summary>
    /// Only changes the active flag and the update time; no version check is made here.
    /// </summary>
    public async Task<OperationResult> SetActiveAsync(int id, bool active, int userId, CancellationToken cancellationToken = default)
    {
        await ServicePermissionGuard.RequireAsync(_dbFactory, userId, "VEHICLES.EDIT", cancellationToken);

        await using var db = _dbFactory.Create();
        var entity = await db.Vehicles.FirstOrDefaultAsync(x => x.Id == id, cancellationToken);
        if (entity is null)
            return OperationResult.Fail("Vehículo no encontrado.");

        entity.IsActive = active;
        entity.UpdatedAtUtc = DateTime.UtcNow;
        await db.SaveChangesAsync(cancellationToken);

        await _auditService.WriteAsync(userId, active ? "ACTIVATE" : "DEACTIVATE", nameof(Core.Entities.Vehicle), id.ToString(), null, cancellationToken);
        return OperationResult.Ok();
    }

    /// <summary>
    /// Blank input becomes null and other input is trimmed: "  " gives null and " V8 " gives "V8".
    /// </summary>
    private static string? Clean(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
