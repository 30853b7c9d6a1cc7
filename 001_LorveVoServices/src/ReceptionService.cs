/*
 * Keeps vehicle reception records: a searchable list view, loading one reception with its vehicle,
 * customer and photos, saving new or edited receptions, and changing their status. Each public
 * method creates its own database context from the factory and disposes it before returning, so no
 * tracked entities carry over between calls. Saving first checks the "RECEPTIONS.EDIT" permission,
 * then normalizes and validates the input, stores the reception, copies any new photo files into
 * media storage, records them, and writes an audit entry. Photos are copied only after the first
 * save, because the reception id that names their folder exists only then.
 */
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using LorveVo.Core.Entities;
using LorveVo.Data;
using LorveVo.Services.Models;
using LorveVo.Shared;

namespace LorveVo.Services;

public sealed class ReceptionService
{
    private readonly DbContextFactory _dbFactory;
    private readonly AuditService _auditService;

    public ReceptionService(DbContextFactory dbFactory, AuditService auditService)
    {
        _dbFactory = dbFactory;
        _auditService = auditService;
    }

    /// <summary>
    /// Returns receptions newest first. The search text is trimmed, and a null or blank search
    /// applies no filter. Otherwise a row matches when the term appears in its number, plate, make,
    /// model, customer first or last name, or status.
    /// </summary>
    public async Task<IReadOnlyList<VehicleReceptionListItem>> SearchAsync(string? search, CancellationToken cancellationToken = default)
    {
        await using var db = _dbFactory.Create();
        var term = (search ?? string.Empty).Trim();
        var query = db.VehicleReceptions.AsNoTracking()
            .Include(x => x.Vehicle).ThenInclude(x => x.Customer)
            .Include(x => x.Photos)
            .AsQueryable();

        if (term.Length > 0)
        {
            query = query.Where(x => x.ReceptionNumber.Contains(term)
                || x.Vehicle.LicensePlate.Contains(term)
                || x.Vehicle.Make.Contains(term)
                || x.Vehicle.Model.Contains(term)
                || x.Vehicle.Customer.FirstName.Contains(term)
                || x.Vehicle.Customer.LastName.Contains(term)
                || x.Status.Contains(term));
        }

        // The projection runs in the database and builds the customer name there. PhotoCount
        // counts only photos with IsActive set.
        var rows = await query
            .OrderByDescending(x => x.ReceivedAtUtc)
            .Select(x => new
            {
                x.Id,
                x.ReceptionNumber,
                x.ReceivedAtUtc,
                x.MileageIn,
                x.FuelLevelPercent,
                x.Status,
                x.Vehicle.LicensePlate,
                x.Vehicle.Make,
                x.Vehicle.Model,
                CustomerName = x.Vehicle.Customer.FirstName + " " + x.Vehicle.Customer.LastName,
                PhotoCount = x.Photos.Count(p => p.IsActive)
            })
            .ToListAsync(cancellationToken);

        // ReceivedAtUtc is marked as UTC before ToLocalTime. A DateTime of Unspecified kind would
        // be treated as already local and returned unchanged, so a UTC 14:00 would not be shifted
        // to 08:00 in a UTC-6 zone.
        return rows.Select(x => new VehicleReceptionListItem
            {
                Id = x.Id,
                ReceptionNumber = x.ReceptionNumber,
                ReceivedAtLocal = DateTime.SpecifyKind(x.ReceivedAtUtc, DateTimeKind.Utc).ToLocalTime(),
                MileageIn = x.MileageIn,
                FuelLevelPercent = x.FuelLevelPercent,
                Status = x.Status,
                LicensePlate = x.LicensePlate,
                VehicleName = x.Make + " " + x.Model,
                CustomerName = x.CustomerName,
                PhotoCount = x.PhotoCount
            })
            .ToList();
    }

    /// <summary>
    /// Returns an untracked reception, or null when the id does not exist. Photos are included
    /// whether or not they are active.
    /// </summary>
    public async Task<VehicleReception?> GetAsync(int id, CancellationToken cancellationToken = default)
    {
        await using var db = _dbFactory.Create();
        return await db.VehicleReceptions.AsNoTracking()
            .Include(x => x.Vehicle).ThenInclude(x => x.Customer)
            .Include(x => x.Photos)
            .FirstOrDefaultAsync(x => x.Id == id, cancellationToken);
    }

