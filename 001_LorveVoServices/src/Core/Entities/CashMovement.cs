/*
 * One money entry within a cash session, linked by CashSessionId, with a type string, a decimal
 * amount, labels and a UTC time set at construction.
 */
namespace LorveVo.Core.Entities;

public class CashMovement
{
    public int Id { get; set; }
    public int CashSessionId { get; set; }
    public string MovementType { get; set; } = string.Empty;
    public decimal Amount { get; set; }
    public string Category { get; set; } = string.Empty;
    public string Reference { get; set; } = string.Empty;
    public string Notes { get; set; } = string.Empty;
    public DateTime OccurredAtUtc { get; set; } = DateTime.UtcNow;
    public int CreatedByUserId { get; set; }
}
