/*
 * Tests the per-vehicle snapshot built by VehicleIntelligenceService from reminders, maintenance,
 * inspections, diagnostics, invoices and warranties: ranked recommendations, counters, health
 * status and a history list. It also covers plate search and how inactive vehicles are excluded.
 * Each test seeds rows straight through a TestDb context and then reads them back through the
 * service.
 */
using LorveVo.Core.Entities;
using LorveVo.Services;

namespace LorveVo.Tests;

public class VehicleIntelligenceTests
{
    [Fact]
    public async Task Snapshot_of_a_vehicle_with_history_ranks_recommendations_and_counts()
    {
        using var t = new TestDb();
        // AddWorkOrder creates vehicle HIS001 at the default 50,000 km, with its reception,
        // approved quote and one work order.
        var order = t.AddWorkOrder("Completada", plate: "HIS001");
        var now = DateTime.UtcNow;
        int vehicleId;
        using (var db = t.Db())
        {
            // Single works because this test database holds only the reception created just above.
            var reception = db.VehicleReceptions.Single();
            vehicleId = reception.VehicleId;
            // Gives the last service type and the next service mileage, 55,000, that are expected
            // at 287.
            db.MaintenanceRecords.Add(new MaintenanceRecord { VehicleId = vehicleId, ServiceDateUtc = now.AddDays(-90), Mileage = 45_000, ServiceType = "Cambio de aceite", NextServiceMileage = 55_000 });
            // Three open reminders: 600 km ahead of the current 50,000, two days overdue, and 200
            // days away. The completed one is expected to stay out of the four open
            // recommendations.
            db.MaintenanceReminders.AddRange(
                new MaintenanceReminder { VehicleId = vehicleId, ReminderType = "Frenos", DueMileage = 50_600 },
                new MaintenanceReminder { VehicleId = vehicleId, ReminderType = "Aceite", DueDateUtc = now.AddDays(-2) },
                new MaintenanceReminder { VehicleId = vehicleId, ReminderType = "Filtro", DueDateUtc = now.AddDays(200) },
                new MaintenanceReminder { VehicleId = vehicleId, ReminderType = "Hecho", Status = "Completado" });
            var inspection = new VehicleInspection { VehicleReceptionId = reception.Id, InspectionNumber = "DVI-1", StartedAtUtc = now.AddDays(-1), Status = "Completada", InspectedByUserId = t.AdminId };
            // Together with the three open reminders, this item makes the four expected
            // recommendations, and the "Correcto" item adds none.
            inspection.Items.Add(new InspectionItem { Category = "Frenos", ItemName = "Pastillas", Status = "Recomendado" });
            inspection.Items.Add(new InspectionItem { Category = "Luces", ItemName = "Faro", Status = "Correcto" });
            db.VehicleInspections.Add(inspection);
            // The only invoice, so the lifetime invoiced total is 116.
            db.Invoices.Add(new Invoice { WorkOrderId = order.Id, InvoiceNumber = "FAC-1", TotalAmount = 116m, Status = "Pagada" });
            // One warranty runs from now for three months and the other ended a year ago, so one
            // is active.
            db.Warranties.AddRange(
                new Warranty { WarrantyNumber = "GAR-1", WorkOrderId = order.Id, VehicleId = vehicleId, StartDateUtc = now, EndDateUtc = now.AddMonths(3) },
                new Warranty { WarrantyNumber = "GAR-2", WorkOrderId = order.Id, VehicleId = vehicleId, StartDateUtc = now.AddYears(-2), EndDateUtc = now.AddYears(-1) });
            db.SaveChanges();
        }
        var service = new VehicleIntelligenceService(t.Factory);

        // A partial plate, "HIS", finds the vehicle.
        Assert.Equal(vehicleId, Assert.Single(await service.SearchVehiclesAsync("HIS")).Id);
        var s = (await service.GetSnapshotAsync(vehicleId))!;

        // The list is ordered from most pressing to least.
        Assert.Equal(new[] { "Urgente", "Próximo", "Recomendado", "Programado" }, s.Recommendations.Select(r => r.Priority));
        Assert.Equal((4, 1, 1, 1, 1, 116m), (s.OpenRecommendations, s.UrgentRecommendations, s.ActiveWarranties, s.WorkOrderCount, s.MaintenanceCount, s.LifetimeInvoiced));
        Assert.Equal(("Atención inmediata", "Cambio de aceite", 55_000), (s.HealthStatus, s.LastServiceType, s.NextServiceMileage));
        // Distinct and Order make the check ignore how many entries there are and their date
        // order. Warranties do not appear as history types.
        Assert.Equal(new[] { "DVI", "Factura", "Mantenimiento", "Orden de trabajo" }, s.History.Select(h => h.Type).Distinct().Order());
    }

    [Fact]
    public async Task Open_urgent_diagnosis_is_an_urgent_recommendation()
    {
        using var t = new TestDb();
        t.AddWorkOrder(plate: "DIA001");
        int vehicleId;
        using (var db = t.Db())
        {
            var reception = db.VehicleReceptions.Single();
            vehicleId = reception.VehicleId;
            // The diagnostic editor offers the severities "Normal" and "Urgente".
            db.VehicleDiagnostics.Add(new VehicleDiagnostic { VehicleReceptionId = reception.Id, DiagnosticNumber = "DIA-1", StartedAtUtc = DateTime.UtcNow, Status = "En proceso", Severity = "Urgente", RecommendedSolution = "Cambiar bomba de agua", DiagnosedByUserId = t.AdminId });
            db.SaveChanges();
        }

        var s = (await new VehicleIntelligenceService(t.Factory).GetSnapshotAsync(vehicleId))!;
        // The work order alone gives no recommendation, so the diagnosis is the only one.
        var recommendation = Assert.Single(s.Recommendations);
        Assert.Equal(("Urgente", "Diagnóstico", "Atención inmediata"), (recommendation.Priority, recommendation.Source, s.HealthStatus));
    }

    [Fact]
    public async Task Vehicle_without_history_is_up_to_date_and_an_inactive_one_has_no_snapshot()
    {
        using var t = new TestDb();
        // A vehicle with a customer and nothing else.
        var vehicle = t.AddVehicle();
        var service = new VehicleIntelligenceService(t.Factory);

        var s = (await service.GetSnapshotAsync(vehicle.Id))!;
        // No recommendations and no invoices give "Al día" and zero totals.
        Assert.Equal(("Al día", 0, 0m), (s.HealthStatus, s.OpenRecommendations, s.LifetimeInvoiced));
        Assert.Empty(s.History);

        using (var db = t.Db())
        {
            // Deactivated straight in the database, without going through the service.
            db.Vehicles.Find(vehicle.Id)!.IsActive = false;
            db.SaveChanges();
        }
        // An inactive vehicle has no snapshot, and even an empty search skips it.
        Assert.Null(await service.GetSnapshotAsync(vehicle.Id));
        Assert.Empty(await service.SearchVehiclesAsync(""));
    }
}
