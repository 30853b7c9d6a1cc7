namespace LorveVo.Services.Models;

/// <summary>
/// Row of the quote list. Every text field defaults to empty, so a quote without a diagnostic shows
/// a blank DiagnosticNumber.
/// </summary>
public sealed class QuoteListItem
{
    public int Id { get; set; }
    public string QuoteNumber { get; set; } = string.Empty;
    public DateTime QuoteDateLocal { get; set; }
    public string ReceptionNumber { get; set; } = string.Empty;
    public string LicensePlate { get; set; } = string.Empty;
    public string VehicleName { get; set; } = string.Empty;
    public string CustomerName { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public decimal TotalAmount { get; set; }
    public string DiagnosticNumber { get; set; } = string.Empty;
}

/// <summary>
/// Id to select and text to show for one reception in a picker.
/// </summary>
public sealed class QuoteReceptionOption
{
    public int Id { get; set; }
    public string Display { get; set; } = string.Empty;
}
