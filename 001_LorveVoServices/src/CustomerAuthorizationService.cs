/*
 * Lets workshop staff ask a customer to approve or reject a quote with a 6-digit code, and lists
 * and counts those requests. CreateAsync and RegenerateCodeAsync hand the plain code back to the
 * caller and keep only its hash and a short hint on the ServiceAuthorization row. DecideAsync
 * hashes the code the customer gives and compares it with that hash. A decision is written to the
 * authorization, its quote and, on approval, the vehicle reception in a single save. Each method
 * opens its own short-lived context from the factory, and the three writing methods check the
 * CUSTOMER_APPROVAL.EDIT permission before touching data.
 */
using System.Security.Cryptography;
using System.Text;
using LorveVo.Core.Entities;
using LorveVo.Data;
using LorveVo.Services.Models;
using LorveVo.Shared;
using Microsoft.EntityFrameworkCore;

namespace LorveVo.Services;

/// <summary>
/// Customer approval of a quote: the workshop issues a 6-digit code that the customer gives back to
/// approve or reject. Only the code's SHA-256 digest and a hint of its last two digits are stored.
/// </summary>
public sealed class CustomerAuthorizationService
{
    private readonly DbContextFactory _dbFactory;
    private readonly AuditService _auditService;

    public CustomerAuthorizationService(DbContextFactory dbFactory, AuditService auditService)
    {
        _dbFactory = dbFactory;
        _auditService = auditService;
    }

    /// <summary>Undecided quotes with items and no pending authorization, newest first.</summary>
    public async Task<IReadOnlyList<AuthorizationQuoteCandidate>> GetQuoteCandidatesAsync(string? search, CancellationToken cancellationToken = default)
    {
        await using var db = _dbFactory.Create();
        // The pending-authorization test is a correlated subquery in the same SQL statement. A
        // quote therefore drops out of this list as soon as CreateAsync stores a pending row for
        // it, which is the same condition CreateAsync itself refuses.
        var query = db.Quotes.AsNoTracking()
            .Where(x => x.IsActive && x.Status != "Aprobada" && x.Status != "Rechazada"
                        && x.Items.Any(i => i.IsActive)
                        && !db.ServiceAuthorizations.Any(a => a.QuoteId == x.Id && a.IsActive && a.Status == "Pendiente"));
        // A null or whitespace-only search adds no filter, so every candidate is returned.
        var term = (search ?? string.Empty).Trim();
        if (term.Length > 0)
        {
            // The term is matched as a substring of the quote number, the plate or either name
            // column, and case sensitivity follows the database collation. A first and last name
            // typed together matches neither name column on its own.
            query = query.Where(x => x.QuoteNumber.Contains(term)
                                     || x.VehicleReception.Vehicle.LicensePlate.Contains(term)
                                     || x.VehicleReception.Vehicle.Customer.FirstName.Contains(term)
                                     || x.VehicleReception.Vehicle.Customer.LastName.Contains(term));
        }

        // The names and the vehicle text are concatenated in the SQL projection, so only the
        // listed columns are read.
        var rows = await query.OrderByDescending(x => x.QuoteDateUtc)
            .Select(x => new
            {
                x.Id,
                x.QuoteNumber,
                Customer = x.VehicleReception.Vehicle.Customer.FirstName + " " + x.VehicleReception.Vehicle.Customer.LastName,
                Vehicle = x.VehicleReception.Vehicle.Make + " " + x.VehicleReception.Vehicle.Model,
                x.VehicleReception.Vehicle.LicensePlate,
                x.TotalAmount,
                x.QuoteDateUtc,
                x.Status
            })
            .ToListAsync(cancellationToken);

        // Dates are converted to local time after the rows are loaded, using the time zone of the
        // machine running this code.
        return rows.Select(x => new AuthorizationQuoteCandidate(x.Id, x.QuoteNumber, x.Customer, x.Vehicle, x.LicensePlate, x.TotalAmount, ToLocal(x.QuoteDateUtc), x.Status)).ToList();
    }

