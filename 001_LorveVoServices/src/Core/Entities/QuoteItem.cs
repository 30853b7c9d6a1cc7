/*
 * One priced line of a quote, with its own IsTaxable flag and a SortOrder giving its position in
 * the list.
 */
namespace LorveVo.Core.Entities;

public class QuoteItem
{
    public int Id { get; set; }
    public int QuoteId { get; set; }
    public string ItemType { get; set; } = string.Empty;
    public string Code { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public decimal Quantity { get; set; }
    public decimal UnitPrice { get; set; }
    public decimal LineTotal { get; set; }
    /// <summary>
    /// Set per line, so taxable and untaxed lines can sit on the same quote.
    /// </summary>
    public bool IsTaxable { get; set; }
    public int SortOrder { get; set; }
    public bool IsActive { get; set; } = true;
    public DateTime? UpdatedAtUtc { get; set; }
    public Quote Quote { get; set; } = null!;
}
