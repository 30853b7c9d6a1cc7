/*
 * Manages vehicle inspections, each created from an active vehicle reception, and stores it
 * through a fresh database context per call. Creating an inspection seeds it with the fixed
 * checklist and moves the reception into the "Inspección" state. Saving applies the technician's
 * edits to the item statuses and notes, and it keeps completion consistent with any pending items.
 * Photo upload copies image files into the media folder before their database rows are written.
 * The methods that write check the "INSPECTIONS.EDIT" permission before doing any work, and each
 * records an audit entry only after its changes are saved.
 */
using LorveVo.Core.Entities;
using LorveVo.Data;
using LorveVo.Services.Models;
using LorveVo.Shared;
using Microsoft.EntityFrameworkCore;

namespace LorveVo.Services;

public sealed class InspectionService
{
    /// <summary>
    /// Twenty category and item pairs copied into every new inspection; their order here becomes
    /// each item's SortOrder, from 1 to 20.
    /// </summary>
    private static readonly (string Category, string Item)[] DefaultChecklist =
    [
        ("Motor", "Nivel y condición del aceite"),
        ("Motor", "Fugas de aceite o refrigerante"),
        ("Motor", "Correas y mangueras"),
        ("Fluidos", "Refrigerante"),
        ("Fluidos", "Líquido de frenos"),
        ("Fluidos", "Líquido de dirección / transmisión"),
        ("Frenos", "Pastillas delanteras"),
        ("Frenos", "Pastillas traseras"),
        ("Frenos", "Discos / rotores"),
        ("Neumáticos", "Desgaste y profundidad"),
        ("Neumáticos", "Presión"),
        ("Suspensión", "Amortiguadores / struts"),
        ("Suspensión", "Rótulas y terminales"),
        ("Dirección", "Juego y componentes"),
        ("Eléctrico", "Batería y terminales"),
        ("Eléctrico", "Luces exteriores"),
        ("Escape", "Sistema de escape"),
        ("HVAC", "Aire acondicionado / calefacción"),
        ("Seguridad", "Limpiaparabrisas"),
        ("Seguridad", "Cinturones y bocina")
    ];

    /// <summary>
    /// Each public method creates and disposes its own context from this factory, so no tracked
    /// entities outlive a call.
    /// </summary>
    private readonly DbContextFactory _dbFactory;
    private readonly AuditService _auditService;

    public InspectionService(DbContextFactory dbFactory, AuditService auditService)
    {
        _dbFactory = dbFactory;
        _auditService = auditService;
    }

    /// <summary>
    /// A blank or null search returns every inspection; otherwise the trimmed term must occur in
    /// any one of the listed text fields. Results are newest first by StartedAtUtc.
    /// </summary>
    public async Task<IReadOnlyList<VehicleInspectionListItem>> SearchAsync(string? search, CancellationToken cancellationToken = default)
    {
        await using var db = _dbFactory.Create();
        var query = db.VehicleInspections
            .AsNoTracking()
            .Include(x => x.VehicleReception).ThenInclude(x => x.Vehicle).ThenInclude(x => x.Customer)
            .Include(x => x.Items)
            .AsQueryable();

        var term = (search ?? string.Empty).Trim();
        if (term.Length > 0)
        {
            query = query.Where(x => x.InspectionNumber.Contains(term)
                                     || x.VehicleReception.ReceptionNumber.Contains(term)
                                     || x.VehicleReception.Vehicle.LicensePlate.Contains(term)
                                     || x.VehicleReception.Vehicle.Make.Contains(term)
                                     || x.VehicleReception.Vehicle.Model.Contains(term)
                                     || x.VehicleReception.Vehicle.Customer.FirstName.Contains(term)
                                     || x.VehicleReception.Vehicle.Customer.LastName.Contains(term)
                                     || x.Status.Contains(term));
        }

        // Status counts are computed in the query per inspection; items marked "No aplica" fall
        // into none of the four counters.
        var rows = await query.OrderByDescending(x => x.StartedAtUtc)
            .Select(x => new
            {
                x.Id,
                x.InspectionNumber,
                x.StartedAtUtc,
                x.Status,
                x.VehicleReception.ReceptionNumber,
                LicensePlate = x.VehicleReception.Vehicle.LicensePlate,
                x.VehicleReception.Vehicle.Make,
                x.VehicleReception.Vehicle.Model,
                CustomerName = x.VehicleReception.Vehicle.Customer.FirstName + " " + x.VehicleReception.Vehicle.Customer.LastName,
                CorrectCount = x.Items.Count(i => i.Status == "Correcto"),
                RecommendedCount = x.Items.Count(i => i.Status == "Recomendado"),
                UrgentCount = x.Items.Count(i => i.Status == "Urgente"),
                PendingCount = x.Items.Count(i => i.Status == "Pendiente")
            })
            .ToListAsync(cancellationToken);

        // The stored time is marked as UTC before conversion, so ToLocalTime shifts it instead of
        // treating an unspecified value as already local.
        return rows.Select(x => new VehicleInspectionListItem
        {
            Id = x.Id,
            InspectionNumber = x.InspectionNumber,
            StartedAtLocal = DateTime.SpecifyKind(x.StartedAtUtc, DateTimeKind.Utc).ToLocalTime(),
            ReceptionNumber = x.ReceptionNumber,
            LicensePlate = x.LicensePlate,
            VehicleName = x.Make + " " + x.Model,
            CustomerName = x.CustomerName,
            Status = x.Status,
            CorrectCount = x.CorrectCount,
            RecommendedCount = x.RecommendedCount,
            UrgentCount = x.UrgentCount,
            PendingCount = x.PendingCount
        }).ToList();
    }

