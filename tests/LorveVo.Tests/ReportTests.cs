using System.Text;
using LorveVo.Core.Entities;
using LorveVo.Services;

namespace LorveVo.Tests;

public class ReportTests
{
    /// <summary>Stores an invoice of 250 (paid 100) today for a repair in progress, and a low-stock part.</summary>
    private static void SeedToday(TestDb t)
    {
        var workOrder = t.AddWorkOrder("En reparación", 250m);
        using var db = t.Db();
        var invoice = new Invoice { WorkOrderId = workOrder.Id, InvoiceNumber = "FAC-1", InvoiceDateUtc = DateTime.UtcNow, Subtotal = 250, TotalAmount = 250, PaidAmount = 100, BalanceDue = 150, Status = "Parcial", CreatedByUserId = t.AdminId };
        invoice.Items.Add(new InvoiceItem { ItemType = "Mano de obra", Code = "SRV-1", Description = "Alineación", Quantity = 1, UnitPrice = 250, LineTotal = 250 });
        db.Invoices.Add(invoice);
        db.Payments.Add(new Payment { Invoice = invoice, PaymentNumber = "PAG-1", Amount = 100, Method = "Tarjeta", PaidAtUtc = DateTime.UtcNow, ReceivedByUserId = t.AdminId });
        db.InventoryItems.Add(new InventoryItem { Sku = "ART-000001", Name = "Filtro", StockQuantity = 0, MinimumStock = 2 });
        db.SaveChanges();
    }

    [Fact]
    public async Task Dashboard_counts_todays_work_money_and_alerts()
    {
        using var t = new TestDb();
        SeedToday(t);

        var dashboard = await new ReportService(t.Factory).GetDashboardAsync();

        Assert.Equal(1, dashboard.VehiclesInShop);
        Assert.Equal(1, dashboard.InRepair);
        Assert.Equal(250m, dashboard.InvoicedToday);
        Assert.Equal(100m, dashboard.CollectedToday);
        Assert.Equal(150m, dashboard.Outstanding);
        Assert.Equal("WO1", Assert.Single(dashboard.ActiveWorkOrders).Plate);
        Assert.Equal("Agotado", Assert.Single(dashboard.InventoryAlerts).Level);
    }

    [Fact]
    public async Task Report_sums_the_period_and_exports_a_pdf()
    {
        using var t = new TestDb();
        SeedToday(t);
        var reports = new ReportService(t.Factory);

        var report = await reports.GetReportAsync(DateTime.Today, DateTime.Today.AddDays(-2));

        Assert.Equal(DateTime.Today.AddDays(-2), report.FromLocal.Date);
        Assert.Equal(1, report.WorkOrders);
        Assert.Equal(250m, report.Invoiced);
        Assert.Equal(100m, report.Collected);
        Assert.Equal(250m, report.LaborRevenue);
        Assert.Equal(100m, report.CollectedChangePercent);
        Assert.Equal(100m, report.DailyFinance.Sum(x => x.Collected));

        var path = Path.Combine(Path.GetTempPath(), $"lorvevo-{Guid.NewGuid():N}.pdf");
        try
        {
            await reports.ExportProfessionalPdfAsync(path, report);
            var pdf = File.ReadAllBytes(path);
            Assert.StartsWith("%PDF-", Encoding.ASCII.GetString(pdf, 0, 5));
            Assert.EndsWith("%%EOF", Encoding.ASCII.GetString(pdf).TrimEnd());
        }
        finally
        {
            File.Delete(path);
        }
    }
}
