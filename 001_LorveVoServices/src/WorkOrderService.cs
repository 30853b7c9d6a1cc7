/*
 * Manages workshop work orders, with each public method creating its own short-lived database
 * context so that no tracked entities are shared between calls. Read methods (search, option lists
 * and detail) run no-tracking queries and project them into view models. Write methods first check
 * the "WORKORDERS.EDIT" permission, then load, change and save the order, and write an audit entry
 * only after the save succeeds. An order is created from an approved quote that has no active
 * order yet. SaveAsync then moves the order through a fixed status graph and keeps the vehicle
 * reception's status and the service bays' occupancy in step with it.
 */
using System.Linq.Expressions;
using LorveVo.Core.Entities;
using LorveVo.Data;
using LorveVo.Services.Models;
using LorveVo.Shared;
using Microsoft.EntityFrameworkCore;

namespace LorveVo.Services;

public sealed class WorkOrderService
{
    private readonly DbContextFactory dbFactory;
    private readonly AuditService auditService;

    public WorkOrderService(DbContextFactory dbFactory, AuditService auditService)
    {
        this.dbFactory = dbFactory;
        this.auditService = auditService;
    }

    /// <summary>
    /// A null or blank term returns every active order, newest first. Otherwise the trimmed term
    /// must appear as a substring of the order number, plate, make, model, or the customer's first
    /// or last name, and any single match is enough.
    /// </summary>
    public async Task<IReadOnlyList<WorkOrderListItem>> SearchAsync(string? search, CancellationToken cancellationToken = default)
    {
        var term = (search ?? string.Empty).Trim();
        await using var db = dbFactory.Create();

        var query = db.WorkOrders.AsNoTracking().Where(x => x.IsActive);

        if (term.Length > 0)
        {
            query = query.Where(x => x.WorkOrderNumber.Contains(term) ||
                                     x.VehicleReception.Vehicle.LicensePlate.Contains(term) ||
                                     x.VehicleReception.Vehicle.Make.Contains(term) ||
                                     x.VehicleReception.Vehicle.Model.Contains(term) ||
                                     x.VehicleReception.Vehicle.Customer.FirstName.Contains(term) ||
                                     x.VehicleReception.Vehicle.Customer.LastName.Contains(term));
        }

        // The projection runs in the database, and OpenedAtLocal briefly holds the raw UTC value
        // until the loop below converts it. An order with no technician or bay shows "Sin asignar"
        // instead of a null name.
        var rows = await query
            .OrderByDescending(x => x.OpenedAtUtc)
            .Select(x => new WorkOrderListItem
            {
                Id = x.Id,
                WorkOrderNumber = x.WorkOrderNumber,
                OpenedAtLocal = x.OpenedAtUtc,
                LicensePlate = x.VehicleReception.Vehicle.LicensePlate,
                VehicleName = x.VehicleReception.Vehicle.Make + " " + x.VehicleReception.Vehicle.Model,
                CustomerName = x.VehicleReception.Vehicle.Customer.FirstName + " " + x.VehicleReception.Vehicle.Customer.LastName,
                Status = x.Status,
                Priority = x.Priority,
                TechnicianName = x.Technician == null ? "Sin asignar" : x.Technician.FullName,
                BayName = x.ServiceBay == null ? "Sin asignar" : x.ServiceBay.Name,
                TotalAmount = x.Quote.TotalAmount
            })
            .ToListAsync(cancellationToken);

        // Marking the value as UTC makes ToLocalTime convert it whatever kind it was read back
        // with. For example, 14:00 UTC becomes 09:00 on a machine at UTC−5.
        foreach (var row in rows)
            row.OpenedAtLocal = DateTime.SpecifyKind(row.OpenedAtLocal, DateTimeKind.Utc).ToLocalTime();

        return rows;
    }

    /// <summary>
    /// Returns quotes in status "Aprobada" that no active work order references, newest first,
    /// which is the same set CreateFromApprovedQuoteAsync accepts. Display joins the quote number,
    /// plate, make and model, and total with " · ".
    /// </summary>
    public async Task<IReadOnlyList<ApprovedQuoteOption>> GetApprovedQuoteOptionsAsync(CancellationToken cancellationToken = default)
    {
        await using var db = dbFactory.Create();

        return await db.Quotes.AsNoTracking()
            .Where(q => q.IsActive && q.Status == "Aprobada")
            .OrderByDescending(q => q.QuoteDateUtc)
            .Where(q => !db.WorkOrders.Any(w => w.IsActive && w.QuoteId == q.Id))
            .Select(q => new ApprovedQuoteOption
            {
                Id = q.Id,
                Display = q.QuoteNumber + " · " + q.VehicleReception.Vehicle.LicensePlate + " · " + q.VehicleReception.Vehicle.Make + " " + q.VehicleReception.Vehicle.Model + " · " + q.TotalAmount
            })
            .ToListAsync(cancellationToken);
    }

