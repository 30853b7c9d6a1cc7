/*
 * Drives ReceptionService, QuoteService, WorkOrderService, InspectionService, AgendaService and
 * NotificationService with the same calls their screens make. AddReception and AddDraftQuote seed
 * a new vehicle with a reception for each plate, and a draft quote for a reception. Within a test,
 * later steps build on the state that earlier steps left, such as a quote's final decision, a bay
 * taken by another order or a cancelled appointment. Several tests also check that a write made
 * with t.ClerkId throws UnauthorizedAccessException while the same call with t.AdminId succeeds.
 */
using LorveVo.Core.Entities;
using LorveVo.Services;
using LorveVo.Services.Models;
using LorveVo.Shared;

namespace LorveVo.Tests;

/// <summary>
/// The services behind the operations screens (receptions, quotes, work orders, inspections,
/// agenda, notifications). Numbered documents are created only on SQL Server, so rows that carry a
/// number are seeded directly.
/// </summary>
public class OperationsScreensTests
{
    /// <summary>
    /// Each call adds a new vehicle with the given plate and a reception numbered from that plate,
    /// at 50,000 and with status "Recibido" unless another status is given.
    /// </summary>
    private static VehicleReception AddReception(TestDb t, string plate, string status = "Recibido")
    {
        var vehicle = t.AddVehicle(plate);
        using var db = t.Db();
        var reception = new VehicleReception { ReceptionNumber = "REC-" + plate, VehicleId = vehicle.Id, ReceivedAtUtc = DateTime.UtcNow, MileageIn = 50_000, CustomerConcern = "Ruido", Status = status, ReceivedByUserId = t.AdminId };
        db.VehicleReceptions.Add(reception);
        db.SaveChanges();
        return reception;
    }

