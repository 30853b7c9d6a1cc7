/*
 * Checks whether a user may perform an action, and throws UnauthorizedAccessException on denial or
 * returns normally on success. Both methods require a positive id and an active user. An active
 * role named exactly "Administrador" grants every permission. Otherwise, some active role must
 * link to an active permission whose code matches. RequireAsync checks one code with up to three
 * queries, and RequireAnyAsync accepts any of several codes in a single query.
 */
using LorveVo.Core.Entities;
using LorveVo.Data;
using Microsoft.EntityFrameworkCore;

namespace LorveVo.Services;

/// <summary>Comprobación estricta de permiso para acciones sensibles.</summary>
public static class ServicePermissionGuard
{
    private const string AdministratorRole = "Administrador";

    public static async Task RequireAsync(
        DbContextFactory factory,
        int userId,
        string permissionCode,
        CancellationToken cancellationToken = default)
    {
        // The user id is checked before the code, so a zero id throws UnauthorizedAccessException
        // even when the code is blank.
        if (userId <= 0)
            throw new UnauthorizedAccessException("La operación requiere un usuario autenticado.");

        var code = (permissionCode ?? string.Empty).Trim();
        if (code.Length == 0)
            throw new ArgumentException("El código de permiso es obligatorio.", nameof(permissionCode));

        await using var db = factory.Create();
        var userExists = await db.Users.AsNoTracking()
            .AnyAsync(u => u.Id == userId && u.IsActive, cancellationToken);
        if (!userExists)
            throw new UnauthorizedAccessException("El usuario no existe o está inactivo.");
        // An administrator returns here, and the permission query is skipped.
        var isAdministrator = await db.UserRoles.AsNoTracking()
            .AnyAsync(ur => ur.UserId == userId
                         && ur.Role.IsActive
                         && ur.Role.Name == AdministratorRole, cancellationToken);
        if (isAdministrator)
            return;
        // A permission counts only when both its role and the permission itself are active.
        var allowed = await db.UserRoles.AsNoTracking()
            .AnyAsync(ur => ur.UserId == userId
                         && ur.Role.IsActive
                         && ur.Role.RolePermissions.Any(rp => rp.Permission.IsActive
                                                           && rp.Permission.Code == code),
                cancellationToken);
        if (!allowed)
            throw new UnauthorizedAccessException(
                $"No tiene permiso para realizar esta operación ({code}).");
    }

    public static async Task RequireAnyAsync(
        DbContextFactory factory,
        int userId,
        IEnumerable<string> permissionCodes,
        CancellationToken cancellationToken = default)
    {
        // Blank entries are dropped, the rest are trimmed, and duplicates are removed ignoring
        // case. For example, [" A ", "a", ""] becomes ["A"]. A null sequence throws from Where
        // before any check.
        var codes = permissionCodes
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Select(x => x.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        if (codes.Length == 0)
            throw new ArgumentException("Debe indicar al menos un permiso.", nameof(permissionCodes));
        if (userId <= 0)
            throw new UnauthorizedAccessException("La operación requiere un usuario autenticado.");
        await using var db = factory.Create();
        // The active-user, administrator and permission tests are folded into one query, and
        // codes.Contains becomes a membership test over the array.
        var allowed = await db.Users.AsNoTracking().AnyAsync(u => u.Id == userId && u.IsActive
            && (u.UserRoles.Any(ur => ur.Role.IsActive && ur.Role.Name == AdministratorRole)
                || u.UserRoles.Any(ur => ur.Role.IsActive
                    && ur.Role.RolePermissions.Any(rp => rp.Permission.IsActive && codes.Contains(rp.Permission.Code)))),
            cancellationToken);
        if (!allowed)
            throw new UnauthorizedAccessException($"No tiene permiso para realizar esta operación ({string.Join(" / ", codes)}).");
    }
}
