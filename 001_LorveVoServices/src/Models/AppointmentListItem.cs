/*
 * Immutable row for one appointment: local start time, duration in minutes, and customer, vehicle,
 * service and status text.
 */
namespace LorveVo.Services.Models;

public sealed record AppointmentListItem(
    int Id,
    DateTime ScheduledLocal,
    int DurationMinutes,
    string Customer,
    string Vehicle,
    string Plate,
    string ServiceType,
    string Reason,
    string Status,
    string Notes);
