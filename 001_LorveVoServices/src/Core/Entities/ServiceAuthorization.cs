/*
 * Records a customer's authorisation request for a quote: number, status, expiry, request and
 * decision times, the deciding user, and notes.
 */
namespace LorveVo.Core.Entities;

public class ServiceAuthorization
{
    public int Id { get; set; }
    public string AuthorizationNumber { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public DateTime? ExpiresAtUtc { get; set; }
    public bool IsActive { get; set; } = true;
    public int QuoteId { get; set; }
    public int CustomerId { get; set; }
    public Quote Quote { get; set; } = null!;
    public Customer Customer { get; set; } = null!;
    public DateTime RequestedAtUtc { get; set; } = DateTime.UtcNow;
    public DateTime? DecisionAtUtc { get; set; }
    public int? DecisionByUserId { get; set; }
    public string CustomerName { get; set; } = string.Empty;
    public string DecisionNotes { get; set; } = string.Empty;
    /// <summary>
    /// Only strings are held here; no hashing or code checking happens in this class, and CodeHint
    /// is stored alongside as separate text.
    /// </summary>
    public string ApprovalCodeHash { get; set; } = string.Empty;
    public string CodeHint { get; set; } = string.Empty;
    public int CreatedByUserId { get; set; }
    public DateTime? UpdatedAtUtc { get; set; }
}
