namespace LorveVo.Services.Models;

public sealed class DashboardSummary
{
    public int VehiclesInShop { get; set; }
    public int InRepair { get; set; }
    public int WaitingApproval { get; set; }
    public int WaitingParts { get; set; }
    public int ReadyForDelivery { get; set; }
    public int AppointmentsToday { get; set; }
    public int OccupiedBays { get; set; }
    public int ActiveTechnicians { get; set; }
    public int LowStockItems { get; set; }
    public decimal InvoicedToday { get; set; }
    public decimal CollectedToday { get; set; }
    public decimal Outstanding { get; set; }
    /// <summary>
    /// The lists start as empty arrays, so a summary that never fills them can still be enumerated
    /// without null checks.
    /// </summary>
    public IReadOnlyList<DashboardWorkOrderItem> ActiveWorkOrders { get; set; } = Array.Empty<DashboardWorkOrderItem>();
    public IReadOnlyList<DashboardAppointmentItem> TodayAppointments { get; set; } = Array.Empty<DashboardAppointmentItem>();
    public IReadOnlyList<DashboardInventoryAlertItem> InventoryAlerts { get; set; } = Array.Empty<DashboardInventoryAlertItem>();
}

/// <summary>
/// Every field is a string, so dates, times and names are formatted before the record is built.
/// </summary>
public sealed record DashboardWorkOrderItem(
    string WorkOrderNumber,
    string Plate,
    string Vehicle,
    string Customer,
    string Status,
    string Technician,
    string Bay,
    string EstimatedDelivery);

public sealed record DashboardAppointmentItem(
    string Time,
    string Customer,
    string Vehicle,
    string Plate,
    string ServiceType,
    string Status);

/// <summary>
/// Stock and Minimum are decimals, so quantities can be fractional.
/// </summary>
public sealed record DashboardInventoryAlertItem(
    string Sku,
    string Name,
    decimal Stock,
    decimal Minimum,
    string Level);

public sealed record ReportStatusItem(string Status, int Quantity);

public sealed record ReportTechnicianItem(string Technician, int WorkOrders, int Completed, decimal BilledAmount);

public sealed record ReportNamedAmountItem(string Name, decimal Amount);

/// <summary>
/// Date is display text. NetCash is passed in like the other amounts and is not computed from them
/// here.
/// </summary>
public sealed record ReportDailyFinanceItem(
    string Date,
    decimal Invoiced,
    decimal Collected,
    decimal Expenses,
    decimal SupplierPayments,
    decimal NetCash);

/// <summary>
/// FullLocation trims each part and drops blank ones. For example, Address " Calle 5 ", blank City
/// and Country "MX" give "Calle 5, MX". Default passes null for LogoJpeg.
/// </summary>
public sealed record ReportPdfProfile(
    string WorkshopName,
    string Phone,
    string Email,
    string Address,
    string Currency,
    string LegalName,
    string TaxId,
    string Website,
    string City,
    string StateProvince,
    string PostalCode,
    string Country,
    byte[]? LogoJpeg,
    string CommercialMessage,
    string InvoiceFooter)
{
    /// <summary>
    /// Same fallbacks ReportService uses when the workshop settings are blank.
    /// </summary>
    public static ReportPdfProfile Default { get; } = new(
        "LorveVo Workshop", "", "", "", "USD", "", "", "", "", "", "", "", null, "", "");

    /// <summary>
    /// Address, city, state, postal code and country joined by ", ", skipping blank parts.
    /// </summary>
    public string FullLocation => string.Join(", ",
        new[] { Address, City, StateProvince, PostalCode, Country }
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Select(x => x.Trim()));
}
