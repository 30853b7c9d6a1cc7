/*
 * Records a quality check on a work order as a set of pass/fail flags, plus a result, notes and
 * corrective action.
 */
namespace LorveVo.Core.Entities;

public class QualityControlInspection
{
    public int Id { get; set; }
    public int WorkOrderId { get; set; }
    public string QualityControlNumber { get; set; } = string.Empty;
    public DateTime InspectedAtUtc { get; set; } = DateTime.UtcNow;
    public int InspectedByUserId { get; set; }
    /// <summary>
    /// The six checklist flags are plain bools that default to false on a new instance, so a check
    /// that was never set reads the same as a failed one.
    /// </summary>
    public bool RoadTestPassed { get; set; }
    public bool WarningLightsClear { get; set; }
    public bool FluidsChecked { get; set; }
    public bool LeaksChecked { get; set; }
    public bool WorkAreaClean { get; set; }
    public bool CustomerItemsVerified { get; set; }
    public string Result { get; set; } = string.Empty;
    public string Notes { get; set; } = string.Empty;
    public string CorrectiveAction { get; set; } = string.Empty;
    public bool IsActive { get; set; } = true;
    public WorkOrder WorkOrder { get; set; } = null!;
}
