/*
 * Handles a workshop's after-sales work: searching and listing warranties, maintenance,
 * deliveries, quality inspections, follow-ups, CRM campaigns and customer contacts, and creating
 * or updating those records. Each public method opens its own context from the factory and
 * disposes it on exit, so the injected factory and audit service are the only state shared between
 * calls. Writes follow one order: permission check, input validation that returns a failed
 * OperationResult, existence checks, a generated document number, save, and then an audit entry.
 * Work orders move through a pipeline: an inspection sets their status, an approved inspection
 * makes them deliverable, and DeliverAsync checks that approval again before it marks the order
 * delivered.
 */
using LorveVo.Core.Entities;
using LorveVo.Data;
using LorveVo.Services.Models;
using LorveVo.Shared;
using Microsoft.EntityFrameworkCore;

namespace LorveVo.Services;

/// <summary>
/// Holds no per-request state. Both dependencies come from the primary constructor, and every
/// method creates a short-lived context, so instances can be reused across calls.
/// </summary>
public sealed class AfterSalesService(DbContextFactory factory, AuditService audit)
{
    public async Task<List<WarrantyListItem>> SearchWarrantiesAsync(string? q, CancellationToken ct = default)
    {
        await using var db = factory.Create();
        // A null query becomes an empty string and spaces are trimmed, so "  " and null both skip
        // the filter below and return every active warranty.
        q = (q ?? "").Trim();
        var query = db.Warranties.AsNoTracking().Include(w => w.Vehicle).Where(w => w.IsActive);
        // The search text is matched as a substring against the number, plate, make, model and
        // description. Any single match keeps the row.
        if (q.Length > 0) query = query.Where(w => w.WarrantyNumber.Contains(q) || w.Vehicle.LicensePlate.Contains(q) || w.Vehicle.Make.Contains(q) || w.Vehicle.Model.Contains(q) || w.Description.Contains(q));
        // Newest first by start date. Stored UTC times are converted to local time only in the
        // projection, so filtering and sorting still use the UTC values. An open-ended warranty
        // has no end date and yields null.
        return await query.OrderByDescending(w => w.StartDateUtc).Select(w => new WarrantyListItem(w.Id, w.WarrantyNumber, w.Vehicle.Make + " " + w.Vehicle.Model, w.Vehicle.LicensePlate, w.WarrantyType, w.StartDateUtc.ToLocalTime(), w.EndDateUtc.HasValue ? w.EndDateUtc.Value.ToLocalTime() : null, w.MileageLimit, w.Status, w.Description)).ToListAsync(ct);
    }
    public async Task<List<MaintenanceListItem>> SearchMaintenanceAsync(string? q, CancellationToken ct = default)
    {
        await using var db = factory.Create();
        q = (q ?? "").Trim();
        // WorkOrder is optional for maintenance records, which is why the projection below maps a
        // missing order to an empty number instead of dereferencing it.
        var query = db.MaintenanceRecords.AsNoTracking().Include(m => m.Vehicle).Include(m => m.WorkOrder).Where(m => m.IsActive);
        if (q.Length > 0) query = query.Where(m => m.Vehicle.LicensePlate.Contains(q) || m.Vehicle.Make.Contains(q) || m.Vehicle.Model.Contains(q) || m.ServiceType.Contains(q) || m.Description.Contains(q));
        // Results are ordered by service date, newest first. The next-service date stays null when
        // none was scheduled.
        return await query.OrderByDescending(m => m.ServiceDateUtc).Select(m => new MaintenanceListItem(m.Id, m.ServiceDateUtc.ToLocalTime(), m.Vehicle.Make + " " + m.Vehicle.Model, m.Vehicle.LicensePlate, m.Mileage, m.ServiceType, m.Description, m.NextServiceDateUtc.HasValue ? m.NextServiceDateUtc.Value.ToLocalTime() : null, m.NextServiceMileage, m.WorkOrder == null ? "" : m.WorkOrder.WorkOrderNumber)).ToListAsync(ct);
    }
    public async Task<List<DeliveryListItem>> SearchDeliveriesAsync(string? q, CancellationToken ct = default)
    {
        await using var db = factory.Create();
        q = (q ?? "").Trim();
        // The customer is loaded through the vehicle so the list can show the owner's full name
        // next to each delivery.
        var query = db.VehicleDeliveries.AsNoTracking().Include(d => d.Vehicle).ThenInclude(v => v.Customer).Include(d => d.WorkOrder).Where(d => d.IsActive);
        if (q.Length > 0) query = query.Where(d => d.DeliveryNumber.Contains(q) || d.Vehicle.LicensePlate.Contains(q) || d.Vehicle.Make.Contains(q) || d.Vehicle.Model.Contains(q) || d.DeliveredTo.Contains(q));
        return await query.OrderByDescending(d => d.DeliveredAtUtc).Select(d => new DeliveryListItem(d.Id, d.DeliveryNumber, d.DeliveredAtUtc.ToLocalTime(), d.Vehicle.Make + " " + d.Vehicle.Model, d.Vehicle.LicensePlate, d.Vehicle.Customer.FirstName + " " + d.Vehicle.Customer.LastName, d.WorkOrder.WorkOrderNumber, d.DeliveryMileage, d.DeliveredTo)).ToListAsync(ct);
    }
    public async Task<List<DeliverableWorkOrderOption>> GetCompletedWorkOrdersAsync()
    {
        await using var db = factory.Create();
        // Lists orders that are both active and in status "Completada" or "Entregada", newest
        // opened first. Unlike GetDeliverableWorkOrdersAsync, it does not exclude orders that were
        // already delivered or that lack an approved inspection.
        return await db.WorkOrders.AsNoTracking().Include(w => w.VehicleReception).ThenInclude(r => r.Vehicle).ThenInclude(v => v.Customer)
            .Where(w => w.IsActive && (w.Status == "Completada" || w.Status == "Entregada")).OrderByDescending(w => w.OpenedAtUtc)
            .Select(w => new DeliverableWorkOrderOption(w.Id, w.WorkOrderNumber, w.VehicleReception.Vehicle.Make + " " + w.VehicleReception.Vehicle.Model, w.VehicleReception.Vehicle.LicensePlate, w.VehicleReception.Vehicle.Customer.FirstName + " " + w.VehicleReception.Vehicle.Customer.LastName, w.VehicleReception.Vehicle.Mileage)).ToListAsync();
    }
    public async Task<List<VehicleOption>> GetVehiclesAsync()
    {
        await using var db = factory.Create();
        // Offers active vehicles sorted by plate. The display text joins make and model, and the
        // current mileage is carried along to prefill mileage fields.
        return await db.Vehicles.AsNoTracking().Include(v => v.Customer).Where(v => v.IsActive).OrderBy(v => v.LicensePlate)
            .Select(v => new VehicleOption(v.Id, v.Make + " " + v.Model, v.LicensePlate, v.Customer.FirstName + " " + v.Customer.LastName, v.Mileage)).ToListAsync();
    }

