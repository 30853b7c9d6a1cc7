namespace LorveVo.Services;

/// <summary>A role ticked or not in UserAdminDialog.</summary>
public sealed class RoleOption
{
    public int Id { get; init; }
    public string Name { get; init; } = string.Empty;
    public bool Selected { get; set; }
}

/// <summary>A permission ticked or not in RoleAdminDialog.</summary>
public sealed class PermissionOption
{
    public int Id { get; init; }
    public string Name { get; init; } = string.Empty;
    public bool Selected { get; set; }
}

public sealed record UserAdminListItem(int Id, string Username, string DisplayName, string Email, bool IsActive, string Roles, DateTime? LastLoginLocal);

public sealed record RoleAdminListItem(int Id, string Name, string Description, bool IsActive, int UserCount, int PermissionCount);

/// <summary>A SystemSettings row as the settings tab edits it.</summary>
public sealed class SettingItem
{
    public string Key { get; init; } = string.Empty;
    public string Label { get; init; } = string.Empty;
    public string Value { get; set; } = string.Empty;
}

public sealed record AuditLogListItem(DateTime CreatedLocal, string User, string Action, string EntityName, string? EntityId, string? Details, string MachineName);