    /// <summary>
    /// Lists only active receptions, newest received first, with a display label joined by " · "
    /// from reception number, plate, make and model, and customer name.
    /// </summary>
    public async Task<IReadOnlyList<InspectionReceptionOption>> GetReceptionOptionsAsync(CancellationToken cancellationToken = default)
    {
        await using var db = _dbFactory.Create();
        return await db.VehicleReceptions
            .AsNoTracking()
            .Include(x => x.Vehicle).ThenInclude(x => x.Customer)
            .Where(x => x.IsActive)
            .OrderByDescending(x => x.ReceivedAtUtc)
            .Select(x => new InspectionReceptionOption
            {
                Id = x.Id,
                ReceptionNumber = x.ReceptionNumber,
                Display = x.ReceptionNumber + " · " + x.Vehicle.LicensePlate + " · " + x.Vehicle.Make + " " + x.Vehicle.Model + " · " + x.Vehicle.Customer.FirstName + " " + x.Vehicle.Customer.LastName
            })
            .ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Returns the new inspection Id on success, or a failure message if the reception is missing
    /// or inactive, or if it already has a non-cancelled active inspection.
    /// </summary>
    public async Task<OperationResult<int>> CreateFromReceptionAsync(int receptionId, int userId, CancellationToken cancellationToken = default)
    {
        await ServicePermissionGuard.RequireAsync(_dbFactory, userId, "INSPECTIONS.EDIT", cancellationToken);

        await using var db = _dbFactory.Create();
        var reception = await db.VehicleReceptions.FirstOrDefaultAsync(x => x.Id == receptionId && x.IsActive, cancellationToken);
        if (reception is null)
            return OperationResult<int>.Fail("La recepción seleccionada no existe o está inactiva.");

        // A reception may hold several inspections over time, but only those cancelled or inactive
        // stop blocking a new one.
        var activeInspection = await db.VehicleInspections.FirstOrDefaultAsync(x => x.VehicleReceptionId == receptionId && x.IsActive && x.Status != "Cancelada", cancellationToken);
        if (activeInspection is not null)
            return OperationResult<int>.Fail($"La recepción ya tiene la inspección activa {activeInspection.InspectionNumber}.");

        var entity = new VehicleInspection
        {
            VehicleReceptionId = receptionId,
            InspectionNumber = await GenerateNumberAsync(db, cancellationToken),
            StartedAtUtc = DateTime.UtcNow,
            Status = "En proceso",
            InspectedByUserId = userId
        };

        // Pre-incremented counter, so the first checklist item gets SortOrder 1 and the twentieth
        // gets 20.
        var order = 0;
        foreach (var (category, item) in DefaultChecklist)
        {
            entity.Items.Add(new InspectionItem { Category = category, ItemName = item, Status = "Pendiente", SortOrder = ++order });
        }

        db.VehicleInspections.Add(entity);
        reception.Status = "Inspección";
        reception.UpdatedAtUtc = DateTime.UtcNow;
        // One SaveChanges writes the inspection, its items and the reception status change
        // together; entity.Id is only populated after this call, which is why auditing follows it.
        await db.SaveChangesAsync(cancellationToken);
        await _auditService.WriteAsync(userId, "CREATE", nameof(VehicleInspection), entity.Id.ToString(), entity.InspectionNumber, cancellationToken);
        return OperationResult<int>.Ok(entity.Id);
    }

    /// <summary>
    /// Returns a detached graph with reception, vehicle, customer, items with their photos, and
    /// inspector, or null when the Id does not exist.
    /// </summary>
    public async Task<VehicleInspection?> GetAsync(int id, CancellationToken cancellationToken = default)
    {
        await using var db = _dbFactory.Create();
        return await db.VehicleInspections
            .AsNoTracking()
            .Include(x => x.VehicleReception).ThenInclude(x => x.Vehicle).ThenInclude(x => x.Customer)
            .Include(x => x.Items).ThenInclude(x => x.Photos)
            .Include(x => x.InspectedByUser)
            .FirstOrDefaultAsync(x => x.Id == id, cancellationToken);
    }

    /// <summary>
    /// Only Summary, Recommendations, Status and each item's status, notes and recommendation are
    /// copied from the incoming graph; other fields on it are ignored.
    /// </summary>
    public async Task<OperationResult> SaveAsync(VehicleInspection inspection, int userId, CancellationToken cancellationToken = default)
    {
        await ServicePermissionGuard.RequireAsync(_dbFactory, userId, "INSPECTIONS.EDIT", cancellationToken);

        await using var db = _dbFactory.Create();
        // Loaded with tracking so that the edits below are detected by SaveChanges.
        var entity = await db.VehicleInspections
            .Include(x => x.Items)
            .FirstOrDefaultAsync(x => x.Id == inspection.Id, cancellationToken);
        if (entity is null)
            return OperationResult.Fail("Inspección no encontrada.");

        entity.Summary = Clean(inspection.Summary);
        entity.Recommendations = Clean(inspection.Recommendations);
        // A null or blank status becomes "En proceso"; Trim is only reached when Clean found text.
        // Non-blank values are stored as given, without checking them against a list.
        entity.Status = Clean(inspection.Status).Length == 0 ? "En proceso" : inspection.Status.Trim();
        entity.UpdatedAtUtc = DateTime.UtcNow;

        // ToDictionary throws if the incoming items repeat an Id. Stored items with no match keep
        // their values, and incoming items with unknown Ids are ignored.
        var itemsById = inspection.Items.ToDictionary(x => x.Id);
        foreach (var item in entity.Items)
        {
            if (itemsById.TryGetValue(item.Id, out var updated))
            {
                item.Status = NormalizeStatus(updated.Status);
                item.TechnicianNotes = Clean(updated.TechnicianNotes);
                item.Recommendation = Clean(updated.Recommendation);
                item.UpdatedAtUtc = DateTime.UtcNow;
            }
        }

        // Returning Fail here happens before SaveChanges, so none of the edits above are
        // persisted.
        if (entity.Items.Any(x => x.Status == "Pendiente"))
        {
            if (entity.Status == "Completada")
                return OperationResult.Fail("No puede completar la inspección mientras existan puntos pendientes.");
            entity.CompletedAtUtc = null;
        }
        else if (entity.Status == "Completada")
        {
            // Keeps the first completion time when a completed inspection is saved again; any
            // other status with no pending items leaves CompletedAtUtc unchanged.
            entity.CompletedAtUtc ??= DateTime.UtcNow;
        }

        await db.SaveChangesAsync(cancellationToken);
        await _auditService.WriteAsync(userId, "UPDATE", nameof(VehicleInspection), entity.Id.ToString(), entity.InspectionNumber + " · " + entity.Status, cancellationToken);
        return OperationResult.Ok();
    }

    /// <summary>
    /// Returns how many photos were actually imported, which can be fewer than the files given and
    /// even zero, because missing or non-image paths are skipped.
    /// </summary>
    public async Task<OperationResult<int>> AddPhotosAsync(int inspectionItemId, IReadOnlyCollection<string> files, int userId, CancellationToken cancellationToken = default)
    {
        await ServicePermissionGuard.RequireAsync(_dbFactory, userId, "INSPECTIONS.EDIT", cancellationToken);

        if (files.Count == 0)
            return OperationResult<int>.Fail("Seleccione al menos una imagen.");

        await using var db = _dbFactory.Create();
        var item = await db.InspectionItems
            .Include(x => x.VehicleInspection)
            .FirstOrDefaultAsync(x => x.Id == inspectionItemId, cancellationToken);
        if (item is null)
            return OperationResult<int>.Fail("Punto de inspección no encontrado.");

        var imported = 0;
        // Files are copied to disk before the photo rows are saved.
        var importedPhotos = await ImportPhotosAsync(item.VehicleInspectionId, item.Id, files, cancellationToken);
        foreach (var photo in importedPhotos)
        {
            db.InspectionPhotos.Add(new InspectionPhoto
            {
                InspectionItemId = item.Id,
                FileName = photo.FileName,
                RelativePath = photo.RelativePath
            });
            imported++;
        }

        await db.SaveChangesAsync(cancellationToken);
        await _auditService.WriteAsync(userId, "ADD_PHOTO", nameof(InspectionItem), item.Id.ToString(), $"{imported} evidencia(s)", cancellationToken);
        return OperationResult<int>.Ok(imported);
    }

    /// <summary>
    /// Only the five exact, case-sensitive values survive after trimming; null, blank or anything
    /// else becomes "Pendiente", e.g. " urgente " trims to "urgente", which does not match
    /// "Urgente".
    /// </summary>
    private static string NormalizeStatus(string? value)
    {
        var cleaned = Clean(value);
        return cleaned is "Correcto" or "Recomendado" or "Urgente" or "No aplica" or "Pendiente" ? cleaned : "Pendiente";
    }

    private static Task<string> GenerateNumberAsync(LorveVoDbContext db, CancellationToken cancellationToken)
        => DocumentNumberGenerator.NextAsync(db, "DVI", cancellationToken);

    /// <summary>
    /// Copies each readable image into MediaRoot/Inspections/{inspectionId}/{itemId} and returns
    /// pairs of original file name and path relative to MediaRoot, ready to store on
    /// InspectionPhoto.
    /// </summary>
    private static async Task<List<(string FileName, string RelativePath)>> ImportPhotosAsync(int inspectionId, int itemId, IReadOnlyCollection<string> files, CancellationToken cancellationToken)
    {
        var result = new List<(string FileName, string RelativePath)>();
        // Invariant culture keeps the Ids as plain digits in the folder names regardless of the
        // machine's culture.
        var basePath = Path.Combine(StoragePaths.MediaRoot, "Inspections", inspectionId.ToString(System.Globalization.CultureInfo.InvariantCulture), itemId.ToString(System.Globalization.CultureInfo.InvariantCulture));
        Directory.CreateDirectory(basePath);

        var allowed = new[] { ".jpg", ".jpeg", ".png", ".webp", ".bmp" };
        // Paths that differ only in letter case are copied once.
        foreach (var source in files.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            // Cancellation is checked before each file; copies already made stay on disk and are
            // not added to the database.
            cancellationToken.ThrowIfCancellationRequested();
            if (!File.Exists(source)) continue;
            // Lowercased, so "photo.JPG" is accepted and saved with ".jpg".
            var extension = Path.GetExtension(source).ToLowerInvariant();
            if (!allowed.Contains(extension)) continue;

            var originalName = Path.GetFileName(source);
            // A 17-digit UTC timestamp, an underscore and a 32-character GUID keep stored names
            // unique, so File.Create never replaces an earlier photo.
            var safeName = DateTime.UtcNow.ToString("yyyyMMddHHmmssfff") + "_" + Guid.NewGuid().ToString("N") + extension;
            var target = Path.Combine(basePath, safeName);
            // Using declarations inside the loop close both streams at the end of each iteration.
            await using var input = File.OpenRead(source);
            await using var output = File.Create(target);
            await input.CopyToAsync(output, cancellationToken);
            result.Add((originalName, Path.Combine("Inspections", inspectionId.ToString(System.Globalization.CultureInfo.InvariantCulture), itemId.ToString(System.Globalization.CultureInfo.InvariantCulture), safeName)));
        }

        return result;
    }

    /// <summary>
    /// Collapses null, empty and whitespace-only text to an empty string and trims everything else,
    /// so stored text fields are never null.
    /// </summary>
    private static string Clean(string? value)
        => string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim();
}