    public async Task<IReadOnlyList<ServiceAuthorizationListItem>> SearchAsync(string? search, CancellationToken cancellationToken = default)
    {
        await using var db = _dbFactory.Create();
        // Unlike the candidate list, this lists authorizations of any status; only inactive rows
        // are hidden.
        var query = db.ServiceAuthorizations.AsNoTracking().Where(x => x.IsActive);
        var term = (search ?? string.Empty).Trim();
        if (term.Length > 0)
        {
            // Status is searchable too, so typing a status value such as Pendiente lists the rows
            // whose status contains that text.
            query = query.Where(x => x.AuthorizationNumber.Contains(term)
                                     || x.Quote.QuoteNumber.Contains(term)
                                     || x.Customer.FirstName.Contains(term)
                                     || x.Customer.LastName.Contains(term)
                                     || x.Quote.VehicleReception.Vehicle.LicensePlate.Contains(term)
                                     || x.Status.Contains(term));
        }

        // Newest requests come first. The Customer column comes from the linked customer, while
        // CustomerName is the name that DecideAsync records with the decision.
        var rows = await query.OrderByDescending(x => x.RequestedAtUtc)
            .Select(x => new
            {
                x.Id,
                x.AuthorizationNumber,
                x.Quote.QuoteNumber,
                Customer = x.Customer.FirstName + " " + x.Customer.LastName,
                Vehicle = x.Quote.VehicleReception.Vehicle.Make + " " + x.Quote.VehicleReception.Vehicle.Model,
                x.Quote.VehicleReception.Vehicle.LicensePlate,
                x.Quote.TotalAmount,
                x.Status,
                x.RequestedAtUtc,
                x.ExpiresAtUtc,
                x.DecisionAtUtc,
                x.CustomerName,
                x.CodeHint
            })
            .ToListAsync(cancellationToken);

        // Each optional date stays null when its column is null; any other date goes through
        // ToLocal.
        return rows.Select(x => new ServiceAuthorizationListItem(
            x.Id, x.AuthorizationNumber, x.QuoteNumber, x.Customer, x.Vehicle, x.LicensePlate, x.TotalAmount, x.Status,
            ToLocal(x.RequestedAtUtc),
            x.ExpiresAtUtc is null ? null : ToLocal(x.ExpiresAtUtc.Value),
            x.DecisionAtUtc is null ? null : ToLocal(x.DecisionAtUtc.Value),
            x.CustomerName, x.CodeHint)).ToList();
    }

    /// <summary>Expiring counts pending authorizations that expire within two days, as the notification centre does.</summary>
    public async Task<AuthorizationSummary> GetSummaryAsync(CancellationToken cancellationToken = default)
    {
        // The two-day cut-off is fixed once, so every count uses the same moment. The test has
        // only an upper bound, so pending rows already past their expiry are counted as expiring
        // too.
        var soon = DateTime.UtcNow.AddDays(2);
        await using var db = _dbFactory.Create();
        // The four counts are separate queries, awaited one after another because one context runs
        // only one query at a time. Rows can change between them, so the totals are not one
        // snapshot.
        var active = db.ServiceAuthorizations.AsNoTracking().Where(x => x.IsActive);
        return new AuthorizationSummary(
            await active.CountAsync(x => x.Status == "Pendiente", cancellationToken),
            await active.CountAsync(x => x.Status == "Pendiente" && x.ExpiresAtUtc != null && x.ExpiresAtUtc <= soon, cancellationToken),
            await active.CountAsync(x => x.Status == "Aprobada", cancellationToken),
            await active.CountAsync(x => x.Status == "Rechazada", cancellationToken));
    }