    public async Task<OperationResult<int>> SaveAsync(VehicleReception reception, IReadOnlyCollection<string> newPhotoFiles, int userId, CancellationToken cancellationToken = default)
    {
        // The permission check runs before any cleanup, validation or database access.
        await ServicePermissionGuard.RequireAsync(_dbFactory, userId, "RECEPTIONS.EDIT", cancellationToken);
        // Clean turns null or whitespace-only notes into empty strings. As a result, a concern
        // made only of spaces fails the length check below. A blank status becomes "Recibido".
        reception.CustomerConcern = Clean(reception.CustomerConcern);
        reception.VisibleDamageNotes = Clean(reception.VisibleDamageNotes);
        reception.WarningLights = Clean(reception.WarningLights);
        reception.BelongingsNotes = Clean(reception.BelongingsNotes);
        reception.InternalNotes = Clean(reception.InternalNotes);
        reception.Status = string.IsNullOrWhiteSpace(reception.Status) ? "Recibido" : reception.Status.Trim();

        // These checks return a failure result with a user-facing message before any context is
        // opened. Fuel level accepts 0 through 100 inclusive.
        if (reception.VehicleId <= 0)
            return OperationResult<int>.Fail("Debe seleccionar un vehículo.");
        if (reception.MileageIn < 0)
            return OperationResult<int>.Fail("El kilometraje de entrada no puede ser negativo.");
        if (reception.FuelLevelPercent is < 0 or > 100)
            return OperationResult<int>.Fail("El nivel de combustible debe estar entre 0 y 100%.");
        if (reception.CustomerConcern.Length == 0)
            return OperationResult<int>.Fail("Indique el motivo de visita o solicitud del cliente.");

        await using var db = _dbFactory.Create();
        // The vehicle must exist and be active. It is loaded with tracking so the mileage change
        // further down is saved with the reception.
        var vehicle = await db.Vehicles.FirstOrDefaultAsync(x => x.Id == reception.VehicleId && x.IsActive, cancellationToken);
        if (vehicle is null)
            return OperationResult<int>.Fail("El vehículo no existe o está inactivo.");

        // An Id of 0 marks a new reception. Any other value edits the stored row with that id.
        var isNew = reception.Id == 0;
        VehicleReception entity;
        if (isNew)
        {
            // On creation the caller becomes the receiver. The received time stays as supplied
            // unless unset, in which case it becomes now. The document number is generated from
            // that received time.
            reception.ReceivedByUserId = userId;
            reception.ReceivedAtUtc = reception.ReceivedAtUtc == default ? DateTime.UtcNow : reception.ReceivedAtUtc;
            reception.ReceptionNumber = await GenerateNumberAsync(db, reception.ReceivedAtUtc, cancellationToken);
            db.VehicleReceptions.Add(reception);
            entity = reception;
        }
        else
        {
            // On edit, only the listed fields are copied onto the tracked row. Number, received
            // time and receiver keep their stored values. A row deleted meanwhile throws instead
            // of returning a failure.
            entity = await db.VehicleReceptions.FirstOrDefaultAsync(x => x.Id == reception.Id, cancellationToken)
                ?? throw new InvalidOperationException("La recepción ya no existe.");
            entity.VehicleId = reception.VehicleId;
            entity.EstimatedDeliveryAtUtc = reception.EstimatedDeliveryAtUtc;
            entity.MileageIn = reception.MileageIn;
            entity.FuelLevelPercent = reception.FuelLevelPercent;
            entity.CustomerConcern = reception.CustomerConcern;
            entity.VisibleDamageNotes = reception.VisibleDamageNotes;
            entity.WarningLights = reception.WarningLights;
            entity.BelongingsNotes = reception.BelongingsNotes;
            entity.InternalNotes = reception.InternalNotes;
            entity.Status = reception.Status;
            entity.UpdatedAtUtc = DateTime.UtcNow;
        }

        // Vehicle mileage only moves forward. A stored 50000 with MileageIn 48000 stays 50000,
        // while 52000 raises it. A vehicle with no stored mileage takes any value.
        if (vehicle.Mileage is null || reception.MileageIn > vehicle.Mileage)
        {
            vehicle.Mileage = reception.MileageIn;
            vehicle.UpdatedAtUtc = DateTime.UtcNow;
        }

        // This first save assigns the id of a new reception. Both the photo folder and the photo
        // rows need that id.
        await db.SaveChangesAsync(cancellationToken);

        // Photos are imported after the reception is committed. If copying throws, the saved
        // reception remains and no photo rows are added.
        var importedPhotos = await ImportPhotosAsync(entity.Id, newPhotoFiles, cancellationToken);
        if (importedPhotos.Count > 0)
        {
            foreach (var photo in importedPhotos)
            {
                db.ReceptionPhotos.Add(new ReceptionPhoto
                {
                    VehicleReceptionId = entity.Id,
                    FileName = photo.FileName,
                    RelativePath = photo.RelativePath
                });
            }

            await db.SaveChangesAsync(cancellationToken);
        }

        // Logs CREATE or UPDATE after all saves, with number, vehicle id and status as detail.
        await _auditService.WriteAsync(userId, isNew ? "CREATE" : "UPDATE", "VehicleReception", entity.Id.ToString(), $"{entity.ReceptionNumber} · Vehículo #{entity.VehicleId} · {entity.Status}", cancellationToken);
        return OperationResult<int>.Ok(entity.Id);
    }

