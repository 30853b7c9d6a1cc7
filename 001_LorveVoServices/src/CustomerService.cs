/*
 * Searches, loads, saves and activates customers, each call using its own context. GetAsync
 * returns an untracked copy, and SaveAsync sends that copy's RowVersion back, so an edit based on
 * a stale copy is refused instead of overwriting another user's change. The two writing methods
 * check CUSTOMERS.EDIT first and write an audit entry only after a successful save.
 */
using LorveVo.Core.Entities;
using LorveVo.Data;
using LorveVo.Services.Models;
using LorveVo.Shared;
using Microsoft.EntityFrameworkCore;

namespace LorveVo.Services;

public sealed class CustomerService
{
    private readonly DbContextFactory _dbFactory;
    private readonly AuditService _auditService;

    public CustomerService(DbContextFactory dbFactory, AuditService auditService)
    {
        _dbFactory = dbFactory;
        _auditService = auditService;
    }

    /// <summary>
    /// A blank search returns every customer, inactive ones included (the vehicle owner picker
    /// keeps an inactive current owner).
    /// </summary>
    public async Task<IReadOnlyList<CustomerListItem>> SearchAsync(string? search, CancellationToken cancellationToken = default)
    {
        await using var db = _dbFactory.Create();
        var term = (search ?? string.Empty).Trim();
        var query = db.Customers.AsNoTracking();
        // Phone and Email are nullable, so each is tested for null before matching; a null phone
        // simply does not match.
        if (term.Length > 0)
        {
            query = query.Where(x => x.FirstName.Contains(term)
                                     || x.LastName.Contains(term)
                                     || (x.Phone != null && x.Phone.Contains(term))
                                     || (x.Email != null && x.Email.Contains(term)));
        }

        return await query
            .OrderBy(x => x.FirstName).ThenBy(x => x.LastName)
            .Select(x => new CustomerListItem(
                x.Id,
                x.FirstName + " " + x.LastName,
                x.Phone ?? string.Empty,
                x.Email ?? string.Empty,
                db.Vehicles.Count(v => v.CustomerId == x.Id && v.IsActive),
                x.IsActive))
            .ToListAsync(cancellationToken);
    }

    public async Task<Customer?> GetAsync(int id, CancellationToken cancellationToken = default)
    {
        await using var db = _dbFactory.Create();
        // Returns null when no customer has this Id, active or not. The entity is untracked, so
        // changing it has no effect until it is passed to SaveAsync.
        return await db.Customers.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id, cancellationToken);
    }

    public async Task<OperationResult<int>> SaveAsync(Customer customer, int userId, CancellationToken cancellationToken = default)
    {
        await ServicePermissionGuard.RequireAsync(_dbFactory, userId, "CUSTOMERS.EDIT", cancellationToken);

        // FirstName and LastName must not be null. They are trimmed in place on the caller's
        // object, so a name made only of spaces fails the check.
        customer.FirstName = customer.FirstName.Trim();
        customer.LastName = customer.LastName.Trim();
        if (customer.FirstName.Length == 0 || customer.LastName.Length == 0)
            return OperationResult<int>.Fail("Nombre y apellido son obligatorios.");

        await using var db = _dbFactory.Create();
        // An Id of 0 means a new customer. The caller's own object is added and tracked, and the
        // save fills in its Id, which is why the audit entry and the result read customer.Id in
        // both branches.
        var isNew = customer.Id == 0;
        if (isNew)
        {
            customer.Phone = Clean(customer.Phone);
            customer.Email = Clean(customer.Email);
            customer.Address = Clean(customer.Address);
            customer.Notes = Clean(customer.Notes);
            customer.CreatedAtUtc = DateTime.UtcNow;
            db.Customers.Add(customer);
        }
        else
        {
            // For an update, the stored row is loaded and only the fields listed below are copied
            // onto it. CreatedAtUtc and any other field on the caller's object are ignored.
            var entity = await db.Customers.FirstOrDefaultAsync(x => x.Id == customer.Id, cancellationToken);
            if (entity is null)
                return OperationResult<int>.Fail("El cliente ya no existe.");

            // The version the user loaded guards against overwriting another user's edit.
            if (customer.RowVersion is { Length: > 0 })
                db.Entry(entity).Property(x => x.RowVersion).OriginalValue = customer.RowVersion;

            entity.FirstName = customer.FirstName;
            entity.LastName = customer.LastName;
            entity.Phone = Clean(customer.Phone);
            entity.Email = Clean(customer.Email);
            entity.Address = Clean(customer.Address);
            entity.Notes = Clean(customer.Notes);
            entity.IsActive = customer.IsActive;
            entity.UpdatedAtUtc = DateTime.UtcNow;
        }

        try
        {
            await db.SaveChangesAsync(cancellationToken);
        }
        catch (DbUpdateConcurrencyException)
        {
            // Nothing was saved, and the user must reload the customer to get the current
            // RowVersion.
            return OperationResult<int>.Fail("El registro fue modificado por otro usuario. Recárguelo antes de guardar nuevamente.");
        }

        await _auditService.WriteAsync(userId, isNew ? "CREATE" : "UPDATE", nameof(Customer), customer.Id.ToString(), $"{customer.FirstName} {customer.LastName}", cancellationToken);
        return OperationResult<int>.Ok(customer.Id);
    }

    public async Task<OperationResult> SetActiveAsync(int id, bool active, int userId, CancellationToken cancellationToken = default)
    {
        await ServicePermissionGuard.RequireAsync(_dbFactory, userId, "CUSTOMERS.EDIT", cancellationToken);

        await using var db = _dbFactory.Create();
        var entity = await db.Customers.FirstOrDefaultAsync(x => x.Id == id, cancellationToken);
        if (entity is null)
            return OperationResult.Fail("Cliente no encontrado.");

        // No original RowVersion is set here, so this path does not depend on the version the user
        // loaded.
        entity.IsActive = active;
        entity.UpdatedAtUtc = DateTime.UtcNow;
        await db.SaveChangesAsync(cancellationToken);

        await _auditService.WriteAsync(userId, active ? "ACTIVATE" : "DEACTIVATE", nameof(Customer), id.ToString(), null, cancellationToken);
        return OperationResult.Ok();
    }

    /// <summary>
    /// Blank or whitespace-only values are stored as null and other values are trimmed: "  555 "
    /// becomes "555".
    /// </summary>
    private static string? Clean(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
