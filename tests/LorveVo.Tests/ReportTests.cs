/*
 * Checks the report service's dashboard and period report against one seeded day: an in-repair
 * work order with a partly paid invoice, plus an out-of-stock part. The dashboard test sets TZ and
 * clears cached zone data so local conversions use a fixed zone, then restores both in finally.
 * The report test adds a cancelled invoice and a logo setting. It then checks the period sums and
 * that the PDF export writes a well-formed file that embeds the greyscale logo.
 */
using System.Text;
using LorveVo.Core.Entities;
using LorveVo.Services;

namespace LorveVo.Tests;

/// <summary>Runs alone, because the dashboard test switches the process's local time zone.</summary>
[CollectionDefinition(nameof(ReportTests), DisableParallelization = true)]
[Collection(nameof(ReportTests))]
public class ReportTests
{
    /// <summary>Stores an invoice of 250 (paid 100) today for a repair in progress, and a low-stock part.</summary>
    private static void SeedToday(TestDb t)
    {
        var workOrder = t.AddWorkOrder("En reparación", 250m);
        using var db = t.Db();
        // The delivery time is stored as 15:30, and the dashboard shows it as 10:30 in the Panama
        // zone, which is five hours behind UTC.
        db.WorkOrders.Single().EstimatedDeliveryUtc = new DateTime(2026, 12, 14, 15, 30, 0);
        var invoice = new Invoice { WorkOrderId = workOrder.Id, InvoiceNumber = "FAC-1", InvoiceDateUtc = DateTime.UtcNow, Subtotal = 250, TotalAmount = 250, PaidAmount = 100, BalanceDue = 150, Status = "Parcial", CreatedByUserId = t.AdminId };
        invoice.Items.Add(new InvoiceItem { ItemType = "Mano de obra", Code = "SRV-1", Description = "Alineación", Quantity = 1, UnitPrice = 250, LineTotal = 250 });
        db.Invoices.Add(invoice);
        db.Payments.Add(new Payment { Invoice = invoice, PaymentNumber = "PAG-1", Amount = 100, Method = "Tarjeta", PaidAtUtc = DateTime.UtcNow, ReceivedByUserId = t.AdminId });
        // Zero stock against a minimum of 2 is what the dashboard reports as "Agotado".
        db.InventoryItems.Add(new InventoryItem { Sku = "ART-000001", Name = "Filtro", StockQuantity = 0, MinimumStock = 2 });
        db.SaveChanges();
    }

    [Fact]
    public async Task Dashboard_counts_todays_work_money_and_alerts()
    {
        using var t = new TestDb();
        SeedToday(t);
        var zone = Environment.GetEnvironmentVariable("TZ");
        Environment.SetEnvironmentVariable("TZ", "America/Panama");
        // Without clearing the cache, TimeZoneInfo.Local would keep the zone it read before TZ
        // changed.
        TimeZoneInfo.ClearCachedData();
        LorveVo.Services.Models.DashboardSummary dashboard;
        try { dashboard = await new ReportService(t.Factory).GetDashboardAsync(); }
        finally
        {
            Environment.SetEnvironmentVariable("TZ", zone);
            TimeZoneInfo.ClearCachedData();
        }

        Assert.Equal(1, dashboard.VehiclesInShop);
        Assert.Equal(1, dashboard.InRepair);
        Assert.Equal(250m, dashboard.InvoicedToday);
        Assert.Equal(100m, dashboard.CollectedToday);
        Assert.Equal(150m, dashboard.Outstanding);
        var order = Assert.Single(dashboard.ActiveWorkOrders);
        Assert.Equal(("WO1", "12/14 10:30"), (order.Plate, order.EstimatedDelivery));
        Assert.Equal("Agotado", Assert.Single(dashboard.InventoryAlerts).Level);
    }

    [Fact]
    public async Task Report_sums_the_period_and_exports_a_pdf()
    {
        using var t = new TestDb();
        SeedToday(t);
        var logo = Path.Combine(Path.GetTempPath(), $"lorvevo-{Guid.NewGuid():N}.jpg");
        // A greyscale JPEG frame header: 16x16, one component.
        File.WriteAllBytes(logo, [0xFF, 0xD8, 0xFF, 0xC0, 0x00, 0x0B, 0x08, 0x00, 0x10, 0x00, 0x10, 0x01, 0x01, 0x11, 0x00, 0xFF, 0xD9]);
        using (var db = t.Db())
        {
            db.SystemSettings.Add(new SystemSetting { Key = "Workshop.LogoPath", Value = logo });
            // This inactive, cancelled invoice of 900 must be left out, so the asserted invoiced
            // total stays 250.
            var cancelled = new Invoice { WorkOrderId = db.WorkOrders.Single().Id, InvoiceNumber = "FAC-2", InvoiceDateUtc = DateTime.UtcNow, Subtotal = 900, TotalAmount = 900, BalanceDue = 900, Status = "Anulada", IsActive = false, CreatedByUserId = t.AdminId };
            cancelled.Items.Add(new InvoiceItem { ItemType = "Mano de obra", Code = "SRV-2", Description = "Motor", Quantity = 1, UnitPrice = 900, LineTotal = 900 });
            db.Invoices.Add(cancelled);
            db.SaveChanges();
        }
        var reports = new ReportService(t.Factory);

        // The dates are passed newest first, yet the report still starts two days back, as the
        // next assertion checks.
        var report = await reports.GetReportAsync(DateTime.Today, DateTime.Today.AddDays(-2));

        Assert.Equal(DateTime.Today.AddDays(-2), report.FromLocal.Date);
        Assert.Equal(1, report.WorkOrders);
        Assert.Equal(250m, report.Invoiced);
        Assert.Equal(100m, report.Collected);
        Assert.Equal(250m, report.LaborRevenue);
        // Nothing was collected in the preceding period, and for that case the test expects a
        // change of 100 percent.
        Assert.Equal(100m, report.CollectedChangePercent);
        Assert.Equal(100m, report.DailyFinance.Sum(x => x.Collected));

        var path = Path.Combine(Path.GetTempPath(), $"lorvevo-{Guid.NewGuid():N}.pdf");
        try
        {
            await reports.ExportProfessionalPdfAsync(path, report);
            var pdf = File.ReadAllBytes(path);
            Assert.StartsWith("%PDF-", Encoding.ASCII.GetString(pdf, 0, 5));
            Assert.EndsWith("%%EOF", Encoding.ASCII.GetString(pdf).TrimEnd());
            // The greyscale logo must reach the PDF as a DeviceGray image.
            Assert.Contains("/ColorSpace /DeviceGray", Encoding.ASCII.GetString(pdf));
        }
        finally
        {
            File.Delete(path);
            File.Delete(logo);
        }
    }
}
