/*
 * State of one cash session: opening and expected amounts, plus a nullable closing amount,
 * difference, closing user and close time that have no value until they are set.
 */
namespace LorveVo.Core.Entities;

public class CashSession
{
    public int Id { get; set; }
    public string SessionNumber { get; set; } = string.Empty;
    public decimal OpeningAmount { get; set; }
    public decimal ExpectedAmount { get; set; }
    public decimal? ClosingAmount { get; set; }
    /// <summary>
    /// Nullable, so it can hold no value instead of zero before any count is recorded.
    /// </summary>
    public decimal? DifferenceAmount { get; set; }
    public string Status { get; set; } = string.Empty;
    public string Notes { get; set; } = string.Empty;
    public int OpenedByUserId { get; set; }
    public int? ClosedByUserId { get; set; }
    public DateTime? ClosedAtUtc { get; set; }
    public bool IsActive { get; set; } = true;
    public DateTime? UpdatedAtUtc { get; set; }
    public DateTime OpenedAtUtc { get; set; } = DateTime.UtcNow;
}
