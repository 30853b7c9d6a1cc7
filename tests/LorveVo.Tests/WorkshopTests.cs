/*
 * Tests WorkshopService for technicians and service bays: generating the next code, refusing
 * duplicate codes after normalisation, availability and summary counts, and refusing changes while
 * an active work order is linked. The clerk is used for the permission refusals.
 */
using LorveVo.Core.Entities;
using LorveVo.Services;

namespace LorveVo.Tests;

public class WorkshopTests
{
    [Fact]
    public async Task Technicians_get_sequential_codes_unique_codes_and_availability()
    {
        using var t = new TestDb();
        var service = new WorkshopService(t.Factory, t.Audit);
        // With no technicians yet, the first code is TEC-000001, numbered with six zero-padded
        // digits.
        var code = await service.GetNextTechnicianCodeAsync();
        Assert.Equal("TEC-000001", code);

        var saved = await service.SaveTechnicianAsync(new Technician { Code = code, FullName = " Luis Gómez ", IsAvailable = true }, t.AdminId);
        Assert.True(saved.Success, saved.Error);
        // The next code counts on from the saved technician.
        Assert.Equal("TEC-000002", await service.GetNextTechnicianCodeAsync());
        // The padded, lowercase code still clashes with TEC-000001, so codes are compared after
        // trimming and ignoring case.
        var duplicate = await service.SaveTechnicianAsync(new Technician { Code = " tec-000001", FullName = "Otro técnico" }, t.AdminId);
        Assert.Contains("código", duplicate.Error);
        // A commission of 101 percent is refused.
        var badCommission = await service.SaveTechnicianAsync(new Technician { Code = "TEC-9", FullName = "Otro técnico", CommissionPercent = 101 }, t.AdminId);
        Assert.False(badCommission.Success);

        // The search text matches on the name, and IsAvailable true shows as "Disponible".
        Assert.Equal("Disponible", Assert.Single(await service.GetTechniciansAsync("Luis")).Availability);
        // saved.Value holds the new technician's id.
        Assert.True((await service.SetTechnicianAvailabilityAsync(saved.Value, false, t.AdminId)).Success);
        Assert.Equal("No disponible", (await service.GetTechniciansAsync()).Single().Availability);
        var summary = await service.GetSummaryAsync();
        // An unavailable technician still counts as active but not as available.
        Assert.Equal((1, 0), (summary.ActiveTechnicians, summary.AvailableTechnicians));
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => service.SetTechnicianAvailabilityAsync(saved.Value, true, t.ClerkId));
    }

    [Fact]
    public async Task Technician_with_an_open_order_cannot_be_deactivated()
    {
        using var t = new TestDb();
        var service = new WorkshopService(t.Factory, t.Audit);
        var id = (await service.SaveTechnicianAsync(new Technician { Code = "TEC-1", FullName = "Luis Gómez" }, t.AdminId)).Value;
        // "En reparación" counts as an active order for this technician.
        t.AddWorkOrder("En reparación", technicianId: id, plate: "TEC777");

        var technician = (await service.GetTechnicianAsync(id))!;
        technician.IsActive = false;
        // The technician cannot be deactivated while that order is open.
        Assert.Contains("órdenes de trabajo activas", (await service.SaveTechnicianAsync(technician, t.AdminId)).Error);
        var row = (await service.GetTechniciansAsync()).Single();
        Assert.Equal(1, row.ActiveWorkOrders);
        // The listing shows the order's vehicle, found by its plate TEC777.
        Assert.Contains("TEC777", row.CurrentVehicle);
    }

    [Fact]
    public async Task Bays_get_codes_normalized_status_and_stay_held_by_an_open_order()
    {
        using var t = new TestDb();
        var service = new WorkshopService(t.Factory, t.Audit);
        // Bay codes use two digits, so the first is BAY-01.
        Assert.Equal("BAY-01", await service.GetNextBayCodeAsync());
        // A lowercase code and an unknown status are saved as BAY-01 and "Disponible".
        var id = (await service.SaveBayAsync(new ServiceBay { Code = "bay-01", Name = "Elevador 1", Status = "Rara" }, t.AdminId)).Value;
        var bay = (await service.GetBayAsync(id))!;
        Assert.Equal(("BAY-01", "Disponible"), (bay.Code, bay.Status));
        Assert.Contains("código", (await service.SaveBayAsync(new ServiceBay { Code = "BAY-01", Name = "Otra" }, t.AdminId)).Error);

        // The order uses the default plate WO1, on a vehicle of its own.
        var order = t.AddWorkOrder("En reparación");
        using (var db = t.Db())
        {
            // Links the bay straight in the database.
            db.WorkOrders.Find(order.Id)!.ServiceBayId = id;
            db.SaveChanges();
        }
        bay.Status = "Fuera de servicio";
        // A bay cannot go out of service while an active order holds it.
        Assert.Contains("orden activa", (await service.SaveBayAsync(bay, t.AdminId)).Error);
        bay.Name = "Elevador principal";
        // Renaming the bay and marking it occupied are both allowed.
        bay.Status = "Ocupada";
        Assert.True((await service.SaveBayAsync(bay, t.AdminId)).Success);
        var row = Assert.Single(await service.GetBaysAsync("principal"));
        // The bay row shows the number of the order holding it.
        Assert.Equal((order.WorkOrderNumber, "Ocupada"), (row.WorkOrderNumber, row.Status));
        Assert.Equal(1, (await service.GetSummaryAsync()).OccupiedBays);
        // The clerk may not save bays.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => service.SaveBayAsync(bay, t.ClerkId));
    }
}