    /// <summary>
    /// Sets any non-empty trimmed status text and stamps the update time. The audit entry records
    /// the new status.
    /// </summary>
    public async Task<OperationResult> SetStatusAsync(int id, string status, int userId, CancellationToken cancellationToken = default)
    {
        await ServicePermissionGuard.RequireAsync(_dbFactory, userId, "RECEPTIONS.EDIT", cancellationToken);
        var cleanStatus = (status ?? string.Empty).Trim();
        if (cleanStatus.Length == 0)
            return OperationResult.Fail("El estado es obligatorio.");

        await using var db = _dbFactory.Create();
        var entity = await db.VehicleReceptions.FirstOrDefaultAsync(x => x.Id == id, cancellationToken);
        if (entity is null)
            return OperationResult.Fail("Recepción no encontrada.");

        entity.Status = cleanStatus;
        entity.UpdatedAtUtc = DateTime.UtcNow;
        await db.SaveChangesAsync(cancellationToken);
        await _auditService.WriteAsync(userId, "STATUS", "VehicleReception", id.ToString(), cleanStatus, cancellationToken);
        return OperationResult.Ok();
    }

    /// <summary>
    /// Numbers come from the shared generator with the "REC" prefix and the reception's received
    /// time.
    /// </summary>
    private static Task<string> GenerateNumberAsync(LorveVoDbContext db, DateTime utcDate, CancellationToken cancellationToken)
        => DocumentNumberGenerator.NextAsync(db, "REC", utcDate, cancellationToken);

    /// <summary>
    /// Copies source files into MediaRoot/Receptions/{id}. It returns each original file name with
    /// the stored path relative to MediaRoot, which is the form saved in ReceptionPhoto.
    /// </summary>
    private static async Task<List<(string FileName, string RelativePath)>> ImportPhotosAsync(int receptionId, IReadOnlyCollection<string> files, CancellationToken cancellationToken)
    {
        var result = new List<(string FileName, string RelativePath)>();
        if (files.Count == 0)
            return result;

        var basePath = Path.Combine(StoragePaths.MediaRoot, "Receptions", receptionId.ToString(CultureInfo.InvariantCulture));
        Directory.CreateDirectory(basePath);
        var allowed = new[] { ".jpg", ".jpeg", ".png", ".webp", ".bmp" };
        // Paths that differ only by case are imported once. Missing files and disallowed
        // extensions are skipped without error. The extension is lowercased first, so ".JPG" is
        // accepted.
        foreach (var file in files.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!File.Exists(file))
                continue;
            var extension = Path.GetExtension(file).ToLowerInvariant();
            if (!allowed.Contains(extension))
                continue;
            var originalName = Path.GetFileName(file);
            // The stored name uses a millisecond UTC timestamp plus a GUID and keeps the original
            // extension. Two files copied in the same millisecond therefore still get different
            // names.
            var safeName = $"{DateTime.UtcNow:yyyyMMddHHmmssfff}_{Guid.NewGuid():N}{extension}";
            var destination = Path.Combine(basePath, safeName);
            await using (var input = File.OpenRead(file))
            await using (var output = File.Create(destination))
                await input.CopyToAsync(output, cancellationToken);
            // The original file name is kept only in the returned tuple for the photo record.
            result.Add((originalName, Path.Combine("Receptions", receptionId.ToString(CultureInfo.InvariantCulture), safeName)));
        }

        return result;
    }

    /// <summary>
    /// Returns an empty string for null, empty or whitespace input, and otherwise the trimmed
    /// value.
    /// </summary>
    private static string Clean(string? value) => string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim();
}
