/*
 * Tests the service catalogue, maintenance plans, inventory, and the after-sales maintenance,
 * delivery, warranty and follow-up operations, each service built on the same TestDb factory and
 * audit pair. The Service helper builds a catalogue save request that varies only the code,
 * category, type and price, and derives the name from the code. Where a precondition is needed,
 * such as an approved quality control, an earlier delivery or a follow-up, the test seeds that row
 * directly through t.Db(). It then checks how the listings and Error texts change.
 */
using LorveVo.Core.Entities;
using LorveVo.Services;
using LorveVo.Services.Models;

namespace LorveVo.Tests;

public class ManagementTests
{
    private static ServiceCatalogSaveRequest Service(string code, string category = "Mantenimiento", string type = "Mano de obra", decimal price = 40m)
        => new(null, code, "Cambio de aceite " + code, category, type, "", 1.5m, price, true, "");

    [Fact]
    public async Task Catalogue_items_are_filtered_by_category_and_summarised()
    {
        using var t = new TestDb();
        var catalogue = new ServiceCatalogService(t.Factory, t.Audit);

        Assert.True((await catalogue.SaveAsync(Service("SRV-000001"), t.AdminId)).Success);
        // "desconocido" is not one of the other item types, yet the summary below still counts
        // this item under Services.
        Assert.True((await catalogue.SaveAsync(Service("SRV-000002", "Frenos", "desconocido", 20m), t.AdminId)).Success);

        // "Todas" applies no category filter, so both items come back.
        Assert.Equal(2, (await catalogue.SearchAsync("", "Todas")).Count);
        Assert.Equal("SRV-000002", Assert.Single(await catalogue.SearchAsync("", "Frenos")).Code);
        var summary = await catalogue.GetSummaryAsync();
        // Two items: one labour item, one service, and an average price of (40 + 20) / 2 = 30.
        Assert.Equal((2, 1, 1, 30m), (summary.Total, summary.Labor, summary.Services, summary.AveragePrice));
    }