    public async Task<List<DeliverableWorkOrderOption>> GetDeliverableWorkOrdersAsync()
    {
        await using var db = factory.Create();
        // Mirrors the checks in DeliverAsync so the picker only offers orders that would pass
        // them. An order has to be active, completed or delivered, have no active delivery row,
        // and have at least one active inspection with result "Aprobado". An "Entregada" order
        // shows up again only if its delivery row is inactive.
        return await db.WorkOrders.AsNoTracking()
            .Include(w => w.VehicleReception).ThenInclude(r => r.Vehicle).ThenInclude(v => v.Customer)
            .Where(w => w.IsActive && (w.Status == "Completada" || w.Status == "Entregada"))
            .Where(w => !db.VehicleDeliveries.Any(d => d.WorkOrderId == w.Id && d.IsActive))
            .Where(w => db.QualityControlInspections.Any(q => q.WorkOrderId == w.Id && q.IsActive && q.Result == "Aprobado"))
            .OrderBy(w => w.WorkOrderNumber)
            .Select(w => new DeliverableWorkOrderOption(
                w.Id,
                w.WorkOrderNumber,
                w.VehicleReception.Vehicle.Make + " " + w.VehicleReception.Vehicle.Model,
                w.VehicleReception.Vehicle.LicensePlate,
                w.VehicleReception.Vehicle.Customer.FirstName + " " + w.VehicleReception.Vehicle.Customer.LastName,
                w.VehicleReception.Vehicle.Mileage))
            .ToListAsync();
    }