    /// <summary>
    /// The specialty suffix is added only when the specialty is non-empty, so a technician without
    /// one shows just the full name.
    /// </summary>
    public async Task<IReadOnlyList<TechnicianOption>> GetTechniciansAsync(CancellationToken cancellationToken = default)
    {
        await using var db = dbFactory.Create();

        return await db.Technicians.AsNoTracking()
            .Where(x => x.IsActive)
            .OrderBy(x => x.FullName)
            .Select(x => new TechnicianOption { Id = x.Id, Display = x.FullName + (x.Specialty == "" ? "" : " · " + x.Specialty) })
            .ToListAsync(cancellationToken);
    }

    /// <summary>
    /// The bay's status shown here is the "Disponible" or "Ocupada" value that SaveAsync maintains.
    /// </summary>
    public async Task<IReadOnlyList<ServiceBayOption>> GetBaysAsync(CancellationToken cancellationToken = default)
    {
        await using var db = dbFactory.Create();

        return await db.ServiceBays.AsNoTracking()
            .Where(x => x.IsActive)
            .OrderBy(x => x.Name)
            .Select(x => new ServiceBayOption { Id = x.Id, Display = x.Name + " · " + x.Status })
            .ToListAsync(cancellationToken);
    }

    public async Task<OperationResult<int>> CreateFromApprovedQuoteAsync(int quoteId, int userId, CancellationToken cancellationToken = default)
    {
        await ServicePermissionGuard.RequireAsync(dbFactory, userId, "WORKORDERS.EDIT", cancellationToken);
        await using var db = dbFactory.Create();
        await using var tx = await db.Database.BeginTransactionAsync(cancellationToken);
        // The guard key is per quote and is taken inside the transaction, before the quote is read
        // and before the duplicate-order check.
        await DatabaseInvariantGuard.AcquireAsync(db, $"LorveVo:WorkOrder:Quote:{quoteId}", cancellationToken);
        var quote = await db.Quotes
            .Include(q => q.Items)
            .Include(q => q.VehicleReception)
            .FirstOrDefaultAsync(q => q.Id == quoteId && q.IsActive, cancellationToken);

        // Each early Fail return disposes the transaction without committing it, so nothing is
        // written.
        if (quote is null)
            return OperationResult<int>.Fail("Cotización no encontrada.");

        if (quote.Status != "Aprobada")
            return OperationResult<int>.Fail("Solo una cotización aprobada puede convertirse en orden de trabajo.");

        // Because the lookup is restricted to active orders, an inactive order for this quote does
        // not block creating a new one.
        var alreadyExists = await db.WorkOrders.AnyAsync(w => w.IsActive && w.QuoteId == quote.Id, cancellationToken);
        if (alreadyExists)
            return OperationResult<int>.Fail("Esta cotización ya tiene una orden de trabajo.");

        // The number comes from the same context that holds the open transaction. Only active
        // quote items are copied, in SortOrder, each linked back to its quote item and starting as
        // "Pendiente". Quantities, prices and line totals are copied as they are, not
        // recalculated.
        var order = new WorkOrder
        {
            VehicleReceptionId = quote.VehicleReceptionId,
            QuoteId = quote.Id,
            WorkOrderNumber = await GenerateNumberAsync(db, cancellationToken),
            Status = "Pendiente",
            Priority = "Normal",
            CreatedByUserId = userId,
            Items = quote.Items.Where(i => i.IsActive).OrderBy(i => i.SortOrder).Select(i => new WorkOrderItem
            {
                QuoteItemId = i.Id,
                ItemType = i.ItemType,
                Code = i.Code,
                Description = i.Description,
                Quantity = i.Quantity,
                UnitPrice = i.UnitPrice,
                LineTotal = i.LineTotal,
                SortOrder = i.SortOrder,
                Status = "Pendiente"
            }).ToList()
        };

        db.WorkOrders.Add(order);
        // The reception status change is saved in the same SaveChangesAsync call as the new order,
        // so both commit or neither does.
        quote.VehicleReception.Status = "Orden de trabajo";

        await db.SaveChangesAsync(cancellationToken);
        await tx.CommitAsync(cancellationToken);
        // The audit entry is written after commit and outside the transaction, using the Id that
        // SaveChangesAsync filled in. If the audit write throws, the order stays created.
        await auditService.WriteAsync(userId, "CREATE_FROM_QUOTE", nameof(WorkOrder), order.Id.ToString(), order.WorkOrderNumber + " · " + quote.QuoteNumber, cancellationToken);
        return OperationResult<int>.Ok(order.Id);
    }

