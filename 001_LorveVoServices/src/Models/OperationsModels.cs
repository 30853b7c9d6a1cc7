namespace LorveVo.Services.Models;

public sealed record CustomerListItem(
    int Id,
    string Name,
    string Phone,
    string Email,
    int VehicleCount,
    bool IsActive);

/// <summary>
/// Built by DiagnosticService.SearchAsync. StartedAtLocal is already converted from UTC, and
/// CodeCount counts only active codes.
/// </summary>
public sealed record VehicleDiagnosticListItem(
    int Id,
    string DiagnosticNumber,
    string ReceptionNumber,
    DateTime StartedAtLocal,
    string LicensePlate,
    string VehicleName,
    string CustomerName,
    string Status,
    string Severity,
    int CodeCount);

public sealed record AttendanceTechnicianStatus(
    int TechnicianId,
    string TechnicianName,
    string Status,
    DateTime? ClockInLocal,
    int? OpenAttendanceId);

public sealed record AttendanceRecordListItem(
    int Id,
    int TechnicianId,
    string TechnicianName,
    DateTime WorkDateLocal,
    DateTime ClockInLocal,
    DateTime? ClockOutLocal,
    int BreakMinutes,
    decimal WorkedHours,
    string Notes);

public sealed record AttendanceProductivityItem(
    string Technician,
    int Shifts,
    decimal WorkedHours,
    int CompletedWorkOrders,
    decimal LaborHours,
    decimal ProductivityPercent);

public sealed record AttendanceSummary(
    int PresentNow,
    int CheckedInToday,
    decimal HoursToday,
    decimal HoursInPeriod);

public sealed record VehicleCustodyListItem(
    int Id,
    int VehicleId,
    int? VehicleReceptionId,
    string ReceptionNumber,
    string VehicleDisplay,
    string CustomerName,
    string KeyTag,
    string KeyLocation,
    string ParkingZone,
    string ParkingSpot,
    DateTime ReceivedAtLocal,
    DateTime? ReleasedAtLocal,
    string Notes);

public sealed class VehicleCustodyVehicleOption
{
    public int VehicleId { get; set; }
    public int? ReceptionId { get; set; }
    public string Display { get; set; } = string.Empty;
}

public sealed record VehicleCustodySummary(
    int VehiclesInCustody,
    int KeysInCustody,
    int WithoutParkingSpot,
    int ReceivedToday);

/// <summary>
/// Built by DocumentService. Customer and Vehicle are empty strings when no link exists, and
/// SizeBytes is the length of the stored copy.
/// </summary>
public sealed record DocumentListItem(
    int Id,
    string DocumentNumber,
    string Title,
    string Category,
    string OriginalFileName,
    string Customer,
    string Vehicle,
    string RelatedModule,
    string RelatedReference,
    long SizeBytes,
    DateTime CreatedLocal);

/// <summary>
/// DocumentService.AddAsync trims these values. It turns a blank Category into "Otro" and rejects a
/// CustomerId or VehicleId that matches no row.
/// </summary>
public sealed class DocumentCreateRequest
{
    public string SourceFilePath { get; set; } = string.Empty;
    public int? CustomerId { get; set; }
    public int? VehicleId { get; set; }
    public string Category { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string RelatedModule { get; set; } = string.Empty;
    public string RelatedReference { get; set; } = string.Empty;
    public string Notes { get; set; } = string.Empty;
}