    public async Task<OperationResult> DeliverAsync(int workOrderId, int? mileage, string deliveredTo, string conditionNotes, string customerNotes, bool accepted, int userId)
    {
        // The permission check runs before validation, so a caller without DELIVERIES.EDIT is
        // stopped whatever the input.
        await ServicePermissionGuard.RequireAsync(factory, userId, "DELIVERIES.EDIT");
        if (string.IsNullOrWhiteSpace(deliveredTo)) return OperationResult.Fail("Indique quién recibe el vehículo.");
        await using var db = factory.Create();
        // Lookups, number generation and the three status changes share one transaction. An early
        // Fail return disposes it without committing, and nothing has been written at that point.
        await using var tx = await db.Database.BeginTransactionAsync();
        // The reception and vehicle are loaded with tracking because both are modified below and
        // saved together with the new delivery.
        var wo = await db.WorkOrders.Include(w => w.VehicleReception).ThenInclude(r => r.Vehicle).FirstOrDefaultAsync(w => w.Id == workOrderId && w.IsActive);
        if (wo is null) return OperationResult.Fail("OT no encontrada.");
        // Refuses a second active delivery for the same order. Inactive deliveries do not count,
        // so a delivery that was deactivated can be redone.
        if (await db.VehicleDeliveries.AnyAsync(d => d.WorkOrderId == workOrderId && d.IsActive)) return OperationResult.Fail("Esta OT ya fue entregada.");
        // Delivery needs at least one active, approved inspection. Failed inspections stay on
        // record but never satisfy this check.
        if (!await db.QualityControlInspections.AnyAsync(q => q.WorkOrderId == workOrderId && q.IsActive && q.Result == "Aprobado"))
            return OperationResult.Fail("La OT requiere un control de calidad aprobado antes de la entrega.");
        // The number is generated inside the transaction so it is taken together with the delivery
        // insert.
        var number = await NextDeliveryNumber(db);
        // The text fields are trimmed without a null check, so callers pass empty strings for
        // notes they leave blank.
        var d = new VehicleDelivery { WorkOrderId = wo.Id, VehicleId = wo.VehicleReception.VehicleId, DeliveryNumber = number, DeliveryMileage = mileage, DeliveredTo = deliveredTo.Trim(), ConditionNotes = conditionNotes.Trim(), CustomerNotes = customerNotes.Trim(), FinalInspectionAccepted = accepted, DeliveredByUserId = userId };
        // The order becomes "Entregada" and its reception "Entregado". The status strings have to
        // match the literals that the query methods filter on.
        db.VehicleDeliveries.Add(d); wo.Status = "Entregada"; wo.VehicleReception.Status = "Entregado"; wo.UpdatedAtUtc = DateTime.UtcNow;
        // Odometer readings only move forward; a missing current mileage counts as 0. Example:
        // current 45000 and delivered 44000 leaves 45000; delivered 46000 sets 46000; a vehicle
        // with no mileage takes any given value.
        if (mileage.HasValue && wo.VehicleReception.Vehicle.Mileage.GetValueOrDefault() <= mileage.Value) wo.VehicleReception.Vehicle.Mileage = mileage;
        // The audit write runs after the commit and uses the key filled in by SaveChangesAsync. An
        // audit failure cannot undo the delivery.
        await db.SaveChangesAsync(); await tx.CommitAsync(); await audit.WriteAsync(userId, "DELIVER", nameof(VehicleDelivery), d.Id.ToString()); return OperationResult.Ok();
    }

