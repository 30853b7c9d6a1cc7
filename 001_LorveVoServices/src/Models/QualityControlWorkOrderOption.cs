namespace LorveVo.Services.Models;

/// <summary>
/// Model option item for Quality Control.
/// </summary>
public sealed record QualityControlWorkOrderOption(
    int Id,
    string WorkOrderNumber,
    string Vehicle,
    string Plate,
    string Technician)
{
    /// <summary>
    /// List controls display this text; any null field shows as an empty segment.
    /// </summary>
    public override string ToString() => $"{WorkOrderNumber} · {Plate} · {Vehicle} · {Technician}";
}
