/*
 * Holds a diagnosis made for a vehicle reception, optionally based on an inspection and a
 * diagnosing user, with symptom, findings, tests, root cause, diagnosis, recommended solution and
 * its list of VehicleDiagnosticCode entries.
 */
namespace LorveVo.Core.Entities;

public class VehicleDiagnostic
{
    public int Id { get; set; }
    public int VehicleReceptionId { get; set; }
    public string DiagnosticNumber { get; set; } = string.Empty;
    public DateTime StartedAtUtc { get; set; }
    public string Status { get; set; } = string.Empty;
    public string Severity { get; set; } = string.Empty;
    public string TechnicalDiagnosis { get; set; } = string.Empty;
    public string RecommendedSolution { get; set; } = string.Empty;
    public bool IsActive { get; set; } = true;
    /// <summary>
    /// Both links are nullable, with matching nullable navigations, so a diagnostic may exist
    /// without an inspection or a recorded diagnosing user.
    /// </summary>
    public int? VehicleInspectionId { get; set; }
    public int? DiagnosedByUserId { get; set; }
    public string CustomerSymptom { get; set; } = string.Empty;
    public string TechnicianFindings { get; set; } = string.Empty;
    public string TestsPerformed { get; set; } = string.Empty;
    public string RootCause { get; set; } = string.Empty;
    public VehicleReception VehicleReception { get; set; } = null!;
    public VehicleInspection? VehicleInspection { get; set; }
    public User? DiagnosedByUser { get; set; }
    public ICollection<VehicleDiagnosticCode> Codes { get; set; } = new List<VehicleDiagnosticCode>();
}
