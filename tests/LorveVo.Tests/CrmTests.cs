/*
 * Tests the CRM side of AfterSalesService: opportunities built from maintenance reminders,
 * campaign creation and search, and customer contact logging. Each test opens its own TestDb and
 * seeds rows through a short-lived context from t.Db(), which is saved and disposed before the
 * service reads through t.Factory. It then asserts on the returned rows or on the Error text of an
 * OperationResult. Bad input comes back as a failed result, while calls made with t.ClerkId are
 * expected to throw UnauthorizedAccessException.
 */
using LorveVo.Core.Entities;
using LorveVo.Services;

namespace LorveVo.Tests;

public class CrmTests
{
    [Fact]
    public async Task Opportunities_are_open_reminders_due_within_thirty_days()
    {
        using var t = new TestDb();
        var vehicle = t.AddVehicle();
        using (var db = t.Db())
        {
            // One reminder for each case: three days overdue, due in ten days, due in sixty days,
            // and one already "Completado". Only the first two should become opportunities, since
            // the sixty-day one lies outside the thirty-day window and the completed one is
            // excluded by its status.
            db.MaintenanceReminders.AddRange(
                new MaintenanceReminder { VehicleId = vehicle.Id, ReminderType = "Aceite", Description = "5W30", DueDateUtc = DateTime.UtcNow.AddDays(-3) },
                new MaintenanceReminder { VehicleId = vehicle.Id, ReminderType = "Frenos", DueDateUtc = DateTime.UtcNow.AddDays(10) },
                new MaintenanceReminder { VehicleId = vehicle.Id, ReminderType = "Filtro", DueDateUtc = DateTime.UtcNow.AddDays(60) },
                new MaintenanceReminder { VehicleId = vehicle.Id, ReminderType = "Llantas", DueDateUtc = DateTime.UtcNow, Status = "Completado" });
            db.SaveChanges();
        }

        var rows = await new AfterSalesService(t.Factory, t.Audit).GetCrmOpportunitiesAsync();

        // Sequences are compared in order, so the overdue reminder must come first as "Urgente".
        // The brake reminder has no Description, so its text is "Frenos · " with nothing after the
        // separator.
        Assert.Equal(new[] { ("Aceite · 5W30", "Urgente"), ("Frenos · ", "Próximo") }, rows.Select(r => (r.Opportunity, r.Priority)));
        // Every row takes its customer, plate and phone from the vehicle that t.AddVehicle created
        // and from that vehicle's owner.
        Assert.All(rows, r => Assert.Equal(("Ana Pérez", "ABC123", "6000-0000"), (r.Customer, r.Plate, r.Phone)));
    }

    [Fact]
    public async Task Campaigns_are_validated_before_numbering_and_listed_by_search()
    {
        using var t = new TestDb();
        var service = new AfterSalesService(t.Factory, t.Audit);
        Assert.Contains("obligatorios", (await service.CreateCrmCampaignAsync(" ", "WhatsApp", "Todos", "Hola", null, t.AdminId)).Error);
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => service.CreateCrmCampaignAsync("Promo", "WhatsApp", "Todos", "Hola", null, t.ClerkId));
        // The campaign number comes from the SQL Server sequence, so the row is seeded here.
        using (var db = t.Db())
        {
            db.CrmCampaigns.AddRange(
                new CrmCampaign { CampaignNumber = "CRM-000001", Name = "Promo frenos", Channel = "WhatsApp", Segment = "Todos", Message = "Hola", Status = "Borrador" },
                new CrmCampaign { CampaignNumber = "CRM-000002", Name = "Archivada", Channel = "Correo", IsActive = false });
            db.SaveChanges();
        }

        // A blank search lists only the active campaign, because the second seeded row has
        // IsActive false.
        Assert.Equal("CRM-000001", Assert.Single(await service.SearchCampaignsAsync("")).Number);
        Assert.Single(await service.SearchCampaignsAsync("frenos"));
        // "Correo" appears only on the inactive campaign, so nothing may be returned.
        Assert.Empty(await service.SearchCampaignsAsync("Correo"));
    }

    [Fact]
    public async Task Contacts_are_logged_for_active_customers_and_found_by_plate()
    {
        using var t = new TestDb();
        var service = new AfterSalesService(t.Factory, t.Audit);
        var vehicle = t.AddVehicle();
        int loneCustomer;
        using (var db = t.Db())
        {
            var customer = new Customer { FirstName = "Beto", LastName = "Ruiz" };
            db.Customers.Add(customer);
            db.SaveChanges();
            loneCustomer = customer.Id;
        }

        var options = await service.GetCustomerContactOptionsAsync();
        // One option per vehicle, plus one option with a null VehicleId for the customer who owns
        // no vehicle, in that order.
        Assert.Equal(new int?[] { vehicle.Id, null }, options.Select(o => o.VehicleId));
        // The padded subject is stored trimmed, as the search result further down shows.
        var logged = await service.RegisterCustomerContactAsync(vehicle.CustomerId, vehicle.Id, "Llamada", "Saliente", " Recordatorio ", "", "Agendó cita", DateTime.Now.AddDays(2), t.AdminId);
        Assert.True(logged.Success, logged.Error);
        Assert.Contains("asunto", (await service.RegisterCustomerContactAsync(loneCustomer, null, "Llamada", "Saliente", " ", "", "", null, t.AdminId)).Error);
        using (var db = t.Db())
        {
            db.Customers.Find(loneCustomer)!.IsActive = false;
            db.SaveChanges();
        }
        // Once the customer is inactive, even a valid subject is refused, with an error that names
        // the customer.
        Assert.Contains("Cliente", (await service.RegisterCustomerContactAsync(loneCustomer, null, "Llamada", "Saliente", "Hola", "", "", null, t.AdminId)).Error);

        // Of the three registration attempts, only the first was stored, so a search by part of
        // the plate returns a single row.
        var row = Assert.Single(await service.SearchCustomerContactsAsync("ABC"));
        Assert.Equal(("Ana Pérez", "Toyota Corolla", "Recordatorio"), (row.Customer, row.Vehicle, row.Subject));
        Assert.NotNull(row.FollowUpLocal);
    }
}
