/*
 * Manages reusable maintenance plans, their catalog-linked items and their assignment to vehicles,
 * and turns an assignment into a draft quote or rolls it forward when the service is done. Each
 * public method opens its own short-lived database context from the factory. Write methods check
 * the MAINTENANCE_PLANS.EDIT permission first, then validate, save, and write an audit entry after
 * saving. Deletion is by clearing IsActive flags, and reads filter on those flags. An assignment
 * stores the next due date and due mileage worked out from the plan's intervals, and both the
 * summary and the assignment search compare them with the current time and vehicle mileage.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using LorveVo.Core.Entities;
using LorveVo.Data;
using LorveVo.Services.Models;
using LorveVo.Shared;

namespace LorveVo.Services;

/// <summary>
/// Servicio de planes de mantenimiento.
/// 
/// Crea planes reutilizables con intervalos por tiempo o millaje, administra paquetes vinculados al catálogo y asigna planes a vehículos existentes sin duplicar información del cliente ni unidad.
/// 
/// Incluye generación de códigos, búsqueda, consulta de resumen, creación de cotizaciones desde un plan asignado y registro de servicios completados.
/// 
/// Toda operación escritura valida el permiso correspondiente y registra auditoría. Las consultas usan filtrado y orden directamente en base de datos; sólo el estado de cada asignación se calcula tras materializar los datos.
/// </summary>
public sealed class MaintenancePlanService
{
    /// <summary>
    /// A fresh context is created in every method, so no tracked entities are shared between calls;
    /// each method disposes its own.
    /// </summary>
    private readonly DbContextFactory _dbFactory;
    /// <summary>
    /// Receives one entry per successful write, always after SaveChangesAsync so that generated ids
    /// are available.
    /// </summary>
    private readonly AuditService _audit;

    public MaintenancePlanService(DbContextFactory dbFactory, AuditService audit)
    {
        _dbFactory = dbFactory;
        _audit = audit;
    }

    /// <summary>
    /// Passes every stored plan code, archived ones included since there is no IsActive filter, to
    /// the shared generator with prefix MNT and width 6.
    /// </summary>
    public async Task<string> GetNextCodeAsync(CancellationToken ct = default)
    {
        await using var db = _dbFactory.Create();
        var codes = await db.MaintenancePlans.AsNoTracking().Select(x => x.Code).ToListAsync(ct);
        return SequentialCodeGenerator.Next("MNT", codes, 6);
    }

    public async Task<IReadOnlyList<MaintenancePlanListItem>> SearchPlansAsync(string? search = null, CancellationToken ct = default)
    {
        await using var db = _dbFactory.Create();
        // Null and whitespace-only search text both become empty, which skips the text filter and
        // returns all active plans.
        var term = (search ?? string.Empty).Trim();
        var query = db.MaintenancePlans.AsNoTracking().Where(x => x.IsActive);
        if (term.Length > 0)
        {
            query = query.Where(x =>
                x.Code.Contains(term) ||
                x.Name.Contains(term) ||
                x.Description.Contains(term));
        }

        // The item count includes every active item, while the catalog total only adds items whose
        // catalog entry is also active. The cast to decimal? makes an empty set sum to null, which
        // then becomes 0. Example: items 2 × 30.00 and 1 × 45.50 give 105.50, returned beside
        // PackagePrice.
        return await query.OrderBy(x => x.Name)
            .Select(x => new MaintenancePlanListItem(
                x.Id,
                x.Code,
                x.Name,
                x.Description,
                x.IntervalMonths,
                x.IntervalMileage,
                x.Items.Count(i => i.IsActive),
                x.Items.Where(i => i.IsActive && i.ServiceCatalogItem.IsActive)
                    .Sum(i => (decimal?)(i.Quantity * i.ServiceCatalogItem.DefaultPrice)) ?? 0m,
                x.PackagePrice))
            .ToListAsync(ct);
    }

    public async Task<MaintenancePlanSummary> GetSummaryAsync(CancellationToken ct = default)
    {
        await using var db = _dbFactory.Create();
        // One captured instant keeps the overdue and upcoming counts consistent with each other.
        var now = DateTime.UtcNow;
        var plans = await db.MaintenancePlans.CountAsync(x => x.IsActive, ct);
        // Base query reused by all three counts: only active assignments in status Activo are
        // counted.
        var q = db.VehicleMaintenancePlans.AsNoTracking()
            .Where(x => x.IsActive && x.Status == "Activo");
        var assigned = await q.CountAsync(ct);
        // An assignment is overdue when its due date has passed or the vehicle mileage has reached
        // the due mileage; equal mileage counts as overdue.
        var overdue = await q.CountAsync(x =>
            (x.NextDueDateUtc != null && x.NextDueDateUtc < now) ||
            (x.NextDueMileage != null && x.Vehicle.Mileage != null && x.NextDueMileage <= x.Vehicle.Mileage), ct);
        // Upcoming excludes overdue rows, so the two counts never overlap. It then takes due dates
        // within 30 days or due mileage within 500 of the current reading. Example: due at 50,000
        // with the vehicle at 49,600 is upcoming, since 49,600 + 500 = 50,100. These rules mirror
        // the in-memory ones in SearchAssignmentsAsync and must change together.
        var soon = await q.CountAsync(x =>
            !((x.NextDueDateUtc != null && x.NextDueDateUtc < now) ||
              (x.NextDueMileage != null && x.Vehicle.Mileage != null && x.NextDueMileage <= x.Vehicle.Mileage)) &&
            ((x.NextDueDateUtc != null && x.NextDueDateUtc <= now.AddDays(30)) ||
             (x.NextDueMileage != null && x.Vehicle.Mileage != null &&
              x.NextDueMileage <= x.Vehicle.Mileage + 500)), ct);
        return new MaintenancePlanSummary(plans, assigned, soon, overdue);
    }

    public async Task<MaintenancePlan?> GetPlanAsync(int id, CancellationToken ct = default)
    {
        await using var db = _dbFactory.Create();
        // The filtered include loads only active items, each with its catalog entry whatever that
        // entry's own active flag; the result is untracked.
        return await db.MaintenancePlans.AsNoTracking()
            .Include(x => x.Items.Where(i => i.IsActive))
            .ThenInclude(i => i.ServiceCatalogItem)
            .FirstOrDefaultAsync(x => x.Id == id && x.IsActive, ct);
    }

    public async Task<OperationResult> SavePlanAsync(MaintenancePlanSaveRequest r, int userId, CancellationToken ct = default)
    {
        // The permission check comes before input validation and any database work.
        await ServicePermissionGuard.RequireAsync(_dbFactory, userId, "MAINTENANCE_PLANS.EDIT", ct);
        // Codes are trimmed and upper-cased before the uniqueness check, so differing case or
        // surrounding spaces still collide.
        var code = Clean(r.Code).ToUpperInvariant();
        var name = Clean(r.Name);
        if (code.Length < 2)
            return OperationResult.Fail("Introduzca un código válido.");
        if (name.Length < 2)
            return OperationResult.Fail("Introduzca el nombre del plan.");
        if (r.IntervalMonths.HasValue && r.IntervalMonths.Value <= 0)
            return OperationResult.Fail("El intervalo en meses debe ser mayor que cero.");
        if (r.IntervalMileage.HasValue && r.IntervalMileage.Value <= 0)
            return OperationResult.Fail("El intervalo por millaje debe ser mayor que cero.");
        // At least one interval must be set. A plan may use either or both, and each is later used
        // on its own for due dates and due mileage.
        if (r.IntervalMonths == null && r.IntervalMileage == null)
            return OperationResult.Fail("Defina al menos un intervalo por tiempo o millaje.");
        if (r.PackagePrice < 0)
            return OperationResult.Fail("El precio del paquete no puede ser negativo.");

        await using var db = _dbFactory.Create();
        // Only active plans count as duplicates. When editing, the plan's own row is excluded, so
        // saving without changing the code passes.
        if (await db.MaintenancePlans.AnyAsync(x => x.Code == code && x.IsActive && (!r.Id.HasValue || x.Id != r.Id.Value), ct))
            return OperationResult.Fail("Ya existe un plan activo con ese código.");

        MaintenancePlan entity;
        string action;
        if (r.Id.HasValue)
        {
            // An unknown or archived id throws, instead of returning a failed result like the
            // validation paths above.
            entity = await db.MaintenancePlans.FirstOrDefaultAsync(x => x.Id == r.Id && x.IsActive, ct)
                     ?? throw new InvalidOperationException("Plan no encontrado.");
            action = "UPDATE";
            entity.UpdatedAtUtc = DateTime.UtcNow;
        }
        else
        {
            // A new entity gets its id only from SaveChangesAsync, which is why the audit entry
            // below is written after saving.
            entity = new MaintenancePlan();
            db.MaintenancePlans.Add(entity);
            action = "CREATE";
        }
        entity.Code = code;
        entity.Name = name;
        entity.Description = Clean(r.Description);
        entity.IntervalMonths = r.IntervalMonths;
        entity.IntervalMileage = r.IntervalMileage;
        // Rounded to two decimals with decimal.Round's default to-even rounding, so 10.125 becomes
        // 10.12.
        entity.PackagePrice = decimal.Round(r.PackagePrice, 2);
        entity.Notes = Clean(r.Notes);
        // Items are not touched here; they change only through AddItemAsync and RemoveItemAsync.
        await db.SaveChangesAsync(ct);
        await _audit.WriteAsync(userId, action, nameof(MaintenancePlan), entity.Id.ToString(), entity.Code + " · " + entity.Name, ct);
        return OperationResult.Ok();
    }

    public async Task<IReadOnlyList<MaintenancePlanItemListItem>> GetItemsAsync(int planId, CancellationToken ct = default)
    {
        await using var db = _dbFactory.Create();
        // Items whose catalog entry has been deactivated are hidden here, though they stay active
        // in the plan.
        return await db.MaintenancePlanItems.AsNoTracking()
            .Where(x => x.MaintenancePlanId == planId && x.IsActive && x.ServiceCatalogItem.IsActive)
            .OrderBy(x => x.SortOrder)
            .Select(x => new MaintenancePlanItemListItem(
                x.Id,
                x.ServiceCatalogItemId,
                x.ServiceCatalogItem.Code,
                x.ServiceCatalogItem.Name,
                x.ServiceCatalogItem.ItemType,
                x.Quantity,
                x.ServiceCatalogItem.DefaultPrice))
            .ToListAsync(ct);
    }

    public async Task<IReadOnlyList<ServiceCatalogListItem>> GetCatalogOptionsAsync(CancellationToken ct = default)
    {
        await using var db = _dbFactory.Create();
        // Only active catalog entries are offered, ordered by category, then name.
        return await db.ServiceCatalogItems.AsNoTracking()
            .Where(x => x.IsActive)
            .OrderBy(x => x.Category).ThenBy(x => x.Name)
            .Select(x => new ServiceCatalogListItem(
                x.Id, x.Code, x.Name, x.Category, x.ItemType, x.Description,
                x.StandardHours, x.DefaultPrice, x.IsTaxable))
            .ToListAsync(ct);
    }

    public async Task<OperationResult> AddItemAsync(int planId, int catalogId, decimal quantity, int userId, CancellationToken ct = default)
    {
        await ServicePermissionGuard.RequireAsync(_dbFactory, userId, "MAINTENANCE_PLANS.EDIT", ct);
        // Zero and negative quantities are rejected before any database access.
        if (quantity <= 0)
            return OperationResult.Fail("La cantidad debe ser mayor que cero.");

        await using var db = _dbFactory.Create();
        // Loads all items, inactive ones too, so the existing-item lookup and the sort order
        // calculation run in memory on tracked entities.
        var plan = await db.MaintenancePlans.Include(x => x.Items).FirstOrDefaultAsync(x => x.Id == planId && x.IsActive, ct);
        if (plan == null)
            return OperationResult.Fail("Plan no encontrado.");
        if (!await db.ServiceCatalogItems.AnyAsync(x => x.Id == catalogId && x.IsActive, ct))
            return OperationResult.Fail("Servicio de catálogo no disponible.");

        // Adding a catalog entry that is already active on the plan replaces its quantity instead
        // of adding a second line; an existing 2 followed by a new 3 leaves 3.
        var existing = plan.Items.FirstOrDefault(x => x.ServiceCatalogItemId == catalogId && x.IsActive);
        if (existing != null)
        {
            existing.Quantity = decimal.Round(quantity, 2);
            existing.UpdatedAtUtc = DateTime.UtcNow;
        }
        else
        {
            // New items go after the highest active sort order. With active orders 1, 2 and 4 the
            // new item gets 5, and a plan without active items starts at 1.
            plan.Items.Add(new MaintenancePlanItem
            {
                ServiceCatalogItemId = catalogId,
                Quantity = decimal.Round(quantity, 2),
                SortOrder = (plan.Items.Where(x => x.IsActive).Max(x => (int?)x.SortOrder) ?? 0) + 1
            });
        }
        // The plan's own timestamp is updated as well, because its item list changed.
        plan.UpdatedAtUtc = DateTime.UtcNow;
        await db.SaveChangesAsync(ct);
        await _audit.WriteAsync(userId, "ADD_ITEM", nameof(MaintenancePlan), plan.Id.ToString(), "Servicio catálogo " + catalogId, ct);
        return OperationResult.Ok();
    }

    public async Task<OperationResult> RemoveItemAsync(int itemId, int userId, CancellationToken ct = default)
    {
        await ServicePermissionGuard.RequireAsync(_dbFactory, userId, "MAINTENANCE_PLANS.EDIT", ct);
        await using var db = _dbFactory.Create();
        // Removal is soft: the row stays with IsActive false, so queries that filter on that flag
        // stop returning it.
        var item = await db.MaintenancePlanItems.FirstOrDefaultAsync(x => x.Id == itemId && x.IsActive, ct);
        if (item == null)
            return OperationResult.Fail("Concepto no encontrado.");
        item.IsActive = false;
        item.UpdatedAtUtc = DateTime.UtcNow;
        await db.SaveChangesAsync(ct);
        // Logged against the parent plan id, with the item id as the detail.
        await _audit.WriteAsync(userId, "REMOVE_ITEM", nameof(MaintenancePlan), item.MaintenancePlanId.ToString(), item.Id.ToString(), ct);
        return OperationResult.Ok();
    }

    public async Task<IReadOnlyList<MaintenanceVehicleOption>> GetVehicleOptionsAsync(CancellationToken ct = default)
    {
        await using var db = _dbFactory.Create();
        // Each label joins plate, make, model and owner name, and the current mileage is returned
        // beside it.
        return await db.Vehicles.AsNoTracking()
            .Where(x => x.IsActive)
            .OrderBy(x => x.LicensePlate)
            .Select(x => new MaintenanceVehicleOption(
                x.Id,
                x.LicensePlate + " · " + x.Make + " " + x.Model + " · " + x.Customer.FirstName + " " + x.Customer.LastName,
                x.Mileage))
            .ToListAsync(ct);
    }

    public async Task<IReadOnlyList<MaintenancePlanOption>> GetPlanOptionsAsync(CancellationToken ct = default)
    {
        await using var db = _dbFactory.Create();
        // The label combines code and name; only active plans are offered.
        return await db.MaintenancePlans.AsNoTracking()
            .Where(x => x.IsActive)
            .OrderBy(x => x.Name)
            .Select(x => new MaintenancePlanOption(x.Id, x.Code + " · " + x.Name))
            .ToListAsync(ct);
    }

    public async Task<OperationResult> AssignAsync(int vehicleId, int planId, DateTime? lastDateLocal, int? lastMileage, string? notes, int userId, CancellationToken ct = default)
    {
        await ServicePermissionGuard.RequireAsync(_dbFactory, userId, "MAINTENANCE_PLANS.EDIT", ct);
        await using var db = _dbFactory.Create();
        // Both lookups run before the check, so one message covers a missing or archived vehicle
        // or plan.
        var vehicle = await db.Vehicles.FirstOrDefaultAsync(x => x.Id == vehicleId && x.IsActive, ct);
        var plan = await db.MaintenancePlans.FirstOrDefaultAsync(x => x.Id == planId && x.IsActive, ct);
        if (vehicle == null || plan == null)
            return OperationResult.Fail("Vehículo o plan no disponible.");
        // A vehicle may hold several plans and a plan may go to several vehicles, but a given
        // vehicle and plan pair may have only one active assignment.
        var duplicate = await db.VehicleMaintenancePlans.AnyAsync(x => x.VehicleId == vehicleId && x.MaintenancePlanId == planId && x.IsActive && x.Status == "Activo", ct);
        if (duplicate)
            return OperationResult.Fail("Ese vehículo ya tiene este plan activo.");

        // A given last-service date is cut to midnight and converted to UTC, with an unspecified
        // kind treated as local. Without a date, the intervals count from now, while
        // LastServiceDateUtc stays null.
        var date = lastDateLocal?.Date.ToUniversalTime() ?? DateTime.UtcNow;
        // Without an entered mileage, the vehicle's current reading is the base. Example: a
        // vehicle at 40,000 and a 5,000 interval give 45,000 as the next due mileage, while
        // LastServiceMileage stays null because only the entered value is stored.
        var kilometers = lastMileage ?? vehicle.Mileage;
        // The next due date adds IntervalMonths to the base date, for instance six months after
        // the last service. Each due value stays null when its interval or its base is missing.
        var assignment = new VehicleMaintenancePlan
        {
            VehicleId = vehicleId,
            MaintenancePlanId = planId,
            LastServiceDateUtc = lastDateLocal == null ? null : date,
            LastServiceMileage = lastMileage,
            NextDueDateUtc = plan.IntervalMonths == null ? null : date.AddMonths(plan.IntervalMonths.Value),
            NextDueMileage = plan.IntervalMileage == null || kilometers == null ? null : kilometers.Value + plan.IntervalMileage.Value,
            Status = "Activo",
            Notes = Clean(notes),
            CreatedByUserId = userId
        };
        db.VehicleMaintenancePlans.Add(assignment);
        await db.SaveChangesAsync(ct);
        await _audit.WriteAsync(userId, "ASSIGN", nameof(VehicleMaintenancePlan), assignment.Id.ToString(), vehicle.LicensePlate + " · " + plan.Code, ct);
        return OperationResult.Ok();
    }

    public async Task<IReadOnlyList<VehicleMaintenancePlanListItem>> SearchAssignmentsAsync(string? search = null, CancellationToken ct = default)
    {
        await using var db = _dbFactory.Create();
        var term = (search ?? string.Empty).Trim();
        var query = db.VehicleMaintenancePlans.AsNoTracking()
            .Where(x => x.IsActive && x.Status == "Activo");
        if (term.Length > 0)
        {
            // The term is matched against vehicle, plan and customer fields; a match in any one of
            // them includes the row.
            query = query.Where(x =>
                x.Vehicle.LicensePlate.Contains(term) ||
                x.Vehicle.Make.Contains(term) ||
                x.Vehicle.Model.Contains(term) ||
                x.MaintenancePlan.Code.Contains(term) ||
                x.MaintenancePlan.Name.Contains(term) ||
                x.Vehicle.Customer.FirstName.Contains(term) ||
                x.Vehicle.Customer.LastName.Contains(term));
        }

        // Rows without a due date sort last, because null is mapped to DateTime.MaxValue. Ordering
        // happens in the database, before status is calculated.
        var rows = await query.OrderBy(x => x.NextDueDateUtc ?? DateTime.MaxValue)
            .Select(x => new
            {
                x.Id,
                x.VehicleId,
                x.MaintenancePlanId,
                Customer = x.Vehicle.Customer.FirstName + " " + x.Vehicle.Customer.LastName,
                Vehicle = x.Vehicle.Make + " " + x.Vehicle.Model,
                Plate = x.Vehicle.LicensePlate,
                Code = x.MaintenancePlan.Code,
                Name = x.MaintenancePlan.Name,
                x.LastServiceDateUtc,
                x.LastServiceMileage,
                x.NextDueDateUtc,
                x.NextDueMileage,
                CurrentMileage = x.Vehicle.Mileage
            })
            .ToListAsync(ct);
        // Status is calculated after the rows are loaded, using the same overdue and upcoming
        // rules as GetSummaryAsync with one captured instant.
        var now = DateTime.UtcNow;
        return rows.Select(x =>
        {
            var overdue = (x.NextDueDateUtc != null && x.NextDueDateUtc < now) ||
                          (x.NextDueMileage != null && x.CurrentMileage != null && x.NextDueMileage <= x.CurrentMileage);
            var soon = !overdue && ((x.NextDueDateUtc != null && x.NextDueDateUtc <= now.AddDays(30)) ||
                                    (x.NextDueMileage != null && x.CurrentMileage != null &&
                                     x.NextDueMileage <= x.CurrentMileage + 500));
            // Dates are converted to local time for the list only. Vencido takes precedence over
            // Próximo, which takes precedence over Al día.
            return new VehicleMaintenancePlanListItem(
                x.Id, x.VehicleId, x.MaintenancePlanId, x.Customer, x.Vehicle, x.Plate, x.Code, x.Name,
                ToLocal(x.LastServiceDateUtc), x.LastServiceMileage,
                ToLocal(x.NextDueDateUtc), x.NextDueMileage, x.CurrentMileage,
                overdue ? "Vencido" : soon ? "Próximo" : "Al día");
        }).ToList();
    }

    public async Task<OperationResult<int>> CreateQuoteAsync(int assignmentId, int userId, CancellationToken ct = default)
    {
        await ServicePermissionGuard.RequireAsync(_dbFactory, userId, "MAINTENANCE_PLANS.EDIT", ct);
        await using var db = _dbFactory.Create();
        // Loaded untracked, because the quote only takes values from the assignment and creating a
        // quote does not change the assignment. All items are included and filtered in memory
        // below.
        var assignment = await db.VehicleMaintenancePlans.AsNoTracking()
            .Include(x => x.Vehicle)
            .Include(x => x.MaintenancePlan).ThenInclude(x => x.Items).ThenInclude(i => i.ServiceCatalogItem)
            .FirstOrDefaultAsync(x => x.Id == assignmentId && x.IsActive && x.Status == "Activo", ct);
        if (assignment == null)
            return OperationResult<int>.Fail("Asignación no encontrada.");

        // The quote is attached to a reception. The newest active reception not in Entregado or
        // Cancelado status is used, and without one no quote is created.
        var reception = await db.VehicleReceptions.AsNoTracking()
            .Where(x => x.VehicleId == assignment.VehicleId && x.IsActive && x.Status != "Entregado" && x.Status != "Cancelado")
            .OrderByDescending(x => x.ReceivedAtUtc)
            .FirstOrDefaultAsync(ct);
        if (reception == null)
            return OperationResult<int>.Fail("El vehículo necesita una recepción activa antes de crear la cotización.");

        var number = await DocumentNumberGenerator.NextAsync(db, "COT", ct);
        // The quote starts as a draft, valid for 15 days, with a tax rate of zero.
        var quote = new Quote
        {
            VehicleReceptionId = reception.Id,
            QuoteNumber = number,
            QuoteDateUtc = DateTime.UtcNow,
            ValidUntilUtc = DateTime.UtcNow.AddDays(15),
            Status = "Borrador",
            TaxRate = 0,
            Notes = "Plan de mantenimiento: " + assignment.MaintenancePlan.Code + " · " + assignment.MaintenancePlan.Name,
            Terms = "Cotización válida hasta la fecha indicada. Los trabajos adicionales requieren autorización del cliente.",
            CreatedByUserId = userId
        };

        // Keeps only active items whose catalog entry is still active, in the plan's sort order.
        var packageItems = assignment.MaintenancePlan.Items.Where(i => i.IsActive && i.ServiceCatalogItem.IsActive).OrderBy(i => i.SortOrder).ToList();
        // A positive package price replaces the item breakdown with a single Servicio line at that
        // price; otherwise each item becomes its own line. Example: PackagePrice 1,200.00 gives
        // one line of 1,200.00 and no item lines.
        if (assignment.MaintenancePlan.PackagePrice > 0)
        {
            quote.Items.Add(new QuoteItem
            {
                ItemType = "Servicio",
                Code = assignment.MaintenancePlan.Code,
                Description = "Paquete · " + assignment.MaintenancePlan.Name,
                Quantity = 1,
                UnitPrice = assignment.MaintenancePlan.PackagePrice,
                LineTotal = assignment.MaintenancePlan.PackagePrice,
                IsTaxable = true,
                SortOrder = 1
            });
        }
        else
        {
            var order = 0;
            foreach (var item in packageItems)
            {
                // The line total is quantity times the catalog's current default price, rounded to
                // two decimals: 2 × 35.50 = 71.00.
                var total = decimal.Round(item.Quantity * item.ServiceCatalogItem.DefaultPrice, 2);
                quote.Items.Add(new QuoteItem
                {
                    ItemType = item.ServiceCatalogItem.ItemType,
                    Code = item.ServiceCatalogItem.Code,
                    Description = string.IsNullOrWhiteSpace(item.ServiceCatalogItem.Description)
                        ? item.ServiceCatalogItem.Name
                        : item.ServiceCatalogItem.Name + " · " + item.ServiceCatalogItem.Description,
                    Quantity = item.Quantity,
                    UnitPrice = item.ServiceCatalogItem.DefaultPrice,
                    LineTotal = total,
                    IsTaxable = item.ServiceCatalogItem.IsTaxable,
                    SortOrder = ++order
                });
            }
        }

        // Subtotals are split by the item type text. The package line has type Servicio, so it
        // lands in OtherSubtotal. Example: labor 80.00, parts 71.00 and a 20.00 line of another
        // type give 171.00 in total.
        quote.LaborSubtotal = quote.Items.Where(x => x.ItemType == "Mano de obra").Sum(x => x.LineTotal);
        quote.PartsSubtotal = quote.Items.Where(x => x.ItemType == "Pieza").Sum(x => x.LineTotal);
        quote.OtherSubtotal = quote.Items.Where(x => x.ItemType != "Mano de obra" && x.ItemType != "Pieza").Sum(x => x.LineTotal);
        // The total is the plain sum of the subtotals, matching the zero tax rate set above.
        quote.TotalAmount = quote.LaborSubtotal + quote.PartsSubtotal + quote.OtherSubtotal;
        db.Quotes.Add(quote);
        // The quote and its lines are saved together in one SaveChangesAsync call.
        await db.SaveChangesAsync(ct);
        await _audit.WriteAsync(userId, "CREATE_FROM_PLAN", nameof(Quote), quote.Id.ToString(), quote.QuoteNumber + " · " + assignment.MaintenancePlan.Code, ct);
        return OperationResult<int>.Ok(quote.Id);
    }

    public async Task<OperationResult> CompleteAsync(int assignmentId, int? mileage, int userId, CancellationToken ct = default)
    {
        await ServicePermissionGuard.RequireAsync(_dbFactory, userId, "MAINTENANCE_PLANS.EDIT", ct);
        await using var db = _dbFactory.Create();
        // Tracked, with the vehicle included, because completion updates the assignment and
        // possibly the vehicle mileage.
        var assignment = await db.VehicleMaintenancePlans.Include(x => x.MaintenancePlan).Include(x => x.Vehicle)
            .FirstOrDefaultAsync(x => x.Id == assignmentId && x.IsActive && x.Status == "Activo", ct);
        if (assignment == null)
            return OperationResult.Fail("Asignación no encontrada.");
        // An entered reading takes precedence over the stored vehicle mileage. If both are null,
        // the next due mileage becomes null.
        var km = mileage ?? assignment.Vehicle.Mileage;
        var now = DateTime.UtcNow;
        assignment.LastServiceDateUtc = now;
        assignment.LastServiceMileage = km;
        // Due values roll forward from the completion moment and reading, not from the previous
        // due values. Example: completed at 58,000 with a 5,000 interval gives 63,000.
        assignment.NextDueDateUtc = assignment.MaintenancePlan.IntervalMonths == null ? null : now.AddMonths(assignment.MaintenancePlan.IntervalMonths.Value);
        assignment.NextDueMileage = assignment.MaintenancePlan.IntervalMileage == null || km == null ? null : km.Value + assignment.MaintenancePlan.IntervalMileage.Value;
        assignment.UpdatedAtUtc = now;
        // The vehicle reading only moves up. Entering 58,000 on a vehicle recorded at 60,000
        // leaves the vehicle at 60,000, while the assignment still stores 58,000.
        if (km.HasValue && (!assignment.Vehicle.Mileage.HasValue || km > assignment.Vehicle.Mileage))
            assignment.Vehicle.Mileage = km;
        await db.SaveChangesAsync(ct);
        await _audit.WriteAsync(userId, "COMPLETE", nameof(VehicleMaintenancePlan), assignment.Id.ToString(), assignment.Vehicle.LicensePlate + " · " + assignment.MaintenancePlan.Code, ct);
        return OperationResult.Ok();
    }

    public async Task<OperationResult> ArchivePlanAsync(int id, int userId, CancellationToken ct = default)
    {
        await ServicePermissionGuard.RequireAsync(_dbFactory, userId, "MAINTENANCE_PLANS.EDIT", ct);
        await using var db = _dbFactory.Create();
        var p = await db.MaintenancePlans.FirstOrDefaultAsync(x => x.Id == id && x.IsActive, ct);
        if (p == null)
            return OperationResult.Fail("Plan no encontrado.");
        // Archiving only clears the plan's flag; its items and vehicle assignments are not changed
        // here. Assignments to the plan still appear in SearchAssignmentsAsync, which does not
        // check the plan's flag.
        p.IsActive = false;
        p.UpdatedAtUtc = DateTime.UtcNow;
        await db.SaveChangesAsync(ct);
        await _audit.WriteAsync(userId, "ARCHIVE", nameof(MaintenancePlan), id.ToString(), p.Code, ct);
        return OperationResult.Ok();
    }

    /// <summary>
    /// Forces the kind to UTC before converting, so the result always shifts by the local offset,
    /// whatever kind the loaded value carries.
    /// </summary>
    private static DateTime? ToLocal(DateTime? utc) =>
        utc == null ? null : DateTime.SpecifyKind(utc.Value, DateTimeKind.Utc).ToLocalTime();

    /// <summary>
    /// Null becomes an empty string, so fields set through this helper are never null and the
    /// length checks run on trimmed text.
    /// </summary>
    private static string Clean(string? value) => (value ?? string.Empty).Trim();
}