    public async Task<OperationResult> CreateWarrantyAsync(int workOrderId, string type, string description, int months, int? mileageLimit, string notes, int userId)
    {
        await ServicePermissionGuard.RequireAsync(factory, userId, "WARRANTIES.EDIT");
        if (string.IsNullOrWhiteSpace(description)) return OperationResult.Fail("La descripción de garantía es obligatoria.");
        await using var db = factory.Create();
        // Looks the order up by id alone, without the IsActive filter used in DeliverAsync.
        var wo = await db.WorkOrders.Include(w => w.VehicleReception).ThenInclude(r => r.Vehicle).FirstOrDefaultAsync(w => w.Id == workOrderId);
        if (wo is null) return OperationResult.Fail("OT no encontrada.");
        // One timestamp is used for both start and end, so the period is exactly the requested
        // number of calendar months.
        var now = DateTime.UtcNow;
        // Months of zero or less give an open-ended warranty. AddMonths clamps to month end, so 31
        // Jan plus 1 month gives the last day of February. The start mileage is a snapshot of the
        // vehicle's current reading.
        var w = new Warranty { WorkOrderId = wo.Id, VehicleId = wo.VehicleReception.VehicleId, WarrantyNumber = await NextWarrantyNumber(db), WarrantyType = type, Description = description.Trim(), StartDateUtc = now, EndDateUtc = months <= 0 ? null : now.AddMonths(months), StartMileage = wo.VehicleReception.Vehicle.Mileage, MileageLimit = mileageLimit, Notes = notes.Trim(), CreatedByUserId = userId };
        // There is no transaction here; the number and the row are saved in one SaveChangesAsync.
        db.Warranties.Add(w); await db.SaveChangesAsync(); await audit.WriteAsync(userId, "CREATE", nameof(Warranty), w.Id.ToString()); return OperationResult.Ok();
    }

    public async Task<OperationResult> AddMaintenanceAsync(int vehicleId, int? workOrderId, int? mileage, string serviceType, string description, DateTime? nextDate, int? nextMileage, string notes, int userId)
    {
        await ServicePermissionGuard.RequireAsync(factory, userId, "MAINTENANCE.EDIT");
        // Both fields are required, and whitespace-only text counts as missing.
        if (string.IsNullOrWhiteSpace(serviceType) || string.IsNullOrWhiteSpace(description)) return OperationResult.Fail("Servicio y descripción son obligatorios.");
        await using var db = factory.Create();
        // Only the vehicle's existence is checked. workOrderId is stored as given.
        if (!await db.Vehicles.AnyAsync(v => v.Id == vehicleId && v.IsActive)) return OperationResult.Fail("Vehículo no encontrado.");
        // nextDate goes through ToUniversalTime, so a value with unspecified kind is treated as
        // local time before it is stored as UTC.
        var r = new MaintenanceRecord { VehicleId = vehicleId, WorkOrderId = workOrderId, Mileage = mileage, ServiceType = serviceType.Trim(), Description = description.Trim(), NextServiceDateUtc = nextDate?.ToUniversalTime(), NextServiceMileage = nextMileage, Notes = notes.Trim(), CreatedByUserId = userId };
        db.MaintenanceRecords.Add(r); await db.SaveChangesAsync(); await audit.WriteAsync(userId, "CREATE", nameof(MaintenanceRecord), r.Id.ToString()); return OperationResult.Ok();
    }
    /// <summary>
    /// Each document type uses its own prefix, so deliveries and warranties are numbered
    /// independently by DocumentNumberGenerator.
    /// </summary>
    private static Task<string> NextDeliveryNumber(LorveVoDbContext db) => DocumentNumberGenerator.NextAsync(db, "ENT");
    private static Task<string> NextWarrantyNumber(LorveVoDbContext db) => DocumentNumberGenerator.NextAsync(db, "GAR");

    public async Task<List<QualityControlListItem>> SearchQualityControlsAsync(string? q, CancellationToken ct = default)
    {
        await using var db = factory.Create();
        q = (q ?? "").Trim();
        // WorkOrder is included twice because one Include chain can follow only one path. One
        // chain reaches the vehicle, the other the technician.
        var query = db.QualityControlInspections.AsNoTracking()
            .Include(c => c.WorkOrder).ThenInclude(w => w.VehicleReception).ThenInclude(r => r.Vehicle)
            .Include(c => c.WorkOrder).ThenInclude(w => w.Technician)
            .Where(c => c.IsActive);
        // The result text can also be searched, so typing "Aprobado" lists approved inspections.
        if (q.Length > 0)
            query = query.Where(c => c.QualityControlNumber.Contains(q) || c.WorkOrder.WorkOrderNumber.Contains(q) || c.WorkOrder.VehicleReception.Vehicle.LicensePlate.Contains(q) || c.Result.Contains(q));
        // The technician is optional on a work order and shows as an empty name when absent.
        return await query.OrderByDescending(c => c.InspectedAtUtc)
            .Select(c => new QualityControlListItem(
                c.Id,
                c.QualityControlNumber,
                c.InspectedAtUtc.ToLocalTime(),
                c.WorkOrder.WorkOrderNumber,
                c.WorkOrder.VehicleReception.Vehicle.Make + " " + c.WorkOrder.VehicleReception.Vehicle.Model,
                c.WorkOrder.VehicleReception.Vehicle.LicensePlate,
                c.WorkOrder.Technician == null ? "" : c.WorkOrder.Technician.FullName,
                c.Result,
                c.Notes))
            .ToListAsync(ct);
    }

