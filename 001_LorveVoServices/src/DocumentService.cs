/*
 * Keeps a register of stored files that may be linked to a customer, a vehicle or a related module
 * reference. It lists and totals active documents, supplies customer and vehicle choices, copies
 * new files to disk alongside a database row, resolves a document's file path and archives
 * documents. Only the path relative to StoragePaths.DocumentsRoot is saved, so
 * GetPhysicalPathAsync rebuilds the full path from that same root. Adding and archiving require
 * DOCUMENTS.EDIT and are audited. Archiving clears IsActive, which removes the document from
 * search, totals and path lookup.
 */
using System.Globalization;
using System.Security.Cryptography;
using LorveVo.Core.Entities;
using LorveVo.Data;
using LorveVo.Services.Models;
using LorveVo.Shared;
using Microsoft.EntityFrameworkCore;

namespace LorveVo.Services;

public sealed class DocumentService
{
    /// <summary>
    /// Every method opens its own short-lived context from this factory.
    /// </summary>
    private readonly DbContextFactory _dbFactory;
    private readonly AuditService _auditService;

    public DocumentService(DbContextFactory dbFactory, AuditService auditService)
    {
        _dbFactory = dbFactory;
        _auditService = auditService;
    }

    /// <summary>Active documents, newest first; the category "Todas" or a blank one lists every category.</summary>
    public async Task<IReadOnlyList<DocumentListItem>> SearchAsync(string? search, string? category, CancellationToken cancellationToken = default)
    {
        await using var db = _dbFactory.Create();
        var query = db.DocumentRecords.AsNoTracking().Where(x => x.IsActive);
        // The category is trimmed and compared exactly. "Todas " with a trailing space still lists
        // every category, while "todas" filters to a category of that name.
        var cat = (category ?? string.Empty).Trim();
        if (cat.Length > 0 && cat != "Todas")
            query = query.Where(x => x.Category == cat);
        var term = (search ?? string.Empty).Trim();
        if (term.Length > 0)
        {
            // Customer and vehicle are optional links; the null checks let documents without them
            // still match on the other fields.
            query = query.Where(x => x.DocumentNumber.Contains(term)
                                     || x.Title.Contains(term)
                                     || x.OriginalFileName.Contains(term)
                                     || x.RelatedReference.Contains(term)
                                     || (x.Customer != null && (x.Customer.FirstName.Contains(term) || x.Customer.LastName.Contains(term)))
                                     || (x.Vehicle != null && x.Vehicle.LicensePlate.Contains(term)));
        }

        // A missing customer or vehicle is projected as an empty string, so list rows never carry
        // null in those columns.
        var rows = await query.OrderByDescending(x => x.CreatedAtUtc)
            .Select(x => new
            {
                x.Id,
                x.DocumentNumber,
                x.Title,
                x.Category,
                x.OriginalFileName,
                Customer = x.Customer != null ? x.Customer.FirstName + " " + x.Customer.LastName : "",
                Vehicle = x.Vehicle != null ? x.Vehicle.LicensePlate : "",
                x.RelatedModule,
                x.RelatedReference,
                x.SizeBytes,
                x.CreatedAtUtc
            })
            .ToListAsync(cancellationToken);

        // The creation time is marked as UTC and converted to local time after loading.
        return rows.Select(x => new DocumentListItem(x.Id, x.DocumentNumber, x.Title, x.Category, x.OriginalFileName, x.Customer, x.Vehicle,
            x.RelatedModule, x.RelatedReference, x.SizeBytes, DateTime.SpecifyKind(x.CreatedAtUtc, DateTimeKind.Utc).ToLocalTime())).ToList();
    }

    public async Task<DocumentSummary> GetSummaryAsync(CancellationToken cancellationToken = default)
    {
        var now = DateTime.Now;
        // The month starts at 00:00 on day 1 in local time and is converted to UTC before
        // comparing. For example, with local time five hours behind UTC, the bound is 05:00 UTC on
        // the first.
        var monthUtc = new DateTime(now.Year, now.Month, 1, 0, 0, 0, DateTimeKind.Local).ToUniversalTime();
        await using var db = _dbFactory.Create();
        // The same filtered query runs three times, once per figure: all active documents, those
        // created since the month start, and their total size.
        var active = db.DocumentRecords.AsNoTracking().Where(x => x.IsActive);
        return new DocumentSummary(
            await active.CountAsync(cancellationToken),
            await active.CountAsync(x => x.CreatedAtUtc >= monthUtc, cancellationToken),
            await active.SumAsync(x => (long?)x.SizeBytes, cancellationToken) ?? 0L);
    }

