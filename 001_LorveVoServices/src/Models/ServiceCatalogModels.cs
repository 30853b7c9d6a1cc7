namespace LorveVo.Services.Models;

public sealed record ServiceCatalogListItem(
    int Id,
    string Code,
    string Name,
    string Category,
    string ItemType,
    string Description,
    decimal StandardHours,
    decimal DefaultPrice,
    bool IsTaxable);

public sealed record ServiceCatalogSummary(int Total, int Labor, int Services, decimal AveragePrice);

/// <summary>
/// Category, ItemType, Description and Notes may be null. Code and Name are declared non-nullable.
/// </summary>
public sealed record ServiceCatalogSaveRequest(
    int? Id,
    string Code,
    string Name,
    string? Category,
    string? ItemType,
    string? Description,
    decimal StandardHours,
    decimal DefaultPrice,
    bool IsTaxable,
    string? Notes);
