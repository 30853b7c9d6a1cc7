using System;

namespace LorveVo.Services.Models;

/// <summary>
/// Projects the data required to prefill the authorization form.
/// </summary>
public sealed record AuthorizationQuoteCandidate(
    int QuoteId,
    string QuoteNumber,
    string Customer,
    string Vehicle,
    string Plate,
    decimal Total,
    DateTime QuoteDateLocal,
    string Status);

/// <summary>
/// Flattened representation of a service authorization for the UI grid.
/// </summary>
public sealed record ServiceAuthorizationListItem(
    int Id,
    string AuthorizationNumber,
    string QuoteNumber,
    string Customer,
    string Vehicle,
    string Plate,
    decimal Total,
    string Status,
    DateTime RequestedLocal,
    DateTime? ExpiresLocal,
    DateTime? DecisionLocal,
    string DecisionBy,
    string CodeHint);

/// <summary>
/// Aggregated metrics rendered in the dashboard cards.
/// </summary>
public sealed record AuthorizationSummary(
    int Pending,
    int Expiring,
    int Approved,
    int Rejected);

/// <summary>
/// Result emitted after generating a new authorization record.
/// </summary>
public sealed record AuthorizationCreationResult(
    int Id,
    string AuthorizationNumber,
    string ApprovalCode);
