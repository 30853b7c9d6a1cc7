/*
 * Immutable opportunity row for a customer's vehicle; due date and mileage may be null.
 */
namespace LorveVo.Services.Models;

public sealed record CrmOpportunityListItem(
    int CustomerId,
    int VehicleId,
    string Customer,
    string Vehicle,
    string Plate,
    string Opportunity,
    DateTime? DueDateLocal,
    int? DueMileage,
    string Priority,
    string Phone,
    string Email);
