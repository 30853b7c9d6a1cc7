namespace LorveVo.Core.Models;

/// <summary>The signed-in user with the names of their active roles and permission codes.</summary>
public sealed record AuthenticatedUser(int Id, string Username, string DisplayName, IReadOnlyList<string> Roles, IReadOnlyList<string> Permissions)
{
    public const string AdministratorRole = "Administrador";

    public bool IsAdministrator => Roles.Contains(AdministratorRole, StringComparer.OrdinalIgnoreCase);

    /// <summary>The administrator holds every permission, as ServicePermissionGuard grants it.</summary>
    public bool HasPermission(string permissionCode) =>
        IsAdministrator || Permissions.Contains(permissionCode.Trim(), StringComparer.OrdinalIgnoreCase);
}