    /// <summary>
    /// Opens a pending authorization for the quote, valid until the quote's own validity date. The
    /// plain code is returned once, here, and never stored.
    /// </summary>
    public async Task<OperationResult<AuthorizationCreationResult>> CreateAsync(int quoteId, int userId, CancellationToken cancellationToken = default)
    {
        await ServicePermissionGuard.RequireAsync(_dbFactory, userId, "CUSTOMER_APPROVAL.EDIT", cancellationToken);

        await using var db = _dbFactory.Create();
        // Only the fields the checks need are projected: whether any active item exists, and the
        // vehicle owner's CustomerId, which becomes the authorization's customer.
        var quote = await db.Quotes.AsNoTracking()
            .Where(x => x.Id == quoteId && x.IsActive)
            .Select(x => new { x.Id, x.QuoteNumber, x.Status, x.ValidUntilUtc, x.VehicleReception.Vehicle.CustomerId, HasItems = x.Items.Any(i => i.IsActive) })
            .FirstOrDefaultAsync(cancellationToken);
        if (quote is null)
            return OperationResult<AuthorizationCreationResult>.Fail("Cotización no encontrada.");
        if (quote.Status is "Aprobada" or "Rechazada")
            return OperationResult<AuthorizationCreationResult>.Fail("La cotización ya tiene una decisión final.");
        if (!quote.HasItems)
            return OperationResult<AuthorizationCreationResult>.Fail("No puede solicitar autorización de una cotización sin conceptos.");
        // At most one pending authorization per quote is allowed. The existing one's number is put
        // in the message so staff can find it.
        var pending = await db.ServiceAuthorizations
            .Where(x => x.QuoteId == quoteId && x.IsActive && x.Status == "Pendiente")
            .Select(x => x.AuthorizationNumber)
            .FirstOrDefaultAsync(cancellationToken);
        if (pending is not null)
            return OperationResult<AuthorizationCreationResult>.Fail($"La cotización ya tiene la autorización pendiente {pending}.");

        // SetCode below stores only the hash and hint of this value. If the returned code is lost,
        // it has to be replaced through RegenerateCodeAsync.
        var code = NewCode();
        var entity = new ServiceAuthorization
        {
            AuthorizationNumber = await DocumentNumberGenerator.NextAsync(db, "AUT", cancellationToken),
            QuoteId = quote.Id,
            CustomerId = quote.CustomerId,
            Status = "Pendiente",
            RequestedAtUtc = DateTime.UtcNow,
            ExpiresAtUtc = quote.ValidUntilUtc,
            CreatedByUserId = userId
        };
        SetCode(entity, code);
        db.ServiceAuthorizations.Add(entity);
        await db.SaveChangesAsync(cancellationToken);
        // The audit entry is written after the save so it can use the Id given to the new row.
        await _auditService.WriteAsync(userId, "CREATE", nameof(ServiceAuthorization), entity.Id.ToString(), $"{entity.AuthorizationNumber} · {quote.QuoteNumber}", cancellationToken);
        return OperationResult<AuthorizationCreationResult>.Ok(new AuthorizationCreationResult(entity.Id, entity.AuthorizationNumber, code));
    }

    /// <summary>Replaces the code of a pending authorization; the previous code stops matching and the
    /// expiry is taken again from the quote's current validity.</summary>
    public async Task<OperationResult<AuthorizationCreationResult>> RegenerateCodeAsync(int authorizationId, int userId, CancellationToken cancellationToken = default)
    {
        await ServicePermissionGuard.RequireAsync(_dbFactory, userId, "CUSTOMER_APPROVAL.EDIT", cancellationToken);

        await using var db = _dbFactory.Create();
        // The quote is loaded with the authorization because the new expiry is read from it.
        var entity = await db.ServiceAuthorizations.Include(x => x.Quote).FirstOrDefaultAsync(x => x.Id == authorizationId && x.IsActive, cancellationToken);
        if (entity is null)
            return OperationResult<AuthorizationCreationResult>.Fail("Autorización no encontrada.");
        if (entity.Status != "Pendiente")
            return OperationResult<AuthorizationCreationResult>.Fail("Solo puede regenerar el código de una autorización pendiente.");

        var code = NewCode();
        // Overwriting the hash is what makes the old code stop working, since DecideAsync compares
        // only against the stored hash.
        SetCode(entity, code);
        // If the quote's validity date has already passed, the new code is expired as soon as it
        // is issued, and DecideAsync will refuse it.
        entity.ExpiresAtUtc = entity.Quote.ValidUntilUtc;
        entity.UpdatedAtUtc = DateTime.UtcNow;
        await db.SaveChangesAsync(cancellationToken);
        await _auditService.WriteAsync(userId, "REGENERATE_CODE", nameof(ServiceAuthorization), entity.Id.ToString(), entity.AuthorizationNumber, cancellationToken);
        return OperationResult<AuthorizationCreationResult>.Ok(new AuthorizationCreationResult(entity.Id, entity.AuthorizationNumber, code));
    }