    public async Task<List<ServiceFollowUpListItem>> SearchFollowUpsAsync(string? q, CancellationToken ct = default)
    {
        await using var db = factory.Create();
        q = (q ?? "").Trim();
        // The customer comes through the vehicle, matching how deliveries resolve the owner.
        var query = db.ServiceFollowUps.AsNoTracking()
            .Include(f => f.Vehicle).ThenInclude(v => v.Customer)
            .Where(f => f.IsActive);
        // Status and customer comments can be searched, so a status such as "Incidencia" filters
        // completed follow-ups that reported a problem.
        if (q.Length > 0)
            query = query.Where(f => f.FollowUpNumber.Contains(q) || f.Vehicle.LicensePlate.Contains(q) || f.Vehicle.Make.Contains(q) || f.Vehicle.Model.Contains(q) || f.Status.Contains(q) || f.CustomerComments.Contains(q));
        return await query.OrderByDescending(f => f.ScheduledAtUtc)
            .Select(f => new ServiceFollowUpListItem(
                f.Id,
                f.FollowUpNumber,
                f.ScheduledAtUtc.ToLocalTime(),
                f.Vehicle.Make + " " + f.Vehicle.Model,
                f.Vehicle.LicensePlate,
                f.Vehicle.Customer.FirstName + " " + f.Vehicle.Customer.LastName,
                f.Channel,
                f.Status,
                f.SatisfactionScore,
                f.IssueReported,
                f.CustomerComments))
            .ToListAsync(ct);
    }
    public async Task<List<QualityControlWorkOrderOption>> GetQualityControlWorkOrdersAsync()
    {
        await using var db = factory.Create();
        // Offers completed or failed-inspection orders that still lack an approved inspection. An
        // order marked "Completada" before any inspection appears here until one passes, and then
        // it moves to GetDeliverableWorkOrdersAsync.
        return await db.WorkOrders.AsNoTracking()
            .Include(w => w.VehicleReception).ThenInclude(r => r.Vehicle)
            .Include(w => w.Technician)
            .Where(w => w.IsActive && (w.Status == "Completada" || w.Status == "Control de calidad"))
            .Where(w => !db.QualityControlInspections.Any(q => q.WorkOrderId == w.Id && q.IsActive && q.Result == "Aprobado"))
            .OrderByDescending(w => w.OpenedAtUtc)
            .Select(w => new QualityControlWorkOrderOption(
                w.Id,
                w.WorkOrderNumber,
                w.VehicleReception.Vehicle.Make + " " + w.VehicleReception.Vehicle.Model,
                w.VehicleReception.Vehicle.LicensePlate,
                w.Technician == null ? "" : w.Technician.FullName))
            .ToListAsync();
    }