    public async Task<IReadOnlyList<DocumentPartyOption>> GetCustomersAsync(CancellationToken cancellationToken = default)
    {
        await using var db = _dbFactory.Create();
        // Only active customers are listed, ordered by first name and then last name; the display
        // text is the two names joined by a space.
        return await db.Customers.AsNoTracking()
            .Where(x => x.IsActive)
            .OrderBy(x => x.FirstName).ThenBy(x => x.LastName)
            .Select(x => new DocumentPartyOption(x.Id, x.FirstName + " " + x.LastName))
            .ToListAsync(cancellationToken);
    }

    public async Task<IReadOnlyList<DocumentVehicleOption>> GetVehiclesAsync(CancellationToken cancellationToken = default)
    {
        await using var db = _dbFactory.Create();
        // Each option carries the owning CustomerId and the bare plate as well as the "plate ·
        // make model" text.
        return await db.Vehicles.AsNoTracking()
            .Where(x => x.IsActive)
            .OrderBy(x => x.LicensePlate)
            .Select(x => new DocumentVehicleOption(x.Id, x.CustomerId, x.LicensePlate + " · " + x.Make + " " + x.Model, x.LicensePlate))
            .ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Copies the source file under StoragePaths.DocumentsRoot (year\month\unique name) and records
    /// its size and SHA-256 digest, computed from the stored copy.
    /// </summary>
    public async Task<OperationResult<DocumentListItem>> AddAsync(DocumentCreateRequest request, int userId, CancellationToken cancellationToken = default)
    {
        await ServicePermissionGuard.RequireAsync(_dbFactory, userId, "DOCUMENTS.EDIT", cancellationToken);

        // These checks run in order and stop at the first failure: a blank or missing source path,
        // then a zero-length file, then a blank title. None of them touches the database.
        var source = (request.SourceFilePath ?? string.Empty).Trim();
        if (source.Length == 0 || !File.Exists(source))
            return OperationResult<DocumentListItem>.Fail("El archivo seleccionado no existe.");
        if (new FileInfo(source).Length == 0)
            return OperationResult<DocumentListItem>.Fail("El archivo seleccionado está vacío.");
        var title = (request.Title ?? string.Empty).Trim();
        if (title.Length == 0)
            return OperationResult<DocumentListItem>.Fail("Escriba un título para el documento.");

        await using var db = _dbFactory.Create();
        string customer = string.Empty, vehicle = string.Empty;
        // Customer and vehicle are looked up by Id with no IsActive filter, so inactive ones are
        // accepted. The names found are used only for the returned list item.
        if (request.CustomerId is not null)
        {
            var name = await db.Customers.Where(x => x.Id == request.CustomerId).Select(x => x.FirstName + " " + x.LastName).FirstOrDefaultAsync(cancellationToken);
            if (name is null)
                return OperationResult<DocumentListItem>.Fail("El cliente seleccionado no existe.");
            customer = name;
        }
        if (request.VehicleId is not null)
        {
            var plate = await db.Vehicles.Where(x => x.Id == request.VehicleId).Select(x => x.LicensePlate).FirstOrDefaultAsync(cancellationToken);
            if (plate is null)
                return OperationResult<DocumentListItem>.Fail("El vehículo seleccionado no existe.");
            vehicle = plate;
        }

        // Blank optional texts are stored as empty strings and a blank category as "Otro"; only
        // the file name, without its folder, is kept from the source path.
        var entity = new DocumentRecord
        {
            DocumentNumber = await DocumentNumberGenerator.NextAsync(db, "DOC", cancellationToken),
            Title = title,
            Category = string.IsNullOrWhiteSpace(request.Category) ? "Otro" : request.Category.Trim(),
            OriginalFileName = Path.GetFileName(source),
            RelatedModule = (request.RelatedModule ?? string.Empty).Trim(),
            RelatedReference = (request.RelatedReference ?? string.Empty).Trim(),
            Notes = (request.Notes ?? string.Empty).Trim(),
            CustomerId = request.CustomerId,
            VehicleId = request.VehicleId,
            CreatedByUserId = userId,
            CreatedAtUtc = DateTime.UtcNow
        };

        // The folder is the UTC year and month of CreatedAtUtc, as yyyy\MM, and it is created if
        // missing.
        var folder = Path.Combine(entity.CreatedAtUtc.ToString("yyyy", CultureInfo.InvariantCulture), entity.CreatedAtUtc.ToString("MM", CultureInfo.InvariantCulture));
        Directory.CreateDirectory(Path.Combine(StoragePaths.DocumentsRoot, folder));
        // The stored name is a fresh UTC timestamp to the millisecond, an underscore, a
        // 32-hex-digit GUID and the lower-cased source extension, so "Report.PDF" ends in
        // "_<guid>.pdf". The timestamp is taken separately from CreatedAtUtc.
        entity.RelativePath = Path.Combine(folder, DateTime.UtcNow.ToString("yyyyMMddHHmmssfff", CultureInfo.InvariantCulture) + "_" + Guid.NewGuid().ToString("N") + Path.GetExtension(source).ToLowerInvariant());
        var target = Path.Combine(StoragePaths.DocumentsRoot, entity.RelativePath);
        // Both streams are closed when the copy ends, so the stored file is complete before it is
        // reopened for measuring.
        await using (var input = File.OpenRead(source))
        await using (var output = File.Create(target))
            await input.CopyToAsync(output, cancellationToken);
        // The size and the SHA-256 digest are taken from the stored copy, not the source, and the
        // digest is kept as lowercase hex.
        await using (var stored = File.OpenRead(target))
        {
            entity.SizeBytes = stored.Length;
            entity.Sha256 = Convert.ToHexString(await SHA256.HashDataAsync(stored, cancellationToken)).ToLowerInvariant();
        }

        // The file is written before the row is saved, so a failed save leaves the copied file on
        // disk without a record.
        db.DocumentRecords.Add(entity);
        await db.SaveChangesAsync(cancellationToken);
        await _auditService.WriteAsync(userId, "CREATE", nameof(DocumentRecord), entity.Id.ToString(), $"{entity.DocumentNumber} · {entity.OriginalFileName} · SHA-256 {entity.Sha256}", cancellationToken);
        // The returned item is built from the new entity and the names looked up earlier, without
        // another query.
        return OperationResult<DocumentListItem>.Ok(new DocumentListItem(entity.Id, entity.DocumentNumber, entity.Title, entity.Category, entity.OriginalFileName,
            customer, vehicle, entity.RelatedModule, entity.RelatedReference, entity.SizeBytes, entity.CreatedAtUtc.ToLocalTime()));
    }

    public async Task<OperationResult<string>> GetPhysicalPathAsync(int id, CancellationToken cancellationToken = default)
    {
        await using var db = _dbFactory.Create();
        // An inactive document is treated as missing; reading a path needs no permission check.
        var relativePath = await db.DocumentRecords.AsNoTracking()
            .Where(x => x.Id == id && x.IsActive)
            .Select(x => x.RelativePath)
            .FirstOrDefaultAsync(cancellationToken);
        if (relativePath is null)
            return OperationResult<string>.Fail("Documento no encontrado.");

        // The relative path is resolved under the current DocumentsRoot. A row whose file is gone
        // yields a failure instead of a path.
        var path = Path.Combine(StoragePaths.DocumentsRoot, relativePath);
        return File.Exists(path)
            ? OperationResult<string>.Ok(path)
            : OperationResult<string>.Fail("El archivo físico del documento no está disponible.");
    }

    /// <summary>Hides the document from the centre; the stored file is kept for traceability.</summary>
    public async Task<OperationResult> ArchiveAsync(int id, int userId, CancellationToken cancellationToken = default)
    {
        await ServicePermissionGuard.RequireAsync(_dbFactory, userId, "DOCUMENTS.EDIT", cancellationToken);

        await using var db = _dbFactory.Create();
        var entity = await db.DocumentRecords.FirstOrDefaultAsync(x => x.Id == id && x.IsActive, cancellationToken);
        if (entity is null)
            return OperationResult.Fail("Documento no encontrado.");

        // Only the flag and the update time change, so the row and the stored file remain.
        // Archiving the same document again reports it as not found.
        entity.IsActive = false;
        entity.UpdatedAtUtc = DateTime.UtcNow;
        await db.SaveChangesAsync(cancellationToken);
        await _auditService.WriteAsync(userId, "ARCHIVE", nameof(DocumentRecord), id.ToString(), entity.DocumentNumber, cancellationToken);
        return OperationResult.Ok();
    }
}
