/*
 * Immutable row for a service follow-up list, with related records held as plain strings and an
 * optional Satisfaction value.
 */
namespace LorveVo.Services.Models;

public sealed record ServiceFollowUpListItem(int Id, string Number, DateTime ScheduledLocal, string Vehicle, string Plate, string Customer, string Channel, string Status, int? Satisfaction, bool IssueReported, string Comments);
