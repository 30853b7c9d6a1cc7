/*
 * Metadata for a stored file: number, title, category, original name, a relative path, size,
 * SHA-256 text, free-form links to a module and reference, and optional customer and vehicle ties.
 */
namespace LorveVo.Core.Entities;

public class DocumentRecord
{
    public int Id { get; set; }
    public string DocumentNumber { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    public string OriginalFileName { get; set; } = string.Empty;
    public string RelativePath { get; set; } = string.Empty;
    public long SizeBytes { get; set; }
    /// <summary>
    /// Held as a string; the entity computes nothing itself, so its format depends on the code that
    /// sets it.
    /// </summary>
    public string Sha256 { get; set; } = string.Empty;
    public string RelatedModule { get; set; } = string.Empty;
    public string RelatedReference { get; set; } = string.Empty;
    public string Notes { get; set; } = string.Empty;
    public int? CustomerId { get; set; }
    public int? VehicleId { get; set; }
    public int CreatedByUserId { get; set; }
    public DateTime CreatedAtUtc { get; set; } = DateTime.UtcNow;
    public bool IsActive { get; set; } = true;
    public DateTime? UpdatedAtUtc { get; set; }
    public Customer? Customer { get; set; }
    public Vehicle? Vehicle { get; set; }
}
