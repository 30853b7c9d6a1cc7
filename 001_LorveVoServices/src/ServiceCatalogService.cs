/*
 * Keeps a catalog of service items in the database: it reads active items, summarizes them, and
 * creates, updates or archives them. Each method opens its own context from the factory and
 * disposes it when it ends. Writes first pass the permission guard, then validate and normalize
 * the input, save, and only then write an audit entry. Archiving only clears IsActive, and every
 * query except code generation filters on IsActive, so archived items drop out of search, summary,
 * lookup and the duplicate check.
 */
using LorveVo.Core.Entities;
using LorveVo.Data;
using LorveVo.Services.Models;
using LorveVo.Shared;
using Microsoft.EntityFrameworkCore;

namespace LorveVo.Services;

public sealed class ServiceCatalogService
{
    private readonly DbContextFactory _dbFactory;
    private readonly AuditService _audit;

    public ServiceCatalogService(DbContextFactory dbFactory, AuditService audit)
    {
        _dbFactory = dbFactory;
        _audit = audit;
    }

    public async Task<string> GetNextCodeAsync(CancellationToken ct = default)
    {
        await using var db = _dbFactory.Create();
        // Reads codes without filtering on IsActive, so codes of archived items also reach the
        // generator.
        var codes = await db.ServiceCatalogItems.AsNoTracking().Select(x => x.Code).ToListAsync(ct);
        return SequentialCodeGenerator.Next("SRV", codes, 6);
    }

    public async Task<IReadOnlyList<ServiceCatalogListItem>> SearchAsync(string? search = null, string? category = null, CancellationToken ct = default)
    {
        var term = (search ?? string.Empty).Trim();
        var cat = (category ?? string.Empty).Trim();
        await using var db = _dbFactory.Create();
        var q = db.ServiceCatalogItems.AsNoTracking().Where(x => x.IsActive);
        // A blank category, or "Todas" in any casing, applies no category filter.
        if (cat.Length > 0 && !cat.Equals("Todas", StringComparison.OrdinalIgnoreCase)) q = q.Where(x => x.Category == cat);
        // The trimmed term is matched as a substring of code, name, description or category, on
        // top of any category filter.
        if (term.Length > 0) q = q.Where(x => x.Code.Contains(term) || x.Name.Contains(term) || x.Description.Contains(term) || x.Category.Contains(term));
        return await q.OrderBy(x => x.Category).ThenBy(x => x.Name)
            .Select(x => new ServiceCatalogListItem(x.Id, x.Code, x.Name, x.Category, x.ItemType, x.Description, x.StandardHours, x.DefaultPrice, x.IsTaxable)).ToListAsync(ct);
    }

    public async Task<ServiceCatalogSummary> GetSummaryAsync(CancellationToken ct = default)
    {
        await using var db = _dbFactory.Create();
        var q = db.ServiceCatalogItems.AsNoTracking().Where(x => x.IsActive);
        var total = await q.CountAsync(ct);
        // Only these two type strings are counted separately, so "Pieza" and "Otro" items appear
        // only in the total.
        var labor = await q.CountAsync(x => x.ItemType == "Mano de obra", ct);
        var services = await q.CountAsync(x => x.ItemType == "Servicio", ct);
        // AverageAsync throws on an empty sequence, so an empty catalog returns 0 without running
        // it.
        var avg = total == 0 ? 0m : await q.AverageAsync(x => x.DefaultPrice, ct);
        return new ServiceCatalogSummary(total, labor, services, avg);
    }

