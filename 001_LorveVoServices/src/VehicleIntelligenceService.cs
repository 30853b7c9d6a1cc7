/*
 * Builds a searchable list of workshop vehicles and a per-vehicle summary from the database.
 * SearchVehiclesAsync filters active vehicles by a trimmed term and projects them to list options.
 * GetSnapshotAsync loads one active vehicle with its active maintenance records, open reminders,
 * receptions, inspections, diagnostics, work orders, invoices, warranties and deliveries.
 * Inspections, diagnostics and work orders are reached through reception ids, and invoices through
 * work order ids. From these rows it derives ranked recommendations, a history timeline capped at
 * 100 entries, counts, an invoice total and a status text. Each call opens and disposes its own
 * context, so the instance holds nothing but the factory.
 */
using LorveVo.Data;
using LorveVo.Core.Entities;
using LorveVo.Services.Models;
using Microsoft.EntityFrameworkCore;

namespace LorveVo.Services;

public sealed class VehicleIntelligenceService
{
    /// <summary>
    /// Used only to create a short-lived context per call, so no context outlives a single method.
    /// </summary>
    private readonly DbContextFactory _factory;

    public VehicleIntelligenceService(DbContextFactory factory)
    {
        _factory = factory;
    }

    public async Task<List<IntelligentVehicleOption>> SearchVehiclesAsync(string? search, CancellationToken ct = default)
    {
        // The context is disposed when the method returns, and every query is no-tracking because
        // nothing is written back.
        await using var db = _factory.Create();

        // A null or whitespace-only search becomes empty, which skips the text filter and returns
        // every active vehicle.
        var term = (search ?? string.Empty).Trim();

        var query = db.Vehicles
            .AsNoTracking()
            .Include(v => v.Customer)
            .Where(v => v.IsActive);

        if (term.Length > 0)
        {
            // A vehicle matches when the term appears anywhere in the plate, VIN, make, model or
            // the customer's first or last name.
            query = query.Where(v =>
                v.LicensePlate.Contains(term) ||
                v.Vin.Contains(term) ||
                v.Make.Contains(term) ||
                v.Model.Contains(term) ||
                v.Customer.FirstName.Contains(term) ||
                v.Customer.LastName.Contains(term));
        }

        // The display name is built from make, model and an optional year, for example "Toyota
        // Corolla 2018", or "Toyota Corolla" when the year is null.
        return await query
            .OrderBy(v => v.LicensePlate)
            .Select(v => new IntelligentVehicleOption(
                v.Id,
                v.Make + " " + v.Model + (v.Year.HasValue ? " " + v.Year.Value : ""),
                v.LicensePlate,
                v.Customer.FirstName + " " + v.Customer.LastName,
                v.Mileage))
            .ToListAsync(ct);
    }

