/*
 * Immutable row for a quality-control list, with related records held as plain strings.
 */
namespace LorveVo.Services.Models;

public sealed record QualityControlListItem(int Id, string Number, DateTime DateLocal, string WorkOrder, string Vehicle, string Plate, string Technician, string Result, string Notes);