    public async Task<ServiceCatalogItem?> GetAsync(int id, CancellationToken ct = default)
    {
        await using var db = _dbFactory.Create();
        return await db.ServiceCatalogItems.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id && x.IsActive, ct);
    }

    public async Task<OperationResult> SaveAsync(ServiceCatalogSaveRequest request, int userId, CancellationToken ct = default)
    {
        // A denied or inactive user gets an exception here, while invalid input below gets a
        // failed OperationResult.
        await ServicePermissionGuard.RequireAsync(_dbFactory, userId, "SERVICE_CATALOG.EDIT", ct);

        // The code is trimmed and uppercased before checking and storing, so " srv001 " and
        // "SRV001" count as the same code.
        var code = Clean(request.Code).ToUpperInvariant();
        var name = Clean(request.Name);
        if (code.Length < 2) return OperationResult.Fail("Introduzca un código de servicio válido.");
        if (name.Length < 2) return OperationResult.Fail("Introduzca el nombre del servicio.");
        if (request.DefaultPrice < 0m) return OperationResult.Fail("El precio no puede ser negativo.");
        if (request.StandardHours < 0m) return OperationResult.Fail("Las horas estándar no pueden ser negativas.");

        await using var db = _dbFactory.Create();
        // Only active items count as duplicates, and the item being edited is excluded. For
        // example, saving Id 5 with its own code passes because x.Id != 5.
        var duplicated = await db.ServiceCatalogItems.AnyAsync(x => x.Code == code && x.IsActive && (!request.Id.HasValue || x.Id != request.Id.Value), ct);
        if (duplicated) return OperationResult.Fail("Ya existe un servicio activo con ese código.");

        ServiceCatalogItem entity;
        string action;
        if (request.Id.HasValue)
        {
            // An Id that points to a missing or archived item throws here instead of returning
            // Fail.
            entity = await db.ServiceCatalogItems.FirstOrDefaultAsync(x => x.Id == request.Id && x.IsActive, ct) ?? throw new InvalidOperationException("Servicio no encontrado.");
            action = "UPDATE";
            // Only updates set UpdatedAtUtc, and new items keep the entity's default.
            entity.UpdatedAtUtc = DateTime.UtcNow;
        }
        else
        {
            entity = new ServiceCatalogItem();
            db.ServiceCatalogItems.Add(entity);
            action = "CREATE";
        }

        entity.Code = code;
        entity.Name = name;
        entity.Category = Clean(request.Category);
        entity.ItemType = NormalizeType(request.ItemType);
        entity.Description = Clean(request.Description);
        // decimal.Round uses midpoint-to-even, so 1.005 becomes 1.00 and 1.015 becomes 1.02.
        entity.StandardHours = decimal.Round(request.StandardHours, 2);
        entity.DefaultPrice = decimal.Round(request.DefaultPrice, 2);
        entity.IsTaxable = request.IsTaxable;
        entity.Notes = Clean(request.Notes);
        await db.SaveChangesAsync(ct);
        // The audit runs only after a successful save, and the price is formatted in the current
        // culture's currency.
        await _audit.WriteAsync(userId, action, nameof(ServiceCatalogItem), entity.Id.ToString(), $"{entity.Code} · {entity.Name} · {entity.DefaultPrice:C2}", ct);
        return OperationResult.Ok();
    }

    public async Task<OperationResult> ArchiveAsync(int id, int userId, CancellationToken ct = default)
    {
        await ServicePermissionGuard.RequireAsync(_dbFactory, userId, "SERVICE_CATALOG.EDIT", ct);
        await using var db = _dbFactory.Create();
        var entity = await db.ServiceCatalogItems.FirstOrDefaultAsync(x => x.Id == id && x.IsActive, ct);
        if (entity is null) return OperationResult.Fail("Servicio no encontrado.");
        // Archiving keeps the row, and the cleared flag hides it from every active-only query.
        entity.IsActive = false;
        entity.UpdatedAtUtc = DateTime.UtcNow;
        await db.SaveChangesAsync(ct);
        await _audit.WriteAsync(userId, "ARCHIVE", nameof(ServiceCatalogItem), entity.Id.ToString(), entity.Code, ct);
        return OperationResult.Ok();
    }

    private static string Clean(string? value) => (value ?? string.Empty).Trim();
    /// <summary>
    /// Matching is exact and case-sensitive, so null, unknown values or other casings all become
    /// "Servicio".
    /// </summary>
    private static string NormalizeType(string? value) => value is "Mano de obra" or "Servicio" or "Pieza" or "Otro" ? value : "Servicio";
}