    public async Task<OperationResult> RegisterQualityControlAsync(
        int workOrderId, bool road, bool lights, bool fluids, bool leaks, bool clean, bool belongings,
        string notes, string corrective, int userId)
    {
        await ServicePermissionGuard.RequireAsync(factory, userId, "QUALITYCONTROL.EDIT");
        await using var db = factory.Create();
        await using var tx = await db.Database.BeginTransactionAsync();
        // The order is tracked because its status, completion time and notes are changed and saved
        // with the inspection.
        var wo = await db.WorkOrders.FirstOrDefaultAsync(w => w.Id == workOrderId && w.IsActive);
        if (wo is null) return OperationResult.Fail("OT no encontrada.");

        // All six checks must pass. Example: five true and leaks false gives "Requiere
        // corrección", and the order stays "Control de calidad".
        var passed = road && lights && fluids && leaks && clean && belongings;
        // A new row is written on every inspection, failed or passed, so the order keeps a history
        // of attempts. Each attempt gets its own QC number.
        var inspection = new QualityControlInspection
        {
            WorkOrderId = workOrderId,
            QualityControlNumber = await NextQualityControlNumber(db),
            InspectedByUserId = userId,
            RoadTestPassed = road,
            WarningLightsClear = lights,
            FluidsChecked = fluids,
            LeaksChecked = leaks,
            WorkAreaClean = clean,
            CustomerItemsVerified = belongings,
            Result = passed ? "Aprobado" : "Requiere corrección",
            Notes = notes.Trim(),
            CorrectiveAction = corrective.Trim()
        };
        db.QualityControlInspections.Add(inspection);
        // A failed inspection sets the order to "Control de calidad". It stays in
        // GetQualityControlWorkOrdersAsync for re-inspection and does not appear in the
        // deliverable list. A pass sets "Completada", which makes the order eligible for delivery,
        // and stamps the completion time as WorkOrderService does, so payroll counts the order.
        wo.Status = passed ? "Completada" : "Control de calidad";
        // The completion time is set only once. A later re-inspection of an already completed
        // order keeps the first timestamp.
        if (passed && wo.CompletedAtUtc is null) wo.CompletedAtUtc = DateTime.UtcNow;
        // The order keeps only the latest inspection notes; earlier notes remain on their
        // inspection rows.
        wo.QualityControlNotes = notes.Trim();
        wo.UpdatedAtUtc = DateTime.UtcNow;
        await db.SaveChangesAsync();
        await tx.CommitAsync();
        // The result string goes into the audit entry, so the log tells passes from failures
        // without a lookup.
        await audit.WriteAsync(userId, "QUALITY_CONTROL", nameof(QualityControlInspection), inspection.Id.ToString(), inspection.Result);
        return OperationResult.Ok();
    }

    public async Task<OperationResult> CreateFollowUpAsync(int vehicleId, int? workOrderId, DateTime scheduled, string channel, string comments, int userId)
    {
        await ServicePermissionGuard.RequireAsync(factory, userId, "FOLLOWUP.EDIT");
        await using var db = factory.Create();
        // Only the vehicle is checked. The optional work order id is stored without validation.
        if (!await db.Vehicles.AnyAsync(v => v.Id == vehicleId && v.IsActive))
            return OperationResult.Fail("Vehículo no encontrado.");
        // Status is not set here, so a new follow-up starts with whatever default the entity
        // defines. The scheduled time is converted to UTC.
        var follow = new ServiceFollowUp
        {
            VehicleId = vehicleId,
            WorkOrderId = workOrderId,
            FollowUpNumber = await NextFollowUpNumber(db),
            ScheduledAtUtc = scheduled.ToUniversalTime(),
            Channel = channel,
            CustomerComments = comments.Trim(),
            CreatedByUserId = userId
        };
        db.ServiceFollowUps.Add(follow);
        await db.SaveChangesAsync();
        await audit.WriteAsync(userId, "CREATE", nameof(ServiceFollowUp), follow.Id.ToString());
        return OperationResult.Ok();
    }

    public async Task<OperationResult> CompleteFollowUpAsync(int id, int score, bool issue, string comments, string resolution, int userId)
    {
        await ServicePermissionGuard.RequireAsync(factory, userId, "FOLLOWUP.EDIT");
        // The score range is 1 to 5 inclusive and is checked before any database access.
        if (score < 1 || score > 5) return OperationResult.Fail("La satisfacción debe estar entre 1 y 5.");
        await using var db = factory.Create();
        var follow = await db.ServiceFollowUps.FirstOrDefaultAsync(x => x.Id == id && x.IsActive);
        if (follow is null) return OperationResult.Fail("Seguimiento no encontrado.");
        follow.SatisfactionScore = score;
        follow.IssueReported = issue;
        // The comments given here replace those recorded when the follow-up was scheduled.
        follow.CustomerComments = comments.Trim();
        follow.ResolutionNotes = resolution.Trim();
        // A reported issue marks the follow-up "Incidencia" instead of "Completado", whatever the
        // score.
        follow.Status = issue ? "Incidencia" : "Completado";
        // Both timestamps are set from separate calls and can differ slightly.
        follow.CompletedAtUtc = DateTime.UtcNow;
        follow.UpdatedAtUtc = DateTime.UtcNow;
        await db.SaveChangesAsync();
        await audit.WriteAsync(userId, "COMPLETE", nameof(ServiceFollowUp), follow.Id.ToString(), follow.Status);
        return OperationResult.Ok();
    }
    /// <summary>
    /// Inspections and follow-ups get their own prefixes, each kept apart from the other document
    /// series.
    /// </summary>
    private static Task<string> NextQualityControlNumber(LorveVoDbContext db) => DocumentNumberGenerator.NextAsync(db, "QC");
    private static Task<string> NextFollowUpNumber(LorveVoDbContext db) => DocumentNumberGenerator.NextAsync(db, "SEG");

