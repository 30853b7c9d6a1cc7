namespace LorveVo.Services.Models;

public sealed class WorkOrderListItem
{
    public int Id { get; set; }
    public string WorkOrderNumber { get; set; } = string.Empty;
    public DateTime OpenedAtLocal { get; set; }
    public string LicensePlate { get; set; } = string.Empty;
    public string VehicleName { get; set; } = string.Empty;
    public string CustomerName { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public string Priority { get; set; } = string.Empty;
    public string TechnicianName { get; set; } = string.Empty;
    public string BayName { get; set; } = string.Empty;
    public decimal TotalAmount { get; set; }
}

/// <summary>
/// Id to select and text to show for one technician in a picker.
/// </summary>
public sealed class TechnicianOption
{
    public int Id { get; set; }
    public string Display { get; set; } = string.Empty;
}

/// <summary>
/// Id to select and text to show for one bay in a picker.
/// </summary>
public sealed class ServiceBayOption
{
    public int Id { get; set; }
    public string Display { get; set; } = string.Empty;
}

/// <summary>
/// AvailableBays and AvailableTechnicians are set separately, so nothing here keeps them equal to
/// totals minus occupied.
/// </summary>
public sealed class WorkshopSummary
{
    public int ActiveTechnicians { get; set; }
    public int AvailableTechnicians { get; set; }
    public int TotalBays { get; set; }
    public int OccupiedBays { get; set; }
    public int AvailableBays { get; set; }
    public int ActiveWorkOrders { get; set; }
    public int WaitingParts { get; set; }
}

/// <summary>
/// CurrentVehicle and CurrentBay default to empty strings. Availability is free text.
/// </summary>
public sealed class TechnicianListItem
{
    public int Id { get; set; }
    public string Code { get; set; } = string.Empty;
    public string FullName { get; set; } = string.Empty;
    public string Specialty { get; set; } = string.Empty;
    public string Phone { get; set; } = string.Empty;
    public string Availability { get; set; } = string.Empty;
    public int ActiveWorkOrders { get; set; }
    public string CurrentVehicle { get; set; } = string.Empty;
    public string CurrentBay { get; set; } = string.Empty;
    public bool IsActive { get; set; }
}

/// <summary>
/// The work-order fields default to empty strings. The bay's own fields are Code through IsActive.
/// </summary>
public sealed class BayBoardItem
{
    public int Id { get; set; }
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string BayType { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public bool IsActive { get; set; }
    public string WorkOrderNumber { get; set; } = string.Empty;
    public string Vehicle { get; set; } = string.Empty;
    public string LicensePlate { get; set; } = string.Empty;
    public string Technician { get; set; } = string.Empty;
    public string Priority { get; set; } = string.Empty;
}
