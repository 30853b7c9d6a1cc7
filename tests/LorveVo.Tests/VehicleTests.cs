/*
 * Tests VehicleService: plate normalisation on save, search with the owner's name, permission
 * checks, VIN rules, and optimistic concurrency through RowVersion.
 */
using LorveVo.Core.Entities;
using LorveVo.Services;

namespace LorveVo.Tests;

public class VehicleTests
{
    [Fact]
    public async Task Vehicle_is_saved_found_and_refused_without_permission()
    {
        using var t = new TestDb();
        var service = new VehicleService(t.Factory, t.Audit);
        // Only the customer of this vehicle is used, as owner of the new one.
        var owner = t.AddVehicle("OLD001").CustomerId;

        // The plate is lowercase and padded with spaces.
        var saved = await service.SaveAsync(new Vehicle { CustomerId = owner, LicensePlate = " abc 777 ", Make = "Kia", Model = "Rio", Year = 2020 }, t.AdminId);

        Assert.True(saved.Success, saved.Error);
        var found = Assert.Single(await service.SearchAsync("ABC"));
        // The plate is stored trimmed and upper-cased, and the inner space is kept.
        Assert.Equal("ABC 777", found.LicensePlate);
        Assert.Equal("Ana Pérez", found.CustomerName);
        // The clerk has no permission to save vehicles.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() =>
            service.SaveAsync(new Vehicle { CustomerId = owner, LicensePlate = "X1", Make = "Kia", Model = "Rio" }, t.ClerkId));
    }

    [Fact]
    public async Task Vin_rules_and_stale_row_version_are_refused()
    {
        using var t = new TestDb();
        var service = new VehicleService(t.Factory, t.Audit);
        var first = t.AddVehicle();
        // A 17-character VIN, saved onto the existing vehicle.
        first.Vin = "1HGCM82633A004352";
        Assert.True((await service.SaveAsync(first, t.AdminId)).Success);

        // The error for a short VIN names the required length, 17.
        var shortVin = await service.SaveAsync(new Vehicle { CustomerId = first.CustomerId, LicensePlate = "B2", Make = "Kia", Model = "Rio", Vin = "123" }, t.AdminId);
        // A lowercase copy of a VIN already in use is refused, so the comparison ignores case.
        var duplicate = await service.SaveAsync(new Vehicle { CustomerId = first.CustomerId, LicensePlate = "B3", Make = "Kia", Model = "Rio", Vin = first.Vin.ToLowerInvariant() }, t.AdminId);
        Assert.Contains("17", shortVin.Error);
        Assert.Contains("VIN", duplicate.Error);

        // The stand-in keeps the token on update, so the stale copy carries a version the row no longer has.
        var loaded = (await service.GetAsync(first.Id))!;
        // A token that the stored row does not hold.
        loaded.RowVersion = [1, 2, 3];
        loaded.Mileage = 70_000;
        // The stale save is expected to return a failure with a message, not to throw.
        var stale = await service.SaveAsync(loaded, t.AdminId);
        Assert.False(stale.Success);
        Assert.Contains("modificado", stale.Error);
    }
}
