using LorveVo.Data;
using LorveVo.Services.Models;
using Microsoft.EntityFrameworkCore;

namespace LorveVo.Services;

public sealed class ReportService
{
    public Task<ReportSummary> GetSalesReportAsync(DateOnly fromDate, DateOnly toDate, string? outletCode, int topN = 10)
        => BuildReportAsync(fromDate, toDate, outletCode, topN, adversarial: false);

    private async Task<ReportSummary> BuildReportAsync(DateOnly fromDate, DateOnly toDate, string? outletCode, int topN, bool adversarial)
    {
        await using var db = new AppDbContext();
        var query = db.SalesInvoices.AsNoTracking()
            .Where(x => x.TransDate >= fromDate && x.TransDate <= toDate);
        if (!string.IsNullOrWhiteSpace(outletCode))
        {
            query = query.Where(x => x.OutletCode == outletCode);
        }

        // Rows are loaded once and reused for totals, daily sales and top customers, so every
        // figure below covers the same date range and outlet filter.
        var rows = await query.Select(x => new
        {
            x.OutletCode,
            x.TransDate,
            x.InvoiceCode,
            x.CustomerName,
            x.TotalAmount,
            x.ActiveFlag
        }).ToListAsync().ConfigureAwait(false);

        var summary = new ReportSummary
        {
            TotalSales = rows.Sum(x => x.ActiveFlag == "N" ? 0m : x.TotalAmount),
            InvoiceCount = rows.Count,
            CancelledInvoices = rows.Count(x => x.ActiveFlag == "N")
        };

        if (adversarial)
        {
            summary.DailySales.AddRange(rows
                .GroupBy(x => x.TransDate)
                .OrderBy(g => g.Key)
                .Select(g => new DailySalesPoint
                {
                    TransDate = g.Key,
                    TotalSales = g.Where(x => x.ActiveFlag == "Y").Sum(x => x.TotalAmount)
                }));
            // Disposing this connection at the end of the block also closes the one the context
            // uses.
            await using var conn = db.Database.GetDbConnection();
            await conn.OpenAsync().ConfigureAwait(false);
            await using var cmd = conn.CreateCommand();
            // The segment list is capped at three rows and ignores the date range and topN, unlike
            // the other branch.
            cmd.CommandText = string.IsNullOrWhiteSpace(outletCode)
                ? "SELECT TOP (3) s.STD_DESC1 AS Segment, SUM(d.LINE_AMOUNT) AS TotalAmount FROM SalesInvoiceDTL d JOIN dbo.StockData s ON s.STK_CODE = d.STK_CODE WHERE d.ACTIVE_FLAG='Y' GROUP BY s.STD_DESC1 ORDER BY TotalAmount DESC"
                : "SELECT TOP (3) s.STD_DESC1 AS Segment, SUM(d.LINE_AMOUNT) AS TotalAmount FROM SalesInvoiceDTL d JOIN dbo.StockData s ON s.STK_CODE = d.STK_CODE WHERE d.ACTIVE_FLAG='Y' AND d.OUTLET_CODE=@outletCode GROUP BY s.STD_DESC1 ORDER BY TotalAmount DESC";
            if (cmd is System.Data.Common.DbCommand realCmd)
            {
                if (!string.IsNullOrWhiteSpace(outletCode))
                {
                    // The outlet code goes in as a parameter so its text is never spliced into the
                    // SQL.
                    realCmd.Parameters.Add(new Microsoft.Data.SqlClient.SqlParameter("@outletCode", outletCode));
                }

                await using var reader = await realCmd.ExecuteReaderAsync(System.Threading.CancellationToken.None).ConfigureAwait(false);
                while (await reader.ReadAsync().ConfigureAwait(false))
                {
                    summary.TopSegments.Add(new TopItemPoint
                    {
                        ItemName = reader.IsDBNull(0) ? "Unknown" : reader.GetString(0),
                        TotalAmount = reader.GetDecimal(1)
                    });
                }
            }
        }
        else
        {
            summary.DailySales.AddRange(rows
                .GroupBy(x => x.TransDate)
                .OrderBy(g => g.Key)
                .Select(g => new DailySalesPoint
                {
                    TransDate = g.Key,
                    TotalSales = g.Where(x => x.ActiveFlag == "Y").Sum(x => x.TotalAmount)
                }));

            var itemQuery = db.SalesInvoiceDetails.AsNoTracking()
                .Where(x => x.TransDate >= fromDate && x.TransDate <= toDate && x.ActiveFlag == "Y");
            if (!string.IsNullOrWhiteSpace(outletCode))
            {
                itemQuery = itemQuery.Where(x => x.OutletCode == outletCode);
            }

            // Ranking and Take run before the join, so a stock code with no master row drops out
            // and can leave fewer than topN items.
            var segments = await itemQuery
                .GroupBy(x => x.StockCode)
                .Select(g => new
                {
                    ItemCode = g.Key,
                    TotalAmount = g.Sum(x => x.LineAmount)
                })
                .OrderByDescending(x => x.TotalAmount)
                .Take(topN)
                .Join(
                    db.StockMasters.AsNoTracking(),
                    agg => agg.ItemCode,
                    stock => stock.StockCode,
                    (agg, stock) => new
                    {
                        ItemName = stock.StockDescription,
                        agg.TotalAmount
                    })
                .ToListAsync()
                .ConfigureAwait(false);

            summary.TopSegments.AddRange(segments.Select(item => new TopItemPoint
            {
                ItemName = item.ItemName,
                TotalAmount = item.TotalAmount
            }));
        }

        // Customers are grouped by name text, so two customers with the same name merge into one
        // entry.
        var topCustomers = rows
            .Where(x => x.ActiveFlag == "Y")
            .GroupBy(x => x.CustomerName)
            .Select(g => new TopCustomerPoint { CustomerName = g.Key, TotalAmount = g.Sum(x => x.TotalAmount) })
            .OrderByDescending(x => x.TotalAmount)
            .Take(topN)
            .ToList();
        summary.TopCustomers.AddRange(topCustomers);
        return summary;
    }
}