    [Fact]
    public async Task Receptions_are_searched_and_their_status_changed()
    {
        using var t = new TestDb();
        var service = new ReceptionService(t.Factory, t.Audit);
        var reception = AddReception(t, "REC111");
        AddReception(t, "OTHER2");

        // The plate search matches only one of the two receptions, and the customer name comes
        // from the vehicle's owner.
        var found = Assert.Single(await service.SearchAsync("REC111"));
        Assert.Equal("Ana Pérez", found.CustomerName);
        // The status is stored trimmed, and a blank status is refused.
        Assert.True((await service.SetStatusAsync(reception.Id, " Esperando piezas ", t.AdminId)).Success);
        Assert.Equal("Esperando piezas", (await service.GetAsync(reception.Id))!.Status);
        Assert.False((await service.SetStatusAsync(reception.Id, " ", t.AdminId)).Success);
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => service.SetStatusAsync(reception.Id, "Entregado", t.ClerkId));
    }

    [Fact]
    public async Task Reception_edit_needs_a_concern_and_only_raises_vehicle_mileage()
    {
        using var t = new TestDb();
        var service = new ReceptionService(t.Factory, t.Audit);
        var reception = (await service.GetAsync(AddReception(t, "KM1").Id))!;

        reception.CustomerConcern = "  ";
        // A concern made only of spaces is refused.
        Assert.False((await service.SaveAsync(reception, [], t.AdminId)).Success);

        reception.CustomerConcern = "Frenos";
        reception.MileageIn = 40_000;
        // Lowering the reading to 40,000 still saves the reception but leaves the vehicle at
        // 50,000. Raising it to 60,000 then updates the vehicle.
        Assert.True((await service.SaveAsync(reception, [], t.AdminId)).Success);
        using (var db = t.Db()) Assert.Equal(50_000, db.Vehicles.Single().Mileage);
        reception.MileageIn = 60_000;
        await service.SaveAsync(reception, [], t.AdminId);
        using (var db = t.Db()) Assert.Equal(60_000, db.Vehicles.Single().Mileage);
    }

    private static Quote AddDraftQuote(TestDb t, VehicleReception reception, string number = "COT-1")
    {
        using var db = t.Db();
        // A draft valid for fifteen days, tied to the given reception.
        var quote = new Quote { VehicleReceptionId = reception.Id, QuoteNumber = number, QuoteDateUtc = DateTime.UtcNow, ValidUntilUtc = DateTime.UtcNow.AddDays(15), Status = "Borrador", CreatedByUserId = t.AdminId };
        db.Quotes.Add(quote);
        db.SaveChanges();
        return quote;
    }

    [Fact]
    public async Task Quote_items_give_subtotals_discount_and_tax()
    {
        using var t = new TestDb();
        var service = new QuoteService(t.Factory, t.Audit);
        var quote = AddDraftQuote(t, AddReception(t, "Q1"));

        // Only the labour line, 2 × 50 = 100, is flagged taxable. The part contributes 100 and the
        // line with the unknown type contributes 10.
        Assert.True((await service.AddItemAsync(quote.Id, "Mano de obra", "mo-1", "Diagnóstico", 2, 50, true, t.AdminId)).Success);
        await service.AddItemAsync(quote.Id, "Pieza", "p-1", "Pastillas", 1, 100, false, t.AdminId);
        await service.AddItemAsync(quote.Id, "Desconocido", "", "Lavado", 1, 10, false, t.AdminId);
        // A quantity of zero is refused.
        Assert.False((await service.AddItemAsync(quote.Id, "Pieza", "", "Sin cantidad", 0, 10, true, t.AdminId)).Success);
        var loaded = (await service.GetAsync(quote.Id))!;
        loaded.DiscountAmount = 55;
        loaded.TaxRate = 16;
        Assert.True((await service.SaveHeaderAsync(loaded, t.AdminId)).Success);

        var saved = (await service.GetAsync(quote.Id))!;
        // Subtotals by kind. The unknown type was stored as "Servicio" and counted under other.
        Assert.Equal((100m, 100m, 10m), (saved.LaborSubtotal, saved.PartsSubtotal, saved.OtherSubtotal));
        Assert.Equal("Servicio", saved.Items.Last().ItemType);
        // Taxable 100 less its share of the discount (55 × 100/210) at 16%.
        Assert.Equal(11.81m, saved.TaxAmount);
        // The total is the 210 subtotal − the 55 discount + 11.81 tax = 166.81.
        Assert.Equal(166.81m, saved.TotalAmount);
        Assert.True((await service.RemoveItemAsync(saved.Items.First().Id, t.AdminId)).Success);
        // Removing the labour line leaves no taxable amount, so the total is 100 + 10 − 55 = 55
        // with no tax.
        Assert.Equal(55m, (await service.GetAsync(quote.Id))!.TotalAmount);
    }

    [Fact]
    public async Task Quote_decision_rules_and_creation_checks()
    {
        using var t = new TestDb();
        var service = new QuoteService(t.Factory, t.Audit);
        var reception = AddReception(t, "Q2");
        AddReception(t, "Q3", "Entregado");
        var quote = AddDraftQuote(t, reception);

        // Q2 is the only reception offered; the Q3 reception, marked "Entregado", is left out.
        Assert.Equal(reception.Id, Assert.Single(await service.GetReceptionOptionsAsync()).Id);
        // A reception id that does not exist comes back as a failed result rather than an
        // exception.
        Assert.False((await service.CreateFromReceptionAsync(9999, t.AdminId)).Success);
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => service.CreateFromReceptionAsync(reception.Id, t.ClerkId));
        // Approving a quote with no items fails.
        Assert.False((await service.RecordDecisionAsync(quote.Id, true, null, t.AdminId)).Success);
        await service.AddItemAsync(quote.Id, "Pieza", "", "Filtro", 1, 20, true, t.AdminId);
        var header = (await service.GetAsync(quote.Id))!;
        header.Status = "Aprobada";
        // The header save refuses the status "Aprobada", while RecordDecisionAsync further down
        // can approve a quote that has items.
        Assert.False((await service.SaveHeaderAsync(header, t.AdminId)).Success);

        Assert.True((await service.RecordDecisionAsync(quote.Id, false, "Caro", t.AdminId)).Success);
        // A rejection leaves the reception at "Recibido".
        using (var db = t.Db()) Assert.Equal("Recibido", db.VehicleReceptions.Find(reception.Id)!.Status);
        // A quote that already has a decision cannot take a second one.
        Assert.Contains("decisión final", (await service.RecordDecisionAsync(quote.Id, true, null, t.AdminId)).Error);
        var approved = AddDraftQuote(t, AddReception(t, "Q4"), "COT-2");
        await service.AddItemAsync(approved.Id, "Pieza", "", "Filtro", 1, 20, true, t.AdminId);
        Assert.True((await service.RecordDecisionAsync(approved.Id, true, null, t.AdminId)).Success);
        // Approval moves the quote's reception to "Aprobado".
        using (var db = t.Db()) Assert.Equal("Aprobado", db.VehicleReceptions.Find(approved.VehicleReceptionId)!.Status);
        // The rejected quote takes no new items and cannot be set back to "Enviada".
        Assert.False((await service.AddItemAsync(quote.Id, "Pieza", "", "Otra", 1, 5, true, t.AdminId)).Success);
        header = (await service.GetAsync(quote.Id))!;
        header.Status = "Enviada";
        Assert.False((await service.SaveHeaderAsync(header, t.AdminId)).Success);
    }

    [Fact]
    public async Task Work_order_status_follows_the_allowed_transitions()
    {
        using var t = new TestDb();
        var service = new WorkOrderService(t.Factory, t.Audit);
        var order = t.AddWorkOrder();
        // Only the status changes between calls; the priority stays "Alta" and the optional fields
        // stay null.
        Task<OperationResult> Save(string status) => service.SaveAsync(order.Id, null, null, null, status, "Alta", null, null, null, t.AdminId);

        // A new order cannot jump straight to "Completada".
        Assert.False((await Save("Completada")).Success);
        Assert.True((await Save("En reparación")).Success);
        // Entering repair stamps StartedAtUtc.
        Assert.NotNull((await service.GetAsync(order.Id))!.StartedAtUtc);
        Assert.True((await Save("Control de calidad")).Success);
        Assert.True((await Save("Completada")).Success);
        var completed = (await service.GetAsync(order.Id))!;
        Assert.NotNull(completed.CompletedAtUtc);
        // Completion stamps CompletedAtUtc and moves the reception to "Listo para entregar".
        Assert.Equal("Listo para entregar", completed.VehicleReception.Status);
        // An unknown status is read as "Pendiente", which a completed order cannot go back to.
        Assert.False((await Save("Terminada")).Success);
        Assert.True((await Save("Entregada")).Success);
        // Delivery moves the reception to "Entregado".
        Assert.Equal("Entregado", (await service.GetAsync(order.Id))!.VehicleReception.Status);
        // A delivered order cannot be cancelled, while a fresh order can move straight to
        // "Cancelada", which sets its reception to "Cancelado".
        Assert.False((await Save("Cancelada")).Success);
        var other = t.AddWorkOrder(plate: "WO2");
        Assert.True((await service.SaveAsync(other.Id, null, null, null, "Cancelada", "Alta", null, null, null, t.AdminId)).Success);
        Assert.Equal("Cancelado", (await service.GetAsync(other.Id))!.VehicleReception.Status);
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => service.SaveAsync(order.Id, null, null, null, "Entregada", "Alta", null, null, null, t.ClerkId));
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => service.CreateFromApprovedQuoteAsync(order.QuoteId, t.ClerkId));
    }

    [Fact]
    public async Task Work_order_takes_a_technician_and_a_free_bay()
    {
        using var t = new TestDb();
        var service = new WorkOrderService(t.Factory, t.Audit);
        var first = t.AddWorkOrder(plate: "WO1");
        var second = t.AddWorkOrder(plate: "WO2");
        int techId, bayId;
        using (var db = t.Db())
        {
            var tech = new Technician { Code = "TEC-1", FullName = "Luis Gómez", Specialty = "Frenos" };
            var bay = new ServiceBay { Code = "B1", Name = "Bahía 1", Status = "Disponible" };
            db.AddRange(tech, bay);
            db.SaveChanges();
            (techId, bayId) = (tech.Id, bay.Id);
        }

        // A technician is shown as name · specialty, and a bay as name · status.
        Assert.Equal("Luis Gómez · Frenos", Assert.Single(await service.GetTechniciansAsync()).Display);
        Assert.Equal("Bahía 1 · Disponible", Assert.Single(await service.GetBaysAsync()).Display);
        Assert.True((await service.SaveAsync(first.Id, null, techId, bayId, "Asignada", "Normal", null, null, null, t.AdminId)).Success);
        // Assigning the bay to the first order marks it "Ocupada".
        Assert.Equal("Bahía 1 · Ocupada", Assert.Single(await service.GetBaysAsync()).Display);
        var busy = await service.SaveAsync(second.Id, null, techId, bayId, "Asignada", "Normal", null, null, null, t.AdminId);
        // A second order cannot take the occupied bay.
        Assert.Contains("ocupada", busy.Error);
        var assigned = (await service.GetAsync(first.Id))!;
        Assert.Equal((techId, bayId), (assigned.TechnicianId!.Value, assigned.ServiceBayId!.Value));
        // The reception mirrors the order's "Asignada" status.
        Assert.Equal("Asignada", assigned.VehicleReception.Status);

        // Saving the first order without a bay frees the bay again.
        Assert.True((await service.SaveAsync(first.Id, null, techId, null, "Asignada", "Normal", null, null, null, t.AdminId)).Success);
        Assert.Equal("Bahía 1 · Disponible", Assert.Single(await service.GetBaysAsync()).Display);
        Assert.Empty(await service.GetApprovedQuoteOptionsAsync());
    }

    [Fact]
    public async Task Inspection_items_are_saved_and_completion_needs_every_point()
    {
        using var t = new TestDb();
        var service = new InspectionService(t.Factory, t.Audit);
        var reception = AddReception(t, "DVI1");
        int inspectionId;
        using (var db = t.Db())
        {
            var inspection = new VehicleInspection { VehicleReceptionId = reception.Id, InspectionNumber = "DVI-1", StartedAtUtc = DateTime.UtcNow, Status = "En proceso", InspectedByUserId = t.AdminId };
            // Two points, both "Pendiente", with sort orders 1 and 2.
            inspection.Items.Add(new InspectionItem { Category = "Frenos", ItemName = "Pastillas", Status = "Pendiente", SortOrder = 1 });
            inspection.Items.Add(new InspectionItem { Category = "Motor", ItemName = "Aceite", Status = "Pendiente", SortOrder = 2 });
            db.VehicleInspections.Add(inspection);
            db.SaveChanges();
            inspectionId = inspection.Id;
        }

        Assert.Single(await service.GetReceptionOptionsAsync());
        // An inspection already exists for this reception, so creating another fails with an error
        // naming "DVI-1".
        Assert.Contains("DVI-1", (await service.CreateFromReceptionAsync(reception.Id, t.AdminId)).Error);
        var edit = (await service.GetAsync(inspectionId))!;
        edit.Items.First().Status = "Urgente";
        edit.Items.First().Recommendation = " Cambiar ";
        edit.Items.Last().Status = "Mal escrito";
        edit.Status = "Completada";
        // The second point has a status that is not recognised, so the whole save is refused.
        Assert.False((await service.SaveAsync(edit, t.AdminId)).Success);
        // Both points are still "Pendiente", so none of the refused save was written, including
        // the valid first point.
        Assert.All((await service.GetAsync(inspectionId))!.Items, x => Assert.Equal("Pendiente", x.Status));

        edit.Items.Last().Status = "Correcto";
        // With every point set to a known status, the inspection completes.
        Assert.True((await service.SaveAsync(edit, t.AdminId)).Success);
        var saved = (await service.GetAsync(inspectionId))!;
        Assert.NotNull(saved.CompletedAtUtc);
        // The recommendation is stored trimmed from " Cambiar ".
        Assert.Equal("Cambiar", saved.Items.Single(x => x.Status == "Urgente").Recommendation);
        // The plate search counts the one "Urgente" point.
        Assert.Equal(1, Assert.Single(await service.SearchAsync("DVI1")).UrgentCount);
    }

    [Fact]
    public async Task Appointments_keep_duration_bounds_and_do_not_overlap()
    {
        using var t = new TestDb();
        var service = new AgendaService(t.Factory, t.Audit);
        var vehicle = t.AddVehicle("AG1");
        var other = t.AddVehicle("AG2");
        // 10:00 two days ahead, so the slot is never in the past when the test runs.
        var ten = DateTime.Today.AddDays(2).AddHours(10);
        // Books for the first vehicle's customer, and by default for that vehicle.
        Task<OperationResult> Book(DateTime at, int minutes, int? vehicleId = null) => service.CreateAppointmentAsync(vehicle.CustomerId, vehicleId ?? vehicle.Id, at, minutes, "Mantenimiento", "Cambio de aceite", "", t.AdminId);

        Assert.True((await Book(ten, 60)).Success);
        // 10 and 721 minutes are outside the accepted duration, while 30 and 60 are accepted.
        Assert.Contains("duración", (await Book(ten.AddHours(3), 10)).Error);
        Assert.Contains("duración", (await Book(ten.AddHours(3), 721)).Error);
        // A start an hour ago is refused as being in the past.
        Assert.Contains("pasado", (await Book(DateTime.Now.AddHours(-1), 30)).Error);
        // 10:30–11:30 overlaps the 10:00–11:00 booking.
        Assert.Contains("horario", (await Book(ten.AddMinutes(30), 60)).Error);
        // The second vehicle is refused for the first vehicle's customer.
        Assert.Contains("pertenece", (await Book(ten.AddHours(3), 30, other.Id)).Error);
        // 11:00 starts exactly when the first booking ends, so it does not count as an overlap.
        Assert.True((await Book(ten.AddHours(1), 30)).Success);

        var booked = await service.SearchAppointmentsAsync("", ten.Date);
        Assert.Equal(2, booked.Count);
        // Status matching is case-sensitive: "cancelada" fails while "Cancelada" succeeds.
        Assert.False((await service.ChangeAppointmentStatusAsync(booked[0].Id, "cancelada", t.AdminId)).Success);
        Assert.True((await service.ChangeAppointmentStatusAsync(booked[0].Id, "Cancelada", t.AdminId)).Success);
        // 10:15–10:45 fits only because the 10:00 booking is now cancelled. So booked[0] was that
        // earlier booking, and a cancelled appointment no longer blocks its slot.
        Assert.True((await Book(ten.AddMinutes(15), 30)).Success);
        // The search is filtered by day, so the following day has nothing.
        Assert.Empty(await service.SearchAppointmentsAsync("", ten.Date.AddDays(1)));
    }

    [Fact]
    public async Task Maintenance_reminders_are_synced_once_and_completed()
    {
        using var t = new TestDb();
        var service = new AgendaService(t.Factory, t.Audit);
        var vehicle = t.AddVehicle("RM1", mileage: 80_000);
        using (var db = t.Db())
        {
            // The next service is at 79,000 while the vehicle already has 80,000, so the reminder
            // created from this record is overdue.
            db.MaintenanceRecords.Add(new MaintenanceRecord { VehicleId = vehicle.Id, ServiceType = "Aceite", NextServiceMileage = 79_000, CreatedByUserId = t.AdminId });
            db.SaveChanges();
        }

        Assert.Equal(1, await service.SyncMaintenanceRemindersAsync(t.AdminId));
        // A second sync finds the reminder already present and creates none.
        Assert.Equal(0, await service.SyncMaintenanceRemindersAsync(t.AdminId));
        var reminder = Assert.Single(await service.SearchRemindersAsync("RM1"));
        Assert.Equal(("Próximo mantenimiento recomendado", "Vencido"), (reminder.Description, reminder.Urgency));
        Assert.True((await service.CompleteReminderAsync(reminder.Id, t.AdminId)).Success);
        Assert.Equal("Completado", Assert.Single(await service.SearchRemindersAsync("")).Status);
    }

    [Fact]
    public async Task Notifications_are_refreshed_from_what_is_due_and_marked_read()
    {
        using var t = new TestDb();
        var service = new NotificationService(t.Factory, t.Audit);
        var vehicle = t.AddVehicle("NT1");
        using (var db = t.Db())
        {
            // The seed holds an appointment three hours away, one three days away, two items below
            // their minimum stock, and a reminder overdue by one day.
            db.Appointments.Add(new Appointment { CustomerId = vehicle.CustomerId, VehicleId = vehicle.Id, ScheduledAtUtc = DateTime.UtcNow.AddHours(3), DurationMinutes = 60, ServiceType = "Revisión", CreatedByUserId = t.AdminId });
            db.Appointments.Add(new Appointment { CustomerId = vehicle.CustomerId, ScheduledAtUtc = DateTime.UtcNow.AddDays(3), DurationMinutes = 60, ServiceType = "Lejana", CreatedByUserId = t.AdminId });
            db.InventoryItems.Add(new InventoryItem { Sku = "ART-1", Name = "Filtro", StockQuantity = 0, MinimumStock = 2 });
            db.InventoryItems.Add(new InventoryItem { Sku = "ART-2", Name = "Bujía", StockQuantity = 1, MinimumStock = 2 });
            db.MaintenanceReminders.Add(new MaintenanceReminder { VehicleId = vehicle.Id, ReminderType = "Aceite", Description = "Cambio", DueDateUtc = DateTime.UtcNow.AddDays(-1), CreatedByUserId = t.AdminId });
            db.SaveChanges();
        }

        await service.RefreshAsync(t.AdminId);
        var active = await service.GetActiveAsync(t.AdminId);
        // Four notifications are active for the admin, and exactly one of them is in category
        // "Agenda", which the dismissal below relies on.
        Assert.Equal(4, active.Count);
        Assert.Equal(new NotificationSummary(4, 2, 1, 1), await service.GetSummaryAsync(t.AdminId));
        // The first one listed is expected to be "Crítica".
        Assert.Equal("Crítica", active[0].Severity);
        // The clerk receives none of these notifications.
        Assert.Empty(await service.GetActiveAsync(t.ClerkId));

        var stock = active.Single(x => x.Title == "Stock bajo");
        Assert.True((await service.MarkReadAsync(stock.Id, t.AdminId)).Success);
        // Reading one notification leaves 4 − 1 = 3 unread.
        Assert.Equal(3, (await service.GetSummaryAsync(t.AdminId)).Unread);
        Assert.True((await service.DismissAsync(active.Single(x => x.Category == "Agenda").Id, t.AdminId)).Success);
        using (var db = t.Db())
        {
            db.InventoryItems.Single(x => x.Sku == "ART-2").StockQuantity = 10;
            db.SaveChanges();
        }

        // The part back in stock drops out and the dismissed appointment is not reopened.
        await service.RefreshAsync(t.AdminId);
        // Four active minus the dismissed one minus the restocked one leaves 2.
        Assert.Equal(2, (await service.GetActiveAsync(t.AdminId)).Count);
        Assert.True((await service.MarkAllReadAsync(t.AdminId)).Success);
        // After marking all as read, none are unread.
        Assert.Equal(0, (await service.GetSummaryAsync(t.AdminId)).Unread);
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => service.MarkAllReadAsync(t.ClerkId));
    }
}
