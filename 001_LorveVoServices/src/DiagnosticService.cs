/*
 * Manages vehicle diagnoses tied to receptions: searching them, offering receptions to start from,
 * creating one, loading it with related data, saving edited text and status, and adding codes.
 * Each public method opens and disposes its own database context, so nothing is tracked between
 * calls. GetAsync returns a detached entity; SaveAsync later finds the stored row by its Id and
 * copies fields from it. Every writing method first passes a DIAGNOSTICS.EDIT check through
 * ServicePermissionGuard, then saves, then writes an audit entry. An inactive diagnosis behaves as
 * missing in every lookup.
 */
using LorveVo.Core.Entities;
using LorveVo.Data;
using LorveVo.Services.Models;
using LorveVo.Shared;
using Microsoft.EntityFrameworkCore;

namespace LorveVo.Services;

public sealed class DiagnosticService
{
    /// <summary>
    /// Each method creates a context from this factory and disposes it on return, so no context or
    /// tracked entity is shared between methods.
    /// </summary>
    private readonly DbContextFactory _dbFactory;
    private readonly AuditService _auditService;

    public DiagnosticService(DbContextFactory dbFactory, AuditService auditService)
    {
        _dbFactory = dbFactory;
        _auditService = auditService;
    }

    public async Task<IReadOnlyList<VehicleDiagnosticListItem>> SearchAsync(string? search, CancellationToken cancellationToken = default)
    {
        await using var db = _dbFactory.Create();
        var query = db.VehicleDiagnostics.AsNoTracking().Where(x => x.IsActive);
        // A null or whitespace-only search becomes empty and skips the text filter, so every
        // active diagnosis is returned.
        var term = (search ?? string.Empty).Trim();
        if (term.Length > 0)
        {
            // The trimmed term matches when it appears anywhere in any of these fields, including
            // the status text; e.g. "ABC" matches plate "XABC12" as well as a make containing it.
            query = query.Where(x => x.DiagnosticNumber.Contains(term)
                                     || x.VehicleReception.ReceptionNumber.Contains(term)
                                     || x.VehicleReception.Vehicle.LicensePlate.Contains(term)
                                     || x.VehicleReception.Vehicle.Make.Contains(term)
                                     || x.VehicleReception.Vehicle.Model.Contains(term)
                                     || x.VehicleReception.Vehicle.Customer.FirstName.Contains(term)
                                     || x.VehicleReception.Vehicle.Customer.LastName.Contains(term)
                                     || x.Status.Contains(term));
        }

        // Rows come newest first by start time, and the projection runs in the query. CodeCount
        // counts only active codes, so a diagnosis whose codes are all inactive shows 0.
        var rows = await query.OrderByDescending(x => x.StartedAtUtc)
            .Select(x => new
            {
                x.Id,
                x.DiagnosticNumber,
                x.VehicleReception.ReceptionNumber,
                x.StartedAtUtc,
                x.VehicleReception.Vehicle.LicensePlate,
                VehicleName = x.VehicleReception.Vehicle.Make + " " + x.VehicleReception.Vehicle.Model,
                CustomerName = x.VehicleReception.Vehicle.Customer.FirstName + " " + x.VehicleReception.Vehicle.Customer.LastName,
                x.Status,
                x.Severity,
                CodeCount = x.Codes.Count(c => c.IsActive)
            })
            .ToListAsync(cancellationToken);

        // The loaded start time is marked as UTC and then converted to local time in memory, after
        // the rows have been read.
        return rows.Select(x => new VehicleDiagnosticListItem(
            x.Id, x.DiagnosticNumber, x.ReceptionNumber,
            DateTime.SpecifyKind(x.StartedAtUtc, DateTimeKind.Utc).ToLocalTime(),
            x.LicensePlate, x.VehicleName, x.CustomerName, x.Status, x.Severity, x.CodeCount)).ToList();
    }

