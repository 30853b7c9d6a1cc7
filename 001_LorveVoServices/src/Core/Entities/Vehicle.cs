/*
 * Holds a customer's vehicle: VIN, plate, make, model and optional year, engine, colour and
 * mileage, plus timestamps and a row version array.
 */
namespace LorveVo.Core.Entities;

public class Vehicle
{
    public int Id { get; set; }
    public int CustomerId { get; set; }
    public string Vin { get; set; } = string.Empty;
    public string LicensePlate { get; set; } = string.Empty;
    public string Make { get; set; } = string.Empty;
    public string Model { get; set; } = string.Empty;
    /// <summary>
    /// Year, Engine, Color and Mileage are nullable, so unknown values stay null rather than zero
    /// or empty.
    /// </summary>
    public int? Year { get; set; }
    public string? Engine { get; set; }
    public string? Color { get; set; }
    public int? Mileage { get; set; }
    public bool IsActive { get; set; } = true;
    public DateTime CreatedAtUtc { get; set; } = DateTime.UtcNow;
    public DateTime? UpdatedAtUtc { get; set; }
    public byte[] RowVersion { get; set; } = Array.Empty<byte>();
    public Customer Customer { get; set; } = null!;
}
