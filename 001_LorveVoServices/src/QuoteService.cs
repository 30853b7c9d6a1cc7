/*
 * Manages repair quotes built on vehicle receptions: searching them, creating a draft from a
 * reception, loading one with its lines, editing the header, adding and soft-removing lines, and
 * recording the customer's approval or rejection. Each method opens its own short-lived context
 * from the factory, so no tracked state carries over between calls. The write paths first pass a
 * permission check for the user, then load the quote and refuse changes once its status is
 * "Aprobada" or "Rechazada". They recompute totals through Recalculate before saving, and write an
 * audit entry only after the save returns. Catalog additions look up a catalog entry and then hand
 * off to the same line-adding path.
 */
using LorveVo.Core.Entities;
using LorveVo.Data;
using LorveVo.Services.Models;
using LorveVo.Shared;
using Microsoft.EntityFrameworkCore;

namespace LorveVo.Services;

public sealed class QuoteService
{
    private readonly DbContextFactory dbFactory;
    private readonly AuditService auditService;
    public QuoteService(DbContextFactory dbFactory, AuditService auditService) { this.dbFactory = dbFactory; this.auditService = auditService; }
    /// <summary>
    /// A null or blank search becomes an empty term, which returns every active quote. Otherwise
    /// the term is matched as a substring against the quote number, reception number, plate, VIN,
    /// make, model, and the "First Last" customer name. Results come back newest first.
    /// </summary>
    public async Task<IReadOnlyList<QuoteListItem>> SearchAsync(string? search, CancellationToken cancellationToken = default)
    {
        var term = (search ?? string.Empty).Trim();
        await using var db = dbFactory.Create();
        var query = db.Quotes.AsNoTracking().Where(x => x.IsActive);
        if (term.Length > 0) query = query.Where(x => x.QuoteNumber.Contains(term) || x.VehicleReception.ReceptionNumber.Contains(term) || x.VehicleReception.Vehicle.LicensePlate.Contains(term) || x.VehicleReception.Vehicle.Vin.Contains(term) || x.VehicleReception.Vehicle.Make.Contains(term) || x.VehicleReception.Vehicle.Model.Contains(term) || (x.VehicleReception.Vehicle.Customer.FirstName + " " + x.VehicleReception.Vehicle.Customer.LastName).Contains(term));
        // The projection runs in the database. A quote with no linked diagnostic gets an empty
        // diagnostic number rather than null.
        var rows = await query.OrderByDescending(x => x.QuoteDateUtc).Select(x => new { x.Id, x.QuoteNumber, x.QuoteDateUtc, x.Status, x.TotalAmount, x.VehicleReception.ReceptionNumber, x.VehicleReception.Vehicle.LicensePlate, x.VehicleReception.Vehicle.Make, x.VehicleReception.Vehicle.Model, CustomerName = x.VehicleReception.Vehicle.Customer.FirstName + " " + x.VehicleReception.Vehicle.Customer.LastName, DiagnosticNumber = x.VehicleDiagnostic == null ? "" : x.VehicleDiagnostic.DiagnosticNumber }).ToListAsync(cancellationToken);
        // The stored date is marked as UTC before ToLocalTime, so the conversion treats it as UTC
        // whatever kind it is read back with.
        return rows.Select(x => new QuoteListItem { Id = x.Id, QuoteNumber = x.QuoteNumber, QuoteDateLocal = DateTime.SpecifyKind(x.QuoteDateUtc, DateTimeKind.Utc).ToLocalTime(), ReceptionNumber = x.ReceptionNumber, LicensePlate = x.LicensePlate, VehicleName = x.Make + " " + x.Model, CustomerName = x.CustomerName, Status = x.Status, TotalAmount = x.TotalAmount, DiagnosticNumber = x.DiagnosticNumber }).ToList();
    }
    public async Task<IReadOnlyList<QuoteReceptionOption>> GetReceptionOptionsAsync(CancellationToken cancellationToken = default)
    {
        await using var db = dbFactory.Create();
        // Lists only active receptions that are not delivered ("Entregado") or cancelled
        // ("Cancelado"), newest first. Each option's label joins the reception number, plate, make
        // and model, and customer name with " · ".
        return await db.VehicleReceptions.AsNoTracking().Include(x => x.Vehicle).ThenInclude(x => x.Customer).Where(x => x.IsActive && x.Status != "Entregado" && x.Status != "Cancelado").OrderByDescending(x => x.ReceivedAtUtc).Select(x => new QuoteReceptionOption { Id = x.Id, Display = x.ReceptionNumber + " · " + x.Vehicle.LicensePlate + " · " + x.Vehicle.Make + " " + x.Vehicle.Model + " · " + x.Vehicle.Customer.FirstName + " " + x.Vehicle.Customer.LastName }).ToListAsync(cancellationToken);
    }
    /// <summary>
    /// Requires QUOTES.EDIT. Returns the new quote's id, or a failure if the reception is missing
    /// or inactive.
    /// </summary>
    public async Task<OperationResult<int>> CreateFromReceptionAsync(int receptionId, int userId, CancellationToken cancellationToken = default)
    {
        await ServicePermissionGuard.RequireAsync(dbFactory, userId, "QUOTES.EDIT", cancellationToken);
        await using var db = dbFactory.Create();
        var reception = await db.VehicleReceptions.Include(x => x.Diagnostics).FirstOrDefaultAsync(x => x.Id == receptionId && x.IsActive, cancellationToken);
        if (reception is null) return OperationResult<int>.Fail("La recepción seleccionada no existe o está inactiva.");
        // Picks the most recently started active diagnostic that is not cancelled. If there is
        // none, the quote has no diagnostic and its notes start empty.
        var latestDiagnostic = reception.Diagnostics.Where(x => x.IsActive && x.Status != "Cancelado").OrderByDescending(x => x.StartedAtUtc).FirstOrDefault();
        // The number comes from the "COT" sequence, using the same context. The quote opens as a
        // "Borrador" draft with a 0% tax rate and is valid for 15 days from creation.
        var entity = new Quote { VehicleReceptionId = reception.Id, VehicleDiagnosticId = latestDiagnostic?.Id, QuoteNumber = await GenerateNumberAsync(db, cancellationToken), QuoteDateUtc = DateTime.UtcNow, ValidUntilUtc = DateTime.UtcNow.AddDays(15), Status = "Borrador", TaxRate = 0m, Notes = latestDiagnostic?.RecommendedSolution ?? string.Empty, Terms = "Cotización válida hasta la fecha indicada. Los trabajos adicionales requieren autorización del cliente.", CreatedByUserId = userId };
        db.Quotes.Add(entity);
        await db.SaveChangesAsync(cancellationToken);
        // The audit entry uses entity.Id, which SaveChangesAsync has just filled in.
        await auditService.WriteAsync(userId, "CREATE", nameof(Quote), entity.Id.ToString(), entity.QuoteNumber, cancellationToken);
        return OperationResult<int>.Ok(entity.Id);
    }
    public async Task<Quote?> GetAsync(int id, CancellationToken cancellationToken = default)
    {
        await using var db = dbFactory.Create();
        // Only active lines are included, ordered by SortOrder. The result is untracked and is
        // null for a missing or inactive quote; SaveHeaderAsync accepts such a detached object
        // back as its source.
        return await db.Quotes.AsNoTracking().Include(x => x.VehicleReception).ThenInclude(x => x.Vehicle).ThenInclude(x => x.Customer).Include(x => x.VehicleDiagnostic).Include(x => x.Items.Where(i => i.IsActive).OrderBy(i => i.SortOrder)).Include(x => x.CreatedByUser).FirstOrDefaultAsync(x => x.Id == id && x.IsActive, cancellationToken);
    }
    public async Task<OperationResult> SaveHeaderAsync(Quote source, int userId, CancellationToken cancellationToken = default)
    {
        await ServicePermissionGuard.RequireAsync(dbFactory, userId, "QUOTES.EDIT", cancellationToken);
        await using var db = dbFactory.Create();
        var entity = await db.Quotes.Include(x => x.Items).FirstOrDefaultAsync(x => x.Id == source.Id && x.IsActive, cancellationToken);
        if (entity is null) return OperationResult.Fail("Cotización no encontrada.");
        // The caller's RowVersion becomes the original value, so the save's concurrency check
        // compares against the version the user loaded. Without it, the check uses the freshly
        // read version and an intervening edit goes undetected.
        if (source.RowVersion is { Length: > 0 }) db.Entry(entity).Property(x => x.RowVersion).OriginalValue = source.RowVersion;
        if (entity.Status is "Aprobada" or "Rechazada") return OperationResult.Fail("Una cotización aprobada o rechazada no puede modificarse. Cree una nueva revisión si necesita cambios.");
        var status = NormalizeStatus(source.Status);
        // Only RecordDecisionAsync can set a final status, so the header form cannot approve or
        // reject a quote.
        if (status is "Aprobada" or "Rechazada") return OperationResult.Fail("La aprobación o el rechazo de la cotización debe registrarse como decisión del cliente.");
        // A negative discount becomes 0 and the tax rate is clamped to 0–100. Recalculate runs
        // after both are assigned, so totals reflect the new values.
        entity.ValidUntilUtc = source.ValidUntilUtc; entity.DiscountAmount = Math.Max(0, source.DiscountAmount); entity.TaxRate = Math.Clamp(source.TaxRate, 0m, 100m); entity.Notes = Clean(source.Notes); entity.Terms = Clean(source.Terms); entity.Status = status; Recalculate(entity); entity.UpdatedAtUtc = DateTime.UtcNow;
        try { await db.SaveChangesAsync(cancellationToken); }
        catch (DbUpdateConcurrencyException) { return OperationResult.Fail("La cotización fue modificada por otro usuario. Recárguela antes de guardar nuevamente."); }
        // The audit detail formats the total as currency in the current culture.
        await auditService.WriteAsync(userId, "UPDATE", nameof(Quote), entity.Id.ToString(), $"{entity.QuoteNumber} · {entity.TotalAmount:C2}", cancellationToken); return OperationResult.Ok();
    }
    /// <summary>
    /// Input is validated before any database access: the description must be at least 2 characters
    /// after trimming, quantity must be positive, and the unit price must not be negative.
    /// </summary>
    public async Task<OperationResult> AddItemAsync(int quoteId, string itemType, string code, string description, decimal quantity, decimal unitPrice, bool taxable, int userId, CancellationToken cancellationToken = default)
    {
        await ServicePermissionGuard.RequireAsync(dbFactory, userId, "QUOTES.EDIT", cancellationToken);
        var desc = Clean(description); if (desc.Length < 2) return OperationResult.Fail("Introduzca una descripción para el concepto."); if (quantity <= 0) return OperationResult.Fail("La cantidad debe ser mayor que cero."); if (unitPrice < 0) return OperationResult.Fail("El precio unitario no puede ser negativo.");
        await using var db = dbFactory.Create();
        var quote = await db.Quotes.Include(x => x.Items).FirstOrDefaultAsync(x => x.Id == quoteId && x.IsActive, cancellationToken);
        if (quote is null) return OperationResult.Fail("Cotización no encontrada."); if (quote.Status is "Aprobada" or "Rechazada") return OperationResult.Fail("La cotización ya tiene una decisión final y no puede editarse.");
        // Quantity and price are rounded to 2 decimals, and LineTotal is the product of the stored
        // values. A new line sorts after the highest active line, so a removed line leaves no
        // repeated number.
        var item = new QuoteItem { QuoteId = quote.Id, ItemType = NormalizeItemType(itemType), Code = Clean(code).ToUpperInvariant(), Description = desc, Quantity = decimal.Round(quantity, 2), UnitPrice = decimal.Round(unitPrice, 2), LineTotal = decimal.Round(decimal.Round(quantity, 2) * decimal.Round(unitPrice, 2), 2), IsTaxable = taxable, SortOrder = (quote.Items.Where(x => x.IsActive).Max(x => (int?)x.SortOrder) ?? 0) + 1 };
        // The line is added to the loaded Items collection before Recalculate, which sums over
        // that collection, so the totals saved here account for it.
        quote.Items.Add(item); Recalculate(quote); quote.UpdatedAtUtc = DateTime.UtcNow; await db.SaveChangesAsync(cancellationToken); await auditService.WriteAsync(userId, "ADD_ITEM", nameof(Quote), quote.Id.ToString(), item.ItemType + " · " + item.Description, cancellationToken); return OperationResult.Ok();
    }
    public async Task<OperationResult> RemoveItemAsync(int itemId, int userId, CancellationToken cancellationToken = default)
    {
        await ServicePermissionGuard.RequireAsync(dbFactory, userId, "QUOTES.EDIT", cancellationToken);
        await using var db = dbFactory.Create();
        // Loading the parent quote with all its lines lets Recalculate see the sibling lines after
        // this one is deactivated.
        var item = await db.QuoteItems.Include(x => x.Quote).ThenInclude(x => x.Items).FirstOrDefaultAsync(x => x.Id == itemId && x.IsActive, cancellationToken);
        if (item is null) return OperationResult.Fail("Concepto no encontrado."); if (item.Quote.Status is "Aprobada" or "Rechazada") return OperationResult.Fail("La cotización ya tiene una decisión final y no puede editarse.");
        // Removal is a soft delete. IsActive is cleared before Recalculate so the line drops out
        // of every subtotal.
        item.IsActive = false; item.UpdatedAtUtc = DateTime.UtcNow; Recalculate(item.Quote); item.Quote.UpdatedAtUtc = DateTime.UtcNow; await db.SaveChangesAsync(cancellationToken); await auditService.WriteAsync(userId, "REMOVE_ITEM", nameof(Quote), item.QuoteId.ToString(), item.Description, cancellationToken); return OperationResult.Ok();
    }
    public async Task<OperationResult> RecordDecisionAsync(int quoteId, bool approved, string? notes, int userId, CancellationToken cancellationToken = default)
    {
        // Deciding needs QUOTES.APPROVE, a different permission from the editing paths.
        await ServicePermissionGuard.RequireAsync(dbFactory, userId, "QUOTES.APPROVE", cancellationToken);
        await using var db = dbFactory.Create();
        var quote = await db.Quotes.Include(x => x.Items).Include(x => x.VehicleReception).FirstOrDefaultAsync(x => x.Id == quoteId && x.IsActive, cancellationToken);
        // As on the edit paths, a quote with a final decision cannot be decided again.
        if (quote is null) return OperationResult.Fail("Cotización no encontrada."); if (quote.Status is "Aprobada" or "Rechazada") return OperationResult.Fail("La cotización ya tiene una decisión final."); if (!quote.Items.Any(x => x.IsActive)) return OperationResult.Fail("No puede aprobar o rechazar una cotización sin conceptos.");
        quote.Status = approved ? "Aprobada" : "Rechazada"; quote.DecisionAtUtc = DateTime.UtcNow; quote.DecisionNotes = Clean(notes); quote.UpdatedAtUtc = DateTime.UtcNow;
        // Approval also moves the reception to "Aprobado". A rejection leaves the reception's
        // status unchanged.
        if (approved) quote.VehicleReception.Status = "Aprobado";
        await db.SaveChangesAsync(cancellationToken); await auditService.WriteAsync(userId, approved ? "APPROVE" : "REJECT", nameof(Quote), quote.Id.ToString(), quote.QuoteNumber, cancellationToken); return OperationResult.Ok();
    }
    /// <summary>
    /// Recomputes the subtotals, tax and total from active lines only. Example: a taxable labor
    /// line of 100, a non-taxable part of 50, a discount of 30 and a 16% rate give a subtotal of
    /// 150 and a taxable base of 100 − 30×(100/150) = 80. Tax is then 12.80 and the total 150 − 30
    /// + 12.80 = 132.80.
    /// </summary>
    private static void Recalculate(Quote quote)
    {
        var items = quote.Items.Where(x => x.IsActive).ToList();
        quote.LaborSubtotal = items.Where(x => x.ItemType == "Mano de obra").Sum(x => x.LineTotal);
        quote.PartsSubtotal = items.Where(x => x.ItemType == "Pieza").Sum(x => x.LineTotal);
        // Every type other than labor and parts, including "Servicio" and "Otro", counts as other.
        quote.OtherSubtotal = items.Where(x => x.ItemType != "Mano de obra" && x.ItemType != "Pieza").Sum(x => x.LineTotal);
        var subtotal = quote.LaborSubtotal + quote.PartsSubtotal + quote.OtherSubtotal;
        // The discount is capped at the subtotal, so a discount of 200 on a subtotal of 150
        // applies as 150.
        var discount = Math.Min(Math.Max(0, quote.DiscountAmount), subtotal);
        var taxable = items.Where(x => x.IsTaxable).Sum(x => x.LineTotal);
        // The discount is spread over taxable and non-taxable amounts in proportion, so only the
        // taxable share of it lowers the tax base.
        if (subtotal > 0 && discount > 0) taxable = Math.Max(0, taxable - (discount * (taxable / subtotal)));
        quote.TaxAmount = decimal.Round(taxable * (quote.TaxRate / 100m), 2);
        quote.TotalAmount = decimal.Round(subtotal - discount + quote.TaxAmount, 2);
    }
    private static Task<string> GenerateNumberAsync(LorveVoDbContext db, CancellationToken cancellationToken) => DocumentNumberGenerator.NextAsync(db, "COT", cancellationToken);
    /// <summary>
    /// Matching is exact. Any unrecognised value, including null, falls back to "Borrador".
    /// </summary>
    private static string NormalizeStatus(string? value){ var v=Clean(value); return v is "Borrador" or "Enviada" or "Aprobada" or "Rechazada" or "Vencida"? v : "Borrador"; }
    /// <summary>
    /// Any unrecognised item type, including null, becomes "Servicio".
    /// </summary>
    private static string NormalizeItemType(string? value){ var v=Clean(value); return v is "Mano de obra" or "Pieza" or "Servicio" or "Otro" ? v : "Servicio"; }
    /// <summary>
    /// Active catalog entries, ordered by category and then name.
    /// </summary>
    public async Task<IReadOnlyList<ServiceCatalogListItem>> GetCatalogOptionsAsync(CancellationToken cancellationToken=default){ await using var db=dbFactory.Create(); return await db.ServiceCatalogItems.AsNoTracking().Where(x=>x.IsActive).OrderBy(x=>x.Category).ThenBy(x=>x.Name).Select(x=>new ServiceCatalogListItem(x.Id,x.Code,x.Name,x.Category,x.ItemType,x.Description,x.StandardHours,x.DefaultPrice,x.IsTaxable)).ToListAsync(cancellationToken); }
    /// <summary>
    /// The permission is checked here and again inside AddItemAsync, which also validates the
    /// quantity. The line uses the catalog's type, code, default price and tax flag, and its
    /// description is the name alone or "name · description".
    /// </summary>
    public async Task<OperationResult> AddCatalogItemAsync(int quoteId,int catalogItemId,decimal quantity,int userId,CancellationToken cancellationToken=default){ await ServicePermissionGuard.RequireAsync(dbFactory,userId,"QUOTES.EDIT",cancellationToken); await using var db=dbFactory.Create(); ServiceCatalogItem? item=await db.ServiceCatalogItems.AsNoTracking().FirstOrDefaultAsync(x=>x.Id==catalogItemId && x.IsActive,cancellationToken); if(item is null) return OperationResult.Fail("El servicio de catálogo ya no está disponible."); return await AddItemAsync(quoteId,item.ItemType,item.Code,string.IsNullOrWhiteSpace(item.Description)?item.Name:item.Name+" · "+item.Description,quantity,item.DefaultPrice,item.IsTaxable,userId,cancellationToken); }
    /// <summary>
    /// Null or whitespace-only input becomes an empty string. Anything else is trimmed.
    /// </summary>
    private static string Clean(string? value)=>string.IsNullOrWhiteSpace(value)?string.Empty:value.Trim();
}