    [Fact]
    public async Task Catalogue_codes_are_unique_among_active_items_and_archiving_frees_them()
    {
        using var t = new TestDb();
        var catalogue = new ServiceCatalogService(t.Factory, t.Audit);
        // Stored trimmed and upper-cased as "SRV-000001", which is why the next save collides with
        // it.
        Assert.True((await catalogue.SaveAsync(Service(" srv-000001 "), t.AdminId)).Success);

        var duplicate = await catalogue.SaveAsync(Service("SRV-000001"), t.AdminId);
        // The duplicate was not stored, so one item remains.
        var item = Assert.Single(await catalogue.SearchAsync());
        Assert.Contains("código", duplicate.Error);
        Assert.Equal("SRV-000001", item.Code);

        Assert.True((await catalogue.ArchiveAsync(item.Id, t.AdminId)).Success);
        Assert.Empty(await catalogue.SearchAsync());
        Assert.Null(await catalogue.GetAsync(item.Id));
        // Archiving does not give the number back: the next suggested code is SRV-000002.
        Assert.Equal("SRV-000002", await catalogue.GetNextCodeAsync());
        // The same code can be saved again because uniqueness is checked only among active items.
        Assert.True((await catalogue.SaveAsync(Service("SRV-000001"), t.AdminId)).Success);
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => catalogue.ArchiveAsync(item.Id, t.ClerkId));
    }

    [Fact]
    public async Task Plan_items_and_vehicle_assignment_set_due_dates_and_status()
    {
        using var t = new TestDb();
        var plans = new MaintenancePlanService(t.Factory, t.Audit);
        await new ServiceCatalogService(t.Factory, t.Audit).SaveAsync(Service("SRV-000001", price: 35.5m), t.AdminId);
        var catalogId = Assert.Single(await plans.GetCatalogOptionsAsync()).Id;

        // Neither a month interval nor a mileage interval is given, so the plan is refused.
        var noInterval = await plans.SavePlanAsync(new MaintenancePlanSaveRequest(null, "MNT-1", "Sin intervalo", "", null, null, 0m, ""), t.AdminId);
        Assert.Contains("intervalo", noInterval.Error);
        // Six months and 10,000 of mileage, as the due values asserted below confirm.
        Assert.True((await plans.SavePlanAsync(new MaintenancePlanSaveRequest(null, await plans.GetNextCodeAsync(), "Servicio 10k", "", 6, 10_000, 0m, ""), t.AdminId)).Success);
        var planId = Assert.Single(await plans.SearchPlansAsync()).Id;
        await plans.AddItemAsync(planId, catalogId, 1m, t.AdminId);
        // Adding the same catalogue item again replaces its quantity rather than adding a line or
        // summing (1 + 2 would give 3), so one line with quantity 2 remains.
        await plans.AddItemAsync(planId, catalogId, 2m, t.AdminId);
        Assert.Equal(2m, Assert.Single(await plans.GetItemsAsync(planId)).Quantity);
        // The catalogue total is 2 × 35.5 = 71.
        Assert.Equal(71m, Assert.Single(await plans.SearchPlansAsync()).CatalogTotal);

        var vehicle = t.AddVehicle(mileage: 50_000);
        var lastService = DateTime.Today.AddMonths(-7);
        // Last serviced seven months ago at 40,000.
        Assert.True((await plans.AssignAsync(vehicle.Id, planId, lastService, 40_000, null, t.AdminId)).Success);
        // A second assignment of the same plan to the same vehicle is refused.
        Assert.Contains("ya tiene", (await plans.AssignAsync(vehicle.Id, planId, null, null, null, t.AdminId)).Error);
        var assignment = Assert.Single(await plans.SearchAssignmentsAsync("ABC"));
        // The next due mileage, 40,000 + 10,000 = 50,000, has already been reached. The due date,
        // six months after the last service, passed a month ago. The status is therefore
        // "Vencido".
        Assert.Equal(("Servicio 10k", 50_000, "Vencido"), (assignment.PlanName, assignment.NextDueMileage, assignment.Status));
        Assert.Equal(lastService.AddMonths(6), assignment.NextDueDateLocal);
        Assert.Equal(1, (await plans.GetSummaryAsync()).Overdue);

        Assert.True((await plans.CompleteAsync(assignment.Id, 52_000, t.AdminId)).Success);
        var done = Assert.Single(await plans.SearchAssignmentsAsync());
        // Completing at 52,000 moves the next due mileage to 52,000 + 10,000 = 62,000 and sets the
        // status back to "Al día".
        Assert.Equal((62_000, 52_000, "Al día"), (done.NextDueMileage, done.CurrentMileage, done.Status));
    }

    [Fact]
    public async Task Inventory_items_and_suppliers_are_saved_and_listed()
    {
        using var t = new TestDb();
        var inventory = new InventoryService(t.Factory, t.Audit);

        // The SKU is stored trimmed and upper-cased. The 9 passed as stock is not kept: the
        // listing shows 0, which is below the minimum of 2 and so passes the low-stock filter.
        var item = await inventory.SaveItemAsync(new InventoryItem { Sku = " flt-1 ", Name = "Filtro de aceite", StockQuantity = 9, MinimumStock = 2 }, t.AdminId);
        // This is the first supplier, so the suggested code is PRV-000001.
        var supplier = await inventory.SaveSupplierAsync(new Supplier { Code = await inventory.GetNextSupplierCodeAsync(), CompanyName = "Repuestos SA" }, t.AdminId);

        Assert.True(item.Success && supplier.Success);
        var listed = Assert.Single(await inventory.SearchItemsAsync("FLT", lowStockOnly: true));
        Assert.Equal(("FLT-1", 0m), (listed.Sku, listed.StockQuantity));
        Assert.Equal("PRV-000001", Assert.Single(await inventory.SearchSuppliersAsync("Repuestos")).Code);
        Assert.Equal("Repuestos SA", Assert.Single(await inventory.GetActiveSuppliersAsync()).CompanyName);
        // Saving an order that is already marked "Recibida" is refused, and the error names
        // "Recibir".
        var received = await inventory.SavePurchaseAsync(new PurchaseOrder { SupplierId = supplier.Value, Status = "Recibida" }, t.AdminId);
        Assert.Contains("Recibir", received.Error);
    }

    [Fact]
    public async Task Stock_adjustment_updates_stock_and_writes_its_movement()
    {
        using var t = new TestDb();
        var inventory = new InventoryService(t.Factory, t.Audit);
        var id = (await inventory.SaveItemAsync(new InventoryItem { Sku = "FLT-1", Name = "Filtro", CostPrice = 4m }, t.AdminId)).Value;

        // Stock goes 0 + 5 = 5, then 5 − 2 = 3. An adjustment of −4 would leave −1, so it is
        // refused and 3 remains.
        Assert.True((await inventory.AdjustStockAsync(id, 5m, "Conteo", t.AdminId)).Success);
        Assert.True((await inventory.AdjustStockAsync(id, -2m, null, t.AdminId)).Success);
        var negative = await inventory.AdjustStockAsync(id, -4m, null, t.AdminId);

        Assert.Contains("negativo", negative.Error);
        Assert.Equal(3m, Assert.Single(await inventory.SearchItemsAsync()).StockQuantity);
        var movements = (await inventory.GetMovementsAsync("FLT")).OrderBy(x => x.Id).Select(x => (x.MovementType, x.Quantity, x.BalanceAfter));
        // The movement type follows the sign of the quantity, the quantity keeps its sign, and
        // BalanceAfter records the stock after each step. The refused adjustment writes no
        // movement.
        Assert.Equal([("Ajuste entrada", 5m, 5m), ("Ajuste salida", -2m, 3m)], movements);
    }

    [Fact]
    public async Task Maintenance_record_is_added_and_listed()
    {
        using var t = new TestDb();
        var afterSales = new AfterSalesService(t.Factory, t.Audit);
        var vehicle = t.AddVehicle();

        // A blank service type is refused.
        var blank = await afterSales.AddMaintenanceAsync(vehicle.Id, null, 51_000, " ", "Aceite", null, null, "", t.AdminId);
        var added = await afterSales.AddMaintenanceAsync(vehicle.Id, null, 51_000, "Cambio de aceite", " Aceite 5W30 ", DateTime.Today.AddMonths(3), 56_000, "", t.AdminId);

        Assert.Contains("obligatorios", blank.Error);
        Assert.True(added.Success, added.Error);
        var record = Assert.Single(await afterSales.SearchMaintenanceAsync("aceite"));
        // The description was stored trimmed from " Aceite 5W30 " and is found by a lowercase
        // search.
        Assert.Equal(("ABC123", "Aceite 5W30", 56_000), (record.Plate, record.Description, record.NextServiceMileage));
    }

    [Fact]
    public async Task Delivery_needs_a_recipient_an_approved_quality_control_and_no_earlier_delivery()
    {
        using var t = new TestDb();
        var afterSales = new AfterSalesService(t.Factory, t.Audit);
        var workOrder = t.AddWorkOrder("Completada");
        // A completed order is not yet deliverable because it has no quality control.
        Assert.Empty(await afterSales.GetDeliverableWorkOrdersAsync());
        // With a blank recipient and no inspection, the recipient error is the one returned. Once
        // a recipient is given, the missing quality control is reported.
        Assert.Contains("quién recibe", (await afterSales.DeliverAsync(workOrder.Id, null, " ", "", "", true, t.AdminId)).Error);
        Assert.Contains("control de calidad", (await afterSales.DeliverAsync(workOrder.Id, null, "Ana", "", "", true, t.AdminId)).Error);

        using (var db = t.Db())
        {
            db.QualityControlInspections.Add(new QualityControlInspection { WorkOrderId = workOrder.Id, QualityControlNumber = "QC-1", Result = "Aprobado", InspectedByUserId = t.AdminId });
            db.SaveChanges();
        }
        Assert.Equal(workOrder.Id, Assert.Single(await afterSales.GetDeliverableWorkOrdersAsync()).Id);

        using (var db = t.Db())
        {
            // VehicleId comes from the only reception, which is the one behind this work order.
            db.VehicleDeliveries.Add(new VehicleDelivery { WorkOrderId = workOrder.Id, VehicleId = db.VehicleReceptions.Single().VehicleId, DeliveryNumber = "ENT-1", DeliveredTo = "Ana", DeliveredByUserId = t.AdminId });
            db.SaveChanges();
        }
        Assert.Empty(await afterSales.GetDeliverableWorkOrdersAsync());
        // The existing delivery removes the order from the list and blocks a second delivery.
        Assert.Contains("ya fue entregada", (await afterSales.DeliverAsync(workOrder.Id, null, "Ana", "", "", true, t.AdminId)).Error);
    }

    [Fact]
    public async Task Warranty_and_follow_up_rules()
    {
        using var t = new TestDb();
        var afterSales = new AfterSalesService(t.Factory, t.Audit);
        var vehicle = t.AddVehicle();
        // A blank description and an unknown work order id give different errors.
        Assert.Contains("descripción", (await afterSales.CreateWarrantyAsync(1, "Mano de obra", " ", 6, null, "", t.AdminId)).Error);
        Assert.Contains("OT no encontrada", (await afterSales.CreateWarrantyAsync(99, "Mano de obra", "Motor", 6, null, "", t.AdminId)).Error);
        // An unknown vehicle id is refused when creating a follow-up.
        Assert.Contains("Vehículo", (await afterSales.CreateFollowUpAsync(99, null, DateTime.Today, "Teléfono", "", t.AdminId)).Error);

        using (var db = t.Db())
        {
            db.ServiceFollowUps.AddRange(
                new ServiceFollowUp { VehicleId = vehicle.Id, FollowUpNumber = "SEG-1", ScheduledAtUtc = DateTime.UtcNow, Channel = "Teléfono", CreatedByUserId = t.AdminId },
                new ServiceFollowUp { VehicleId = vehicle.Id, FollowUpNumber = "SEG-2", ScheduledAtUtc = DateTime.UtcNow, Channel = "Email", CreatedByUserId = t.AdminId });
            db.SaveChanges();
        }
        // Ordered by Id, so ids[0] is SEG-1 and ids[1] is SEG-2.
        var ids = (await afterSales.SearchFollowUpsAsync("")).Select(x => x.Id).Order().ToList();

        // A rating of 6 lies outside 1 to 5 and is refused.
        Assert.Contains("entre 1 y 5", (await afterSales.CompleteFollowUpAsync(ids[0], 6, false, "", "", t.AdminId)).Error);
        Assert.True((await afterSales.CompleteFollowUpAsync(ids[0], 2, true, "Ruido", "Revisión", t.AdminId)).Success);
        Assert.True((await afterSales.CompleteFollowUpAsync(ids[1], 5, false, "", "", t.AdminId)).Success);
        using var check = t.Db();
        // A rating of 2 with the incident flag set ends as "Incidencia", while a rating of 5
        // without the flag ends as "Completado".
        Assert.Equal(["Incidencia", "Completado"], check.ServiceFollowUps.OrderBy(x => x.Id).Select(x => x.Status).ToList());
    }
}