    /// <summary>
    /// The filtered include loads only active items, ordered by SortOrder. The method returns null
    /// for a missing or inactive order and performs no permission check.
    /// </summary>
    public async Task<WorkOrder?> GetAsync(int id, CancellationToken cancellationToken = default)
    {
        await using var db = dbFactory.Create();

        return await db.WorkOrders.AsNoTracking()
            .Include(x => x.VehicleReception).ThenInclude(x => x.Vehicle).ThenInclude(x => x.Customer)
            .Include(x => x.Quote)
            .Include(x => x.Technician)
            .Include(x => x.ServiceBay)
            .Include(x => x.Items.Where(i => i.IsActive).OrderBy(i => i.SortOrder))
            .FirstOrDefaultAsync(x => x.Id == id && x.IsActive, cancellationToken);
    }

    /// <summary>
    /// Every editable field is overwritten with the arguments. A null technicianId or bayId clears
    /// that assignment, and null notes are stored as empty strings.
    /// </summary>
    public async Task<OperationResult> SaveAsync(int id, byte[]? rowVersion, int? technicianId, int? bayId, string status, string priority, DateTime? estimatedLocal, string? notes, string? qcNotes, int userId, CancellationToken cancellationToken = default)
    {
        await ServicePermissionGuard.RequireAsync(dbFactory, userId, "WORKORDERS.EDIT", cancellationToken);
        await using var db = dbFactory.Create();

        var order = await db.WorkOrders
            .Include(x => x.ServiceBay)
            .Include(x => x.VehicleReception)
            .FirstOrDefaultAsync(x => x.Id == id && x.IsActive, cancellationToken);

        if (order is null)
            return OperationResult.Fail("Orden de trabajo no encontrada.");

        if (rowVersion is not null && rowVersion.Length > 0)
        {
            // Carry the timestamp the caller loaded so concurrent edits are detected.
            db.Entry(order).Property(x => x.RowVersion).OriginalValue = rowVersion;
        }

        // An unknown status falls back to "Pendiente", which must still pass the transition check.
        // For example, a misspelled status sent for an "Asignada" order fails, because
        // Asignada→Pendiente is not allowed.
        var newStatus = NormalizeStatus(status);

        if (!IsValidStatusTransition(order.Status, newStatus))
        {
            return OperationResult.Fail($"No se permite cambiar la orden de '{order.Status}' a '{newStatus}'.");
        }

        var oldBayId = order.ServiceBayId;

        // The bay counts as taken only when another active order (this order's own id is excluded)
        // holds it in a non-final status. Keeping the same bay therefore passes the check.
        if (bayId.HasValue && await db.WorkOrders.AnyAsync(x => x.IsActive && x.Id != id && x.ServiceBayId == bayId &&
                                                                 x.Status != "Completada" && x.Status != "Entregada" && x.Status != "Cancelada",
                                                                 cancellationToken))
        {
            return OperationResult.Fail("La bahía seleccionada ya está ocupada por otra orden activa.");
        }

        order.TechnicianId = technicianId;
        order.ServiceBayId = bayId;
        order.Status = newStatus;
        order.Priority = NormalizePriority(priority);
        // ToUniversalTime treats a value of Unspecified kind as local time.
        order.EstimatedDeliveryUtc = estimatedLocal?.ToUniversalTime();
        order.InternalNotes = Clean(notes);
        order.QualityControlNotes = Clean(qcNotes);

        // The start and completion stamps are set only the first time. Moving from "Control de
        // calidad" back to "En reparación" keeps the original StartedAtUtc.
        if (newStatus == "En reparación" && order.StartedAtUtc is null)
            order.StartedAtUtc = DateTime.UtcNow;

        if (newStatus == "Completada" && order.CompletedAtUtc is null)
            order.CompletedAtUtc = DateTime.UtcNow;

        // The reception follows the order's status in the reception's own words: a completed order
        // shows the vehicle as ready for delivery.
        order.VehicleReception.Status = newStatus switch
        {
            "Completada" => "Listo para entregar",
            "Entregada" => "Entregado",
            "Cancelada" => "Cancelado",
            _ => newStatus
        };
        order.UpdatedAtUtc = DateTime.UtcNow;

        // When the bay changes or is cleared, the previous bay is freed. For example, moving from
        // bay 3 to bay 5 marks bay 3 "Disponible" and sets bay 5 by the rule below.
        if (oldBayId is not null && oldBayId != bayId)
        {
            var oldBay = await db.ServiceBays.FirstOrDefaultAsync(x => x.Id == oldBayId, cancellationToken);
            if (oldBay is not null) oldBay.Status = "Disponible";
        }

        if (bayId is not null)
        {
            var bay = await db.ServiceBays.FirstOrDefaultAsync(x => x.Id == bayId, cancellationToken);
            // An assigned bay is "Ocupada" while the order is open and becomes "Disponible" once
            // the order is completed, delivered or cancelled, even though the order still
            // references it.
            if (bay is not null) bay.Status = newStatus is "Completada" or "Entregada" or "Cancelada" ? "Disponible" : "Ocupada";
        }

        // The order, reception and bay changes are saved in one call. A concurrency conflict is
        // turned into a Fail result that asks the user to reload.
        try
        {
            await db.SaveChangesAsync(cancellationToken);
        }
        catch (DbUpdateConcurrencyException)
        {
            return OperationResult.Fail("La orden de trabajo fue modificada por otro usuario. Recárguela antes de guardar nuevamente.");
        }

        await auditService.WriteAsync(userId, "UPDATE", nameof(WorkOrder), order.Id.ToString(), order.WorkOrderNumber + " · " + order.Status, cancellationToken);
        return OperationResult.Ok();
    }

