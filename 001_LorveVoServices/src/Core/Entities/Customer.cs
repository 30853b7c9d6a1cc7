/*
 * Customer contact data with optional phone, email, address and notes, an active flag and UTC
 * timestamps.
 */
namespace LorveVo.Core.Entities;

public class Customer
{
    public int Id { get; set; }
    public string FirstName { get; set; } = string.Empty;
    public string LastName { get; set; } = string.Empty;
    public string? Phone { get; set; }
    public string? Email { get; set; }
    public bool IsActive { get; set; } = true;
    public DateTime CreatedAtUtc { get; set; } = DateTime.UtcNow;
    public string? Address { get; set; }
    public string? Notes { get; set; }
    public DateTime? UpdatedAtUtc { get; set; }
    /// <summary>
    /// Starts as an empty array instead of null, so it is not null before a value is assigned.
    /// </summary>
    public byte[] RowVersion { get; set; } = Array.Empty<byte>();
}