    public async Task<List<CrmCampaignListItem>> SearchCampaignsAsync(string? q, CancellationToken ct = default)
    {
        await using var db = factory.Create();
        q = (q ?? "").Trim();
        // Campaigns have no related entities to include, so the query reads the table alone.
        var query = db.CrmCampaigns.AsNoTracking().Where(c => c.IsActive);
        if (q.Length > 0)
            query = query.Where(c => c.CampaignNumber.Contains(q) || c.Name.Contains(q) || c.Channel.Contains(q) || c.Segment.Contains(q) || c.Status.Contains(q));
        // Ordered by creation time, not schedule, so drafts without a date still sort sensibly.
        return await query.OrderByDescending(c => c.CreatedAtUtc)
            .Select(c => new CrmCampaignListItem(c.Id, c.CampaignNumber, c.Name, c.Channel, c.Segment, c.ScheduledAtUtc.HasValue ? c.ScheduledAtUtc.Value.ToLocalTime() : null, c.Status, c.Message))
            .ToListAsync(ct);
    }
    public async Task<List<CustomerContactListItem>> SearchCustomerContactsAsync(string? q, CancellationToken ct = default)
    {
        await using var db = factory.Create();
        q = (q ?? "").Trim();
        // The vehicle is optional on a contact log, which the filter and projection below guard
        // with null checks.
        var query = db.CustomerContactLogs.AsNoTracking().Include(c => c.Customer).Include(c => c.Vehicle).Where(c => c.IsActive);
        // The full name is built before matching, so a query such as "Ana Ruiz" can match across
        // first and last name. The plate is matched only when a vehicle is linked.
        if (q.Length > 0)
            query = query.Where(c => (c.Customer.FirstName + " " + c.Customer.LastName).Contains(q) || c.Subject.Contains(q) || c.Channel.Contains(q) || c.Outcome.Contains(q) || (c.Vehicle != null && c.Vehicle.LicensePlate.Contains(q)));
        return await query.OrderByDescending(c => c.ContactedAtUtc)
            .Select(c => new CustomerContactListItem(c.Id, c.ContactedAtUtc.ToLocalTime(), c.Customer.FirstName + " " + c.Customer.LastName, c.Vehicle == null ? "" : c.Vehicle.Make + " " + c.Vehicle.Model, c.Channel, c.Direction, c.Subject, c.Outcome, c.FollowUpAtUtc.HasValue ? c.FollowUpAtUtc.Value.ToLocalTime() : null, c.Notes))
            .ToListAsync(ct);
    }
    public async Task<List<CrmOpportunityListItem>> GetCrmOpportunitiesAsync(CancellationToken ct = default)
    {
        await using var db = factory.Create();
        // The window is 30 days from now. Reminders due later are left out, while reminders with
        // no due date are always included.
        var limit = DateTime.UtcNow.AddDays(30);
        // Completed reminders are excluded. At most 250 rows are returned, taken after ordering by
        // due date.
        return await db.MaintenanceReminders.AsNoTracking()
            .Include(r => r.Vehicle).ThenInclude(v => v.Customer)
            .Where(r => r.IsActive && r.Status != "Completado" && (r.DueDateUtc == null || r.DueDateUtc <= limit))
            .OrderBy(r => r.DueDateUtc).Take(250)
            .Select(r => new CrmOpportunityListItem(r.Vehicle.CustomerId, r.VehicleId, r.Vehicle.Customer.FirstName + " " + r.Vehicle.Customer.LastName, r.Vehicle.Make + " " + r.Vehicle.Model, r.Vehicle.LicensePlate, r.ReminderType + " · " + r.Description, r.DueDateUtc.HasValue ? r.DueDateUtc.Value.ToLocalTime() : null, r.DueMileage, r.DueDateUtc.HasValue && r.DueDateUtc < DateTime.UtcNow ? "Urgente" : "Próximo", r.Vehicle.Customer.Phone ?? "", r.Vehicle.Customer.Email ?? ""))
            .ToListAsync(ct);
    }
    public async Task<List<CustomerContactOption>> GetCustomerContactOptionsAsync(CancellationToken ct = default)
    {
        await using var db = factory.Create();
        // Yields one option per active vehicle of an active customer, so a customer with two
        // vehicles appears twice.
        var vehicles = await db.Vehicles.AsNoTracking().Include(v => v.Customer)
            .Where(v => v.IsActive && v.Customer.IsActive)
            .Select(v => new CustomerContactOption(v.CustomerId, v.Id, v.Customer.FirstName + " " + v.Customer.LastName, v.Make + " " + v.Model, v.LicensePlate))
            .ToListAsync(ct);
        // Customers already listed through a vehicle are collected so the second query can leave
        // them out.
        var customerIds = vehicles.Select(x => x.CustomerId).Distinct().ToList();
        // Active customers with no active vehicle get a single option with a null vehicle id and
        // empty vehicle text, so they can still be contacted.
        var withoutVehicle = await db.Customers.AsNoTracking().Where(c => c.IsActive && !customerIds.Contains(c.Id))
            .Select(c => new CustomerContactOption(c.Id, null, c.FirstName + " " + c.LastName, "", "")).ToListAsync(ct);
        // The two lists are merged and sorted by customer display name in memory.
        return vehicles.Concat(withoutVehicle).OrderBy(x => x.Customer).ToList();
    }
    public async Task<OperationResult> CreateCrmCampaignAsync(string name, string channel, string segment, string message, DateTime? scheduled, int userId)
    {
        await ServicePermissionGuard.RequireAsync(factory, userId, "CRM.EDIT");
        // Channel and segment are not validated; only the name and message are required.
        if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(message)) return OperationResult.Fail("Nombre y mensaje son obligatorios.");
        await using var db = factory.Create();
        // A campaign with a scheduled date starts as "Programada" and one without a date starts as
        // "Borrador".
        var c = new CrmCampaign {
            CampaignNumber = await NextCampaignNumber(db),
            Name = name.Trim(),
            Channel = channel,
            Segment = segment,
            Message = message.Trim(),
            ScheduledAtUtc = scheduled?.ToUniversalTime(),
            Status = scheduled.HasValue ? "Programada" : "Borrador",
            CreatedByUserId = userId
        };
        db.CrmCampaigns.Add(c);
        await db.SaveChangesAsync();
        await audit.WriteAsync(userId, "CREATE", nameof(CrmCampaign), c.Id.ToString(), c.CampaignNumber);
        return OperationResult.Ok();
    }
    public async Task<OperationResult> RegisterCustomerContactAsync(int customerId, int? vehicleId, string channel, string direction, string subject, string notes, string outcome, DateTime? followUp, int userId)
    {
        await ServicePermissionGuard.RequireAsync(factory, userId, "CRM.EDIT");
        if (string.IsNullOrWhiteSpace(subject)) return OperationResult.Fail("El asunto es obligatorio.");
        await using var db = factory.Create();
        // Only the customer is checked. The vehicle id is stored without confirming that it
        // belongs to this customer.
        if (!await db.Customers.AnyAsync(c => c.Id == customerId && c.IsActive)) return OperationResult.Fail("Cliente no encontrado.");
        var log = new CustomerContactLog { CustomerId = customerId, VehicleId = vehicleId, Channel = channel, Direction = direction, Subject = subject.Trim(), Notes = notes.Trim(), Outcome = outcome, FollowUpAtUtc = followUp?.ToUniversalTime(), CreatedByUserId = userId };
        db.CustomerContactLogs.Add(log);
        await db.SaveChangesAsync();
        // The untrimmed subject is written to the audit entry, while the stored log holds the
        // trimmed one.
        await audit.WriteAsync(userId, "CREATE", nameof(CustomerContactLog), log.Id.ToString(), subject);
        return OperationResult.Ok();
    }
    /// <summary>
    /// Campaigns use their own numbering series.
    /// </summary>
    private static Task<string> NextCampaignNumber(LorveVoDbContext db) => DocumentNumberGenerator.NextAsync(db, "CRM");
}