    /// <summary>Active receptions not yet delivered or cancelled, newest first.</summary>
    public async Task<IReadOnlyList<InspectionReceptionOption>> GetReceptionOptionsAsync(CancellationToken cancellationToken = default)
    {
        await using var db = _dbFactory.Create();
        return await db.VehicleReceptions
            .AsNoTracking()
            .Where(x => x.IsActive && x.Status != "Entregado" && x.Status != "Cancelado")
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
    /// Starts a diagnosis from the customer's concern on the reception and links the reception's
    /// latest inspection that is not cancelled, if any.
    /// </summary>
    public async Task<OperationResult<int>> CreateFromReceptionAsync(int receptionId, int userId, CancellationToken cancellationToken = default)
    {
        // The permission check runs before any context is opened or any input is examined.
        await ServicePermissionGuard.RequireAsync(_dbFactory, userId, "DIAGNOSTICS.EDIT", cancellationToken);

        await using var db = _dbFactory.Create();
        // Only existence and IsActive are checked here; the reception's Status is not, so a
        // reception left out by GetReceptionOptionsAsync can still be passed in.
        var reception = await db.VehicleReceptions.FirstOrDefaultAsync(x => x.Id == receptionId && x.IsActive, cancellationToken);
        if (reception is null)
            return OperationResult<int>.Fail("La recepción seleccionada no existe o está inactiva.");

        // The cast to int? makes "no match" yield null rather than 0, so a reception without a
        // usable inspection gets no link instead of an Id of 0.
        var inspectionId = await db.VehicleInspections
            .Where(x => x.VehicleReceptionId == receptionId && x.IsActive && x.Status != "Cancelada")
            .OrderByDescending(x => x.StartedAtUtc)
            .Select(x => (int?)x.Id)
            .FirstOrDefaultAsync(cancellationToken);

        // The number comes from DocumentNumberGenerator with the "DIA" prefix on this same
        // context. A new diagnosis always starts as "En proceso" and "Normal" and copies the
        // reception's customer concern as its symptom.
        var entity = new VehicleDiagnostic
        {
            VehicleReceptionId = receptionId,
            VehicleInspectionId = inspectionId,
            DiagnosticNumber = await DocumentNumberGenerator.NextAsync(db, "DIA", cancellationToken),
            StartedAtUtc = DateTime.UtcNow,
            Status = "En proceso",
            Severity = "Normal",
            CustomerSymptom = reception.CustomerConcern,
            DiagnosedByUserId = userId
        };
        db.VehicleDiagnostics.Add(entity);
        await db.SaveChangesAsync(cancellationToken);
        // The audit entry is written after the save so it carries the row's Id; if the audit call
        // throws, the diagnosis is already stored.
        await _auditService.WriteAsync(userId, "CREATE", nameof(VehicleDiagnostic), entity.Id.ToString(), entity.DiagnosticNumber, cancellationToken);
        return OperationResult<int>.Ok(entity.Id);
    }

    public async Task<VehicleDiagnostic?> GetAsync(int id, CancellationToken cancellationToken = default)
    {
        await using var db = _dbFactory.Create();
        // Loads the reception, vehicle and customer, the linked inspection with its items, the
        // diagnosing user and only the active codes. The result is untracked, so edits to it
        // persist only through SaveAsync. A missing or inactive id gives null.
        return await db.VehicleDiagnostics
            .AsNoTracking()
            .Include(x => x.VehicleReception).ThenInclude(x => x.Vehicle).ThenInclude(x => x.Customer)
            .Include(x => x.VehicleInspection).ThenInclude(x => x!.Items)
            .Include(x => x.DiagnosedByUser)
            .Include(x => x.Codes.Where(c => c.IsActive))
            .FirstOrDefaultAsync(x => x.Id == id && x.IsActive, cancellationToken);
    }

    public async Task<OperationResult> SaveAsync(VehicleDiagnostic diagnostic, int userId, CancellationToken cancellationToken = default)
    {
        await ServicePermissionGuard.RequireAsync(_dbFactory, userId, "DIAGNOSTICS.EDIT", cancellationToken);

        await using var db = _dbFactory.Create();
        // The passed object only carries values: its Id finds the tracked row, and only the fields
        // below are copied. The reception, inspection link, number, start time and diagnosing user
        // keep their stored values.
        var entity = await db.VehicleDiagnostics.FirstOrDefaultAsync(x => x.Id == diagnostic.Id && x.IsActive, cancellationToken);
        if (entity is null)
            return OperationResult.Fail("Diagnóstico no encontrado.");

        // Values outside the editor's lists fall back to its first entries.
        entity.Status = Clean(diagnostic.Status) is "Completado" ? "Completado" : "En proceso";
        // Matching is exact and case-sensitive after trimming: " Urgente " gives "Urgente", while
        // "urgente" gives "Normal". Status behaves the same way with "Completado".
        entity.Severity = Clean(diagnostic.Severity) is "Urgente" ? "Urgente" : "Normal";
        // A blank free-text field is stored as an empty string, never as null.
        entity.CustomerSymptom = Clean(diagnostic.CustomerSymptom);
        entity.TechnicianFindings = Clean(diagnostic.TechnicianFindings);
        entity.TestsPerformed = Clean(diagnostic.TestsPerformed);
        entity.RootCause = Clean(diagnostic.RootCause);
        entity.TechnicalDiagnosis = Clean(diagnostic.TechnicalDiagnosis);
        entity.RecommendedSolution = Clean(diagnostic.RecommendedSolution);

        await db.SaveChangesAsync(cancellationToken);
        // The audit detail joins the number and the new status with " · ".
        await _auditService.WriteAsync(userId, "UPDATE", nameof(VehicleDiagnostic), entity.Id.ToString(), entity.DiagnosticNumber + " · " + entity.Status, cancellationToken);
        return OperationResult.Ok();
    }

    public async Task<OperationResult> AddCodeAsync(int diagnosticId, string code, string description, string system, string? status, int userId, CancellationToken cancellationToken = default)
    {
        await ServicePermissionGuard.RequireAsync(_dbFactory, userId, "DIAGNOSTICS.EDIT", cancellationToken);

        // The code is trimmed and upper-cased with invariant rules, e.g. "  p0301 " becomes
        // "P0301". An empty result is rejected before any context is opened.
        var normalized = Clean(code).ToUpperInvariant();
        if (normalized.Length == 0)
            return OperationResult.Fail("Indique el código de diagnóstico.");

        await using var db = _dbFactory.Create();
        // The diagnosis is loaded only to confirm that it exists and is active.
        var diagnostic = await db.VehicleDiagnostics.FirstOrDefaultAsync(x => x.Id == diagnosticId && x.IsActive, cancellationToken);
        if (diagnostic is null)
            return OperationResult.Fail("Diagnóstico no encontrado.");

        // Each call inserts a new row, so the same code can be added to a diagnosis more than
        // once. Status keeps "Resuelto" only on an exact match and otherwise becomes "Detectado".
        db.VehicleDiagnosticCodes.Add(new VehicleDiagnosticCode
        {
            VehicleDiagnosticId = diagnosticId,
            Code = normalized,
            Description = Clean(description),
            System = Clean(system),
            Status = Clean(status) is "Resuelto" ? "Resuelto" : "Detectado",
            CreatedByUserId = userId
        });
        await db.SaveChangesAsync(cancellationToken);
        // The audit entry uses ADD_ITEM against the parent diagnosis, with the normalized code as
        // its detail.
        await _auditService.WriteAsync(userId, "ADD_ITEM", nameof(VehicleDiagnostic), diagnosticId.ToString(), normalized, cancellationToken);
        return OperationResult.Ok();
    }

    /// <summary>
    /// Null, empty or whitespace-only input becomes an empty string; anything else is trimmed.
    /// </summary>
    private static string Clean(string? value)
        => string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim();
}
