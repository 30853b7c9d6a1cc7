/*
 * Holds a priced quote for a vehicle reception, optionally based on a diagnostic, with labour,
 * parts and other subtotals, discount, tax rate and amount, total, decision details and its
 * QuoteItem lines.
 */
namespace LorveVo.Core.Entities;

public class Quote
{
    public int Id { get; set; }
    public int VehicleReceptionId { get; set; }
    public int? VehicleDiagnosticId { get; set; }
    public string QuoteNumber { get; set; } = string.Empty;
    /// <summary>
    /// Unlike most time fields in these entities, these two have no initializer, so a new Quote
    /// holds DateTime.MinValue in both until they are set.
    /// </summary>
    public DateTime QuoteDateUtc { get; set; }
    public DateTime ValidUntilUtc { get; set; }
    public string Status { get; set; } = string.Empty;
    public decimal LaborSubtotal { get; set; }
    public decimal PartsSubtotal { get; set; }
    public decimal OtherSubtotal { get; set; }
    public decimal DiscountAmount { get; set; }
    public decimal TaxRate { get; set; }
    public decimal TaxAmount { get; set; }
    public decimal TotalAmount { get; set; }
    public string Notes { get; set; } = string.Empty;
    public string Terms { get; set; } = string.Empty;
    public DateTime? DecisionAtUtc { get; set; }
    public string DecisionNotes { get; set; } = string.Empty;
    public int CreatedByUserId { get; set; }
    public bool IsActive { get; set; } = true;
    public DateTime? UpdatedAtUtc { get; set; }
    /// <summary>
    /// Starts as an empty array rather than null.
    /// </summary>
    public byte[] RowVersion { get; set; } = Array.Empty<byte>();
    public VehicleReception VehicleReception { get; set; } = null!;
    public VehicleDiagnostic? VehicleDiagnostic { get; set; }
    public User CreatedByUser { get; set; } = null!;
    public ICollection<QuoteItem> Items { get; set; } = new List<QuoteItem>();
}