    /// <summary>
    /// Records the customer's decision when the code matches. The decision is carried to the quote
    /// as QuoteService.RecordDecisionAsync does: approval also moves the reception to "Aprobado".
    /// </summary>
    public async Task<OperationResult> DecideAsync(int id, string approvalCode, bool approved, string customerName, string notes, int userId, CancellationToken cancellationToken = default)
    {
        await ServicePermissionGuard.RequireAsync(_dbFactory, userId, "CUSTOMER_APPROVAL.EDIT", cancellationToken);

        await using var db = _dbFactory.Create();
        // The quote and its reception are loaded and tracked so the changes made to them below are
        // written by the same SaveChangesAsync call.
        var entity = await db.ServiceAuthorizations
            .Include(x => x.Quote).ThenInclude(x => x.VehicleReception)
            .FirstOrDefaultAsync(x => x.Id == id && x.IsActive, cancellationToken);
        if (entity is null)
            return OperationResult.Fail("Autorización no encontrada.");
        // Every check returns before anything is modified, so any failure leaves all three rows
        // unchanged.
        if (entity.Status != "Pendiente")
            return OperationResult.Fail("La autorización ya tiene una decisión registrada.");
        if (entity.Quote.Status is "Aprobada" or "Rechazada")
            return OperationResult.Fail("La cotización ya tiene una decisión final.");
        // An expired authorization is refused even when the code is right. A null expiry never
        // expires.
        if (entity.ExpiresAtUtc is not null && entity.ExpiresAtUtc < DateTime.UtcNow)
            return OperationResult.Fail("La autorización está vencida. Regenere el código o solicite una nueva.");
        // The supplied code is trimmed, null counting as empty, and hashed the same way as at
        // creation, then compared with the stored uppercase hex digest. Leading zeros matter: for
        // the code 004821, the entry 4821 fails.
        if (Hash((approvalCode ?? string.Empty).Trim()) != entity.ApprovalCodeHash)
            return OperationResult.Fail("El código de autorización no es válido.");

        // One timestamp is shared by the authorization and the quote, so both record the same
        // decision time.
        var now = DateTime.UtcNow;
        entity.Status = approved ? "Aprobada" : "Rechazada";
        entity.DecisionAtUtc = now;
        entity.DecisionByUserId = userId;
        entity.CustomerName = (customerName ?? string.Empty).Trim();
        entity.DecisionNotes = (notes ?? string.Empty).Trim();
        entity.UpdatedAtUtc = now;
        // The quote takes the same status value, Aprobada or Rechazada, which is what
        // GetQuoteCandidatesAsync and CreateAsync test to leave out decided quotes.
        entity.Quote.Status = entity.Status;
        entity.Quote.DecisionAtUtc = now;
        entity.Quote.DecisionNotes = entity.DecisionNotes;
        entity.Quote.UpdatedAtUtc = now;
        // The reception gets the value Aprobado. A rejection leaves the reception status as it
        // was.
        if (approved)
            entity.Quote.VehicleReception.Status = "Aprobado";
        // All three rows are written in one SaveChangesAsync, which EF Core runs in a single
        // transaction. Quote has a row version in LorveVoDbContext, so if the quote was changed
        // after it was loaded here, the save throws DbUpdateConcurrencyException to the caller.
        await db.SaveChangesAsync(cancellationToken);
        await _auditService.WriteAsync(userId, approved ? "APPROVE" : "REJECT", nameof(ServiceAuthorization), entity.Id.ToString(), $"{entity.AuthorizationNumber} · {entity.CustomerName}", cancellationToken);
        return OperationResult.Ok();
    }

    /// <summary>
    /// The upper bound of GetInt32 is exclusive, so codes run from 0 to 999999, and D6 pads with
    /// zeros: 4821 becomes 004821.
    /// </summary>
    private static string NewCode() => RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");

    private static void SetCode(ServiceAuthorization entity, string code)
    {
        entity.ApprovalCodeHash = Hash(code);
        // The hint keeps the last two characters, so 004821 gives ****21.
        entity.CodeHint = "****" + code[^2..];
    }

    /// <summary>
    /// Hashes the UTF-8 bytes with SHA-256 and writes the digest as 64 uppercase hex characters,
    /// the form DecideAsync compares against.
    /// </summary>
    private static string Hash(string code) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(code)));

    /// <summary>
    /// Marks the stored value as UTC before converting, so the result does not depend on the Kind
    /// the value was read with.
    /// </summary>
    private static DateTime ToLocal(DateTime utc) => DateTime.SpecifyKind(utc, DateTimeKind.Utc).ToLocalTime();
}