    /// <summary>
    /// An unrecognised item status is stored as "Pendiente". The audit entry is recorded under the
    /// parent order's id rather than the item's.
    /// </summary>
    public async Task<OperationResult> SetItemStatusAsync(int itemId, string status, string? notes, int userId, CancellationToken cancellationToken = default)
    {
        await ServicePermissionGuard.RequireAsync(dbFactory, userId, "WORKORDERS.EDIT", cancellationToken);
        await using var db = dbFactory.Create();

        var item = await db.WorkOrderItems.Include(x => x.WorkOrder).FirstOrDefaultAsync(x => x.Id == itemId && x.IsActive, cancellationToken);
        if (item is null)
            return OperationResult.Fail("Trabajo no encontrado.");

        item.Status = NormalizeItemStatus(status);
        item.TechnicianNotes = Clean(notes);
        item.UpdatedAtUtc = DateTime.UtcNow;

        await db.SaveChangesAsync(cancellationToken);
        await auditService.WriteAsync(userId, "UPDATE_ITEM", nameof(WorkOrder), item.WorkOrderId.ToString(), item.Description + " · " + item.Status, cancellationToken);
        return OperationResult.Ok();
    }

    /// <summary>
    /// Numbers use the "OT" series, and the generator receives the caller's context so it runs
    /// inside that context's open transaction.
    /// </summary>
    private static Task<string> GenerateNumberAsync(LorveVoDbContext db, CancellationToken cancellationToken)
        => DocumentNumberGenerator.NextAsync(db, "OT", cancellationToken);

    /// <summary>
    /// Only the eight listed statuses are accepted, compared exactly after trimming. A different
    /// casing such as "pendiente" therefore becomes "Pendiente" through the fallback, not through a
    /// match.
    /// </summary>
    private static string NormalizeStatus(string? value)
    {
        var clean = Clean(value);
        return clean is "Pendiente" or "Asignada" or "Esperando piezas" or "En reparación" or "Control de calidad" or "Completada" or "Entregada" or "Cancelada" ? clean : "Pendiente";
    }

    /// <summary>
    /// Keeping the same status is always allowed, so a delivered or cancelled order can still be
    /// saved with other edits. No state leads back to "Pendiente". "Cancelada" is reachable from
    /// every open state except "Control de calidad", and "Completada" can only move to "Entregada".
    /// Final states and unknown current values allow no change.
    /// </summary>
    private static bool IsValidStatusTransition(string current, string next)
    {
        if (current == next)
            return true;

        return current switch
        {
            "Pendiente" => next is "Asignada" or "Esperando piezas" or "En reparación" or "Cancelada",
            "Asignada" => next is "Esperando piezas" or "En reparación" or "Cancelada",
            "Esperando piezas" => next is "Asignada" or "En reparación" or "Cancelada",
            "En reparación" => next is "Esperando piezas" or "Control de calidad" or "Completada" or "Cancelada",
            "Control de calidad" => next is "En reparación" or "Completada",
            "Completada" => next == "Entregada",
            "Entregada" or "Cancelada" => false,
            _ => false
        };
    }

    /// <summary>
    /// Any priority outside the four listed values is stored as "Normal".
    /// </summary>
    private static string NormalizePriority(string? value)
    {
        var clean = Clean(value);
        return clean is "Baja" or "Normal" or "Alta" or "Urgente" ? clean : "Normal";
    }

    private static string NormalizeItemStatus(string? value)
    {
        var clean = Clean(value);
        return clean is "Pendiente" or "En proceso" or "Completado" or "No realizado" ? clean : "Pendiente";
    }

    /// <summary>
    /// Null or whitespace becomes an empty string, and any other value is trimmed. Every normalizer
    /// and note field relies on this method.
    /// </summary>
    private static string Clean(string? value) => string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim();
}