    /// <summary>
    /// Returns null when no active vehicle has this id; otherwise the snapshot reflects only active
    /// rows.
    /// </summary>
    public async Task<VehicleIntelligenceSnapshot?> GetSnapshotAsync(int vehicleId, CancellationToken ct = default)
    {
        await using var db = _factory.Create();

        var vehicle = await db.Vehicles
            .AsNoTracking()
            .Include(v => v.Customer)
            .FirstOrDefaultAsync(v => v.Id == vehicleId && v.IsActive, ct);

        if (vehicle is null)
        {
            return null;
        }

        var maintenanceRows = await db.MaintenanceRecords
            .AsNoTracking()
            .Where(m => m.VehicleId == vehicleId && m.IsActive)
            .OrderByDescending(m => m.ServiceDateUtc)
            .ToListAsync(ct);

        // Reminders in status "Completado" are excluded, so only open reminders can become
        // recommendations.
        var reminders = await db.MaintenanceReminders
            .AsNoTracking()
            .Where(r => r.VehicleId == vehicleId && r.IsActive && r.Status != "Completado")
            .OrderBy(r => r.DueDateUtc)
            .ToListAsync(ct);

        var receptions = await db.VehicleReceptions
            .AsNoTracking()
            .Where(r => r.VehicleId == vehicleId && r.IsActive)
            .OrderByDescending(r => r.ReceivedAtUtc)
            .ToListAsync(ct);

        // The ids are materialized so later Contains filters run as set lookups. Rows not tied to
        // one of this vehicle's active receptions are never loaded, and an empty array yields
        // empty results.
        var receptionIds = receptions.Select(r => r.Id).ToArray();

        var inspections = await db.VehicleInspections
            .AsNoTracking()
            .Where(i => receptionIds.Contains(i.VehicleReceptionId) && i.IsActive)
            .OrderByDescending(i => i.StartedAtUtc)
            .ToListAsync(ct);

        var inspectionIds = inspections.Select(i => i.Id).ToArray();

        // Only items marked "Urgente" or "Recomendado" are loaded, because only these produce
        // recommendations below.
        var warningItems = await db.InspectionItems
            .AsNoTracking()
            .Where(i => inspectionIds.Contains(i.VehicleInspectionId)
                        && i.IsActive
                        && (i.Status == "Urgente" || i.Status == "Recomendado"))
            .OrderBy(i => i.SortOrder)
            .ToListAsync(ct);

        var diagnostics = await db.VehicleDiagnostics
            .AsNoTracking()
            .Where(d => receptionIds.Contains(d.VehicleReceptionId) && d.IsActive)
            .OrderByDescending(d => d.StartedAtUtc)
            .ToListAsync(ct);

        var workOrders = await db.WorkOrders
            .AsNoTracking()
            .Where(w => receptionIds.Contains(w.VehicleReceptionId) && w.IsActive)
            .OrderByDescending(w => w.OpenedAtUtc)
            .ToListAsync(ct);

        // Invoices are found only through these work orders, so an invoice without a loaded work
        // order is left out.
        var workOrderIds = workOrders.Select(w => w.Id).ToArray();

        var invoices = await db.Invoices
            .AsNoTracking()
            .Where(i => workOrderIds.Contains(i.WorkOrderId) && i.IsActive)
            .OrderByDescending(i => i.InvoiceDateUtc)
            .ToListAsync(ct);

        var warranties = await db.Warranties
            .AsNoTracking()
            .Where(w => w.VehicleId == vehicleId && w.IsActive)
            .OrderByDescending(w => w.StartDateUtc)
            .ToListAsync(ct);

        var deliveries = await db.VehicleDeliveries
            .AsNoTracking()
            .Where(d => d.VehicleId == vehicleId && d.IsActive)
            .OrderByDescending(d => d.DeliveredAtUtc)
            .ToListAsync(ct);

        // Captured once, so every date comparison below uses the same instant.
        var now = DateTime.UtcNow;

        // Unknown mileage becomes 0. Every mileage check below is guarded by currentMileage > 0,
        // or allows 0 outright, so an unknown odometer never marks anything due or exceeded.
        var currentMileage = vehicle.Mileage ?? 0;

        var recommendations = new List<VehicleRecommendationItem>();

        foreach (var r in reminders)
        {
            // With mileage 50,000, DueMileage 49,000 is due (Urgente) and 50,800 is soon (800 ≤
            // 1000, Próximo). A due date 10 days ahead is soon, while one 45 days ahead with no
            // due mileage stays Programado.
            var dueByDate = r.DueDateUtc.HasValue && r.DueDateUtc.Value < now;
            var dueByMileage = r.DueMileage.HasValue && currentMileage > 0 && r.DueMileage.Value <= currentMileage;
            var soonByDate = r.DueDateUtc.HasValue && r.DueDateUtc.Value >= now && r.DueDateUtc.Value <= now.AddDays(30);
            var soonByMileage = r.DueMileage.HasValue && currentMileage > 0 && r.DueMileage.Value > currentMileage && (r.DueMileage.Value - currentMileage) <= 1000;

            // Due wins over soon, so a reminder overdue by date but far off by mileage is still
            // Urgente.
            var priority = dueByDate || dueByMileage ? "Urgente" : soonByDate || soonByMileage ? "Próximo" : "Programado";

            recommendations.Add(new VehicleRecommendationItem(
                priority,
                "Mantenimiento",
                r.ReminderType,
                r.Description,
                r.DueDateUtc?.ToLocalTime(),
                r.DueMileage,
                r.Status));
        }

        // Inspections are sorted newest first, so only the latest inspection's warning items
        // become recommendations.
        var latestInspection = inspections.FirstOrDefault();

        if (latestInspection is not null)
        {
            foreach (var item in warningItems.Where(x => x.VehicleInspectionId == latestInspection.Id))
            {
                // When the recommendation text is blank, the technician notes are used as the
                // description instead.
                recommendations.Add(new VehicleRecommendationItem(
                    item.Status == "Urgente" ? "Urgente" : "Recomendado",
                    "DVI",
                    $"{item.Category} · {item.ItemName}",
                    string.IsNullOrWhiteSpace(item.Recommendation) ? item.TechnicianNotes : item.Recommendation,
                    null,
                    null,
                    item.Status));
            }
        }

        // Only the newest diagnostic with a recommended solution is considered. If that one is
        // "Completado", nothing is added, even when an older diagnostic is still open.
        var activeDiagnostic = diagnostics.FirstOrDefault(d => !string.IsNullOrWhiteSpace(d.RecommendedSolution));

        if (activeDiagnostic is not null && activeDiagnostic.Status != "Completado")
        {
            recommendations.Add(new VehicleRecommendationItem(
                activeDiagnostic.Severity == "Urgente" ? "Urgente" : "Recomendado",
                "Diagnóstico",
                activeDiagnostic.DiagnosticNumber,
                activeDiagnostic.RecommendedSolution,
                null,
                null,
                activeDiagnostic.Status));
        }

        // Rows are sorted by service date, newest first. The next date and next mileage each come
        // from the newest row that has that value, and these can be different rows.
        var lastMaintenance = maintenanceRows.FirstOrDefault();

        var nextMaintenanceDate = maintenanceRows
            .Where(m => m.NextServiceDateUtc.HasValue)
            .Select(m => m.NextServiceDateUtc)
            .FirstOrDefault();

        var nextMaintenanceMileage = maintenanceRows
            .Where(m => m.NextServiceMileage.HasValue)
            .Select(m => m.NextServiceMileage)
            .FirstOrDefault();

        // A warranty counts when it has no end date or has not ended, is within its mileage limit
        // or the mileage is unknown, and its status is not "Cancelada" in any letter case.
        var activeWarranties = warranties.Count(w =>
            (!w.EndDateUtc.HasValue || w.EndDateUtc.Value >= now) &&
            (!w.MileageLimit.HasValue || currentMileage == 0 || currentMileage <= w.MileageLimit.Value) &&
            !string.Equals(w.Status, "Cancelada", StringComparison.OrdinalIgnoreCase));

        var history = new List<VehicleHistoryItem>();

        // Manual maintenance entries, those without a work order, are labeled "Manual" instead of
        // an order reference.
        history.AddRange(maintenanceRows.Select(m => new VehicleHistoryItem(
            m.ServiceDateUtc.ToLocalTime(),
            "Mantenimiento",
            m.WorkOrderId.HasValue ? $"OT #{m.WorkOrderId.Value}" : "Manual",
            m.ServiceType,
            m.Description,
            "Registrado",
            m.Mileage)));

        // Mileage for inspections, diagnostics and work orders comes from the linked reception's
        // MileageIn, which may be null.
        history.AddRange(inspections.Select(i => new VehicleHistoryItem(
            i.StartedAtUtc.ToLocalTime(),
            "DVI",
            i.InspectionNumber,
            "Inspección digital",
            string.IsNullOrWhiteSpace(i.Summary) ? i.Recommendations : i.Summary,
            i.Status,
            receptions.FirstOrDefault(r => r.Id == i.VehicleReceptionId)?.MileageIn)));

        history.AddRange(diagnostics.Select(d => new VehicleHistoryItem(
            d.StartedAtUtc.ToLocalTime(),
            "Diagnóstico",
            d.DiagnosticNumber,
            string.IsNullOrWhiteSpace(d.TechnicalDiagnosis) ? "Diagnóstico técnico" : d.TechnicalDiagnosis,
            d.RecommendedSolution,
            d.Status,
            receptions.FirstOrDefault(r => r.Id == d.VehicleReceptionId)?.MileageIn)));

        history.AddRange(workOrders.Select(w => new VehicleHistoryItem(
            w.OpenedAtUtc.ToLocalTime(),
            "Orden de trabajo",
            w.WorkOrderNumber,
            "Orden de trabajo",
            w.InternalNotes,
            w.Status,
            receptions.FirstOrDefault(r => r.Id == w.VehicleReceptionId)?.MileageIn)));

        // Invoices carry no mileage and pass their total amount as an extra field.
        history.AddRange(invoices.Select(i => new VehicleHistoryItem(
            i.InvoiceDateUtc.ToLocalTime(),
            "Factura",
            i.InvoiceNumber,
            "Factura del taller",
            i.Notes,
            i.Status,
            null,
            i.TotalAmount)));

        history.AddRange(deliveries.Select(d => new VehicleHistoryItem(
            d.DeliveredAtUtc.ToLocalTime(),
            "Entrega",
            d.DeliveryNumber,
            "Vehículo entregado",
            d.ConditionNotes,
            "Entregado",
            d.DeliveryMileage)));

        // All six sources are merged by local date, newest first, and only the 100 most recent
        // entries are kept.
        history = history
            .OrderByDescending(h => h.DateLocal)
            .Take(100)
            .ToList();

        // Ranks are Urgente 0, Próximo 1, Recomendado 2 and anything else 3. Within a rank,
        // earlier due dates come first, and undated items sort last through DateTime.MaxValue.
        recommendations = recommendations
            .OrderBy(r => r.Priority == "Urgente" ? 0 : r.Priority == "Próximo" ? 1 : r.Priority == "Recomendado" ? 2 : 3)
            .ThenBy(r => r.DueDateLocal ?? DateTime.MaxValue)
            .ToList();

        var urgentCount = recommendations.Count(r => r.Priority == "Urgente");

        // For example, 2 urgent items give "Atención inmediata", 0 urgent out of 3 give "Revisión
        // próxima", and none give "Al día".
        var status = urgentCount > 0 ? "Atención inmediata" : recommendations.Count > 0 ? "Revisión próxima" : "Al día";

        var summary = urgentCount > 0
            ? $"Hay {urgentCount} recomendación(es) urgente(s) que requieren atención."
            : recommendations.Count > 0
                ? $"Hay {recommendations.Count} recomendación(es) pendientes o próximas."
                : "No hay recomendaciones pendientes con la información registrada.";

        // The invoice total sums every loaded invoice regardless of status. A missing last
        // maintenance shows "Sin registro" with a null date and mileage.
        return new VehicleIntelligenceSnapshot(
            vehicle.Id,
            vehicle.Make + " " + vehicle.Model + (vehicle.Year.HasValue ? " " + vehicle.Year.Value : ""),
            vehicle.LicensePlate,
            vehicle.Vin,
            vehicle.Customer.FirstName + " " + vehicle.Customer.LastName,
            vehicle.Mileage,
            status,
            summary,
            lastMaintenance?.ServiceDateUtc.ToLocalTime(),
            lastMaintenance?.Mileage,
            lastMaintenance?.ServiceType ?? "Sin registro",
            nextMaintenanceDate?.ToLocalTime(),
            nextMaintenanceMileage,
            recommendations.Count,
            urgentCount,
            activeWarranties,
            workOrders.Count,
            maintenanceRows.Count,
            invoices.Sum(i => i.TotalAmount),
            recommendations,
            history);
    }
}
