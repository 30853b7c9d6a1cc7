/*
 * Immutable row for one reminder; due date, due mileage and current mileage may each be null, and
 * status and urgency are plain text.
 */
namespace LorveVo.Services.Models;

public sealed record ReminderListItem(
    int Id,
    string Vehicle,
    string Plate,
    string Customer,
    string ReminderType,
    string Description,
    DateTime? DueDateLocal,
    int? DueMileage,
    int? CurrentMileage,
    string Status,
    string Urgency);
