/*
 * Serves the administration screens: setting up the first administrator, listing and saving users
 * and roles with their links, reading and storing the workshop settings, and searching the audit
 * log. Every public method except the two first-administrator ones first passes
 * ServicePermissionGuard for the calling userId. Each method then opens its own short-lived
 * context from the factory. The save methods validate input and return OperationResult.Fail with a
 * Spanish message rather than throwing. After a successful SaveChangesAsync they add an audit row
 * through the AuditService built from the same factory.
 */
using LorveVo.Core.Entities;
using LorveVo.Core.Models;
using LorveVo.Data;
using LorveVo.Security;
using LorveVo.Shared;
using Microsoft.EntityFrameworkCore;

namespace LorveVo.Services;

/// <summary>First administrator, users, roles, settings and the audit log.</summary>
public sealed class AdministrationService
{
    /// <summary>
    /// Taken from AuthenticatedUser, so the name matched in HasActiveAdministratorAsync and the
    /// name given to a created role stay the same as that constant.
    /// </summary>
    private const string AdministratorRole = AuthenticatedUser.AdministratorRole;
    /// <summary>
    /// Holding any one of these codes is enough to list users. Role options and saving a user need
    /// SECURITY.ADMIN itself.
    /// </summary>
    private static readonly string[] UserViewCodes = { "SECURITY.ADMIN", "USERS.VIEW" };
    /// <summary>
    /// Any one of these codes lets a user read the role list. Permission options and saving a role
    /// need SECURITY.ADMIN.
    /// </summary>
    private static readonly string[] RoleViewCodes = { "SECURITY.ADMIN", "ROLES.VIEW" };

    /// <summary>The SystemSettings keys the settings tab edits, with their labels.</summary>
    private static readonly (string Key, string Label)[] SettingKeys =
    {
        ("Workshop.Name", "Nombre del taller"), ("Workshop.LegalName", "Razón social"), ("Workshop.TaxId", "Identificación fiscal"),
        ("Workshop.Phone", "Teléfono"), ("Workshop.SecondaryPhone", "Teléfono secundario"), ("Workshop.Email", "Correo electrónico"),
        ("Workshop.Website", "Sitio web"), ("Workshop.Address", "Dirección"), ("Workshop.City", "Ciudad"),
        ("Workshop.StateProvince", "Provincia / estado"), ("Workshop.PostalCode", "Código postal"), ("Workshop.Country", "País"),
        ("Workshop.LogoPath", "Ruta del logotipo"), ("Finance.Currency", "Moneda"),
        ("Documents.CommercialMessage", "Mensaje comercial en documentos"), ("Documents.InvoiceFooter", "Pie de factura")
    };

    private readonly DbContextFactory _dbFactory;
    private readonly PasswordHasher _passwordHasher;
    private readonly AuditService _audit;

    public AdministrationService(DbContextFactory dbFactory, PasswordHasher passwordHasher)
    {
        _dbFactory = dbFactory;
        _passwordHasher = passwordHasher;
        // The audit writer is created from the same factory instead of being passed in. Audit rows
        // are written by a separate call after each SaveChangesAsync, so if the audit write fails,
        // the main change is already saved.
        _audit = new AuditService(dbFactory);
    }

    /// <summary>
    /// True only when some active user holds the Administrador role and that role is itself active.
    /// An inactive user or a deactivated role does not count, so setup can run again in that case.
    /// </summary>
    public async Task<bool> HasActiveAdministratorAsync(CancellationToken ct = default)
    {
        await using var db = _dbFactory.Create();
        return await db.UserRoles.AnyAsync(x => x.User.IsActive && x.Role.IsActive && x.Role.Name == AdministratorRole, ct);
    }

    /// <summary>
    /// Creates the first administrator, with the Administrador role (created or reactivated if
    /// needed). Failures throw with a Spanish message, since the setup window treats a return as success.
    /// </summary>
    public async Task CreateInitialAdministratorAsync(string username, string displayName, string password, CancellationToken ct = default)
    {
        // Checked before any validation, so setup cannot add a second administrator once one is
        // usable.
        if (await HasActiveAdministratorAsync(ct))
            throw new InvalidOperationException("Ya existe un administrador activo. Inicie sesión con esa cuenta.");
        // Nulls become empty strings so the validators below get a string. The password is not
        // trimmed and is checked exactly as typed.
        var name = (username ?? string.Empty).Trim();
        var display = (displayName ?? string.Empty).Trim();
        // The ?? keeps the first failure, so a user-name error is reported before any password
        // error.
        var error = ValidateUser(name, display) ?? ValidatePassword(password, required: true);
        if (error != null) throw new InvalidOperationException(error);

        await using var db = _dbFactory.Create();
        // Usernames are compared across all rows, so a name held by an inactive user is also
        // rejected.
        if (await db.Users.AnyAsync(x => x.Username == name, ct))
            throw new InvalidOperationException("Ya existe un usuario con ese nombre.");
        // Reuses an existing role row with that name, even a deactivated one, instead of adding a
        // duplicate. A new Role is only tracked here and is inserted together with the user on the
        // single SaveChangesAsync.
        var role = await db.Roles.FirstOrDefaultAsync(x => x.Name == AdministratorRole, ct)
            ?? db.Roles.Add(new Role { Name = AdministratorRole, Description = "Acceso completo al sistema" }).Entity;
        // Forces the role active because HasActiveAdministratorAsync ignores inactive roles.
        // Without this, a reused inactive role would leave setup repeatable.
        role.IsActive = true;
        // The hasher returns the hash, the salt and the iteration count. All three are stored on
        // the user.
        var (hash, salt, iterations) = _passwordHasher.Hash(password);
        var user = new User { Username = name, DisplayName = display, PasswordHash = hash, PasswordSalt = salt, PasswordIterations = iterations };
        user.UserRoles.Add(new UserRole { Role = role });
        db.Users.Add(user);
        await db.SaveChangesAsync(ct);
        // The new user is recorded as its own actor. Its Id is filled in by the SaveChangesAsync
        // above, so this call must come after it.
        await _audit.WriteAsync(user.Id, "CREATE", "User", user.Id.ToString(), "Administrador inicial: " + name, ct);
    }

    /// <summary>
    /// The search matches a substring of the username, display name or email. The role column is
    /// the user's role names, sorted and joined with commas, and the last login is converted to
    /// local time when present.
    /// </summary>
    public async Task<IReadOnlyList<UserAdminListItem>> GetUsersAsync(string? search, int userId, CancellationToken ct = default)
    {
        await ServicePermissionGuard.RequireAnyAsync(_dbFactory, userId, UserViewCodes, ct);
        var term = (search ?? string.Empty).Trim();
        await using var db = _dbFactory.Create();
        // Roles are loaded with each user so the joined role names can be built in memory after
        // the query.
        var q = db.Users.AsNoTracking().Include(x => x.UserRoles).ThenInclude(x => x.Role).AsQueryable();
        if (term.Length > 0) q = q.Where(x => x.Username.Contains(term) || x.DisplayName.Contains(term) || x.Email.Contains(term));
        var users = await q.OrderBy(x => x.Username).ToListAsync(ct);
        return users.Select(x => new UserAdminListItem(x.Id, x.Username, x.DisplayName, x.Email, x.IsActive,
            string.Join(", ", x.UserRoles.Select(r => r.Role.Name).OrderBy(n => n)), x.LastLoginAtUtc?.ToLocalTime())).ToList();
    }

    /// <summary>Every role, ticked where the given user holds it (none for a new user).</summary>
    public async Task<List<RoleOption>> GetRoleOptionsAsync(int? forUserId, int userId, CancellationToken ct = default)
    {
        await ServicePermissionGuard.RequireAsync(_dbFactory, userId, "SECURITY.ADMIN", ct);
        await using var db = _dbFactory.Create();
        // Inactive roles are still listed, marked "(inactivo)", so a user already linked to one
        // sees it ticked. Selected is computed in the same SQL query through a subquery on
        // UserRoles, and it is false for every row when forUserId is null.
        return await db.Roles.AsNoTracking().OrderBy(x => x.Name)
            .Select(x => new RoleOption
            {
                Id = x.Id,
                Name = x.IsActive ? x.Name : x.Name + " (inactivo)",
                Selected = forUserId.HasValue && db.UserRoles.Any(ur => ur.UserId == forUserId.Value && ur.RoleId == x.Id)
            }).ToListAsync(ct);
    }

    /// <summary>Creates (id null) or updates a user; a blank password on update keeps the current one.</summary>
    public async Task<OperationResult> SaveUserAsync(int? id, string username, string displayName, string email, string password,
        bool active, IReadOnlyList<int> roleIds, int userId, CancellationToken ct = default)
    {
        await ServicePermissionGuard.RequireAsync(_dbFactory, userId, "SECURITY.ADMIN", ct);
        var name = (username ?? string.Empty).Trim();
        var display = (displayName ?? string.Empty).Trim();
        // A password is required only when creating (id null). On update a blank one passes
        // validation, and the stored hash is then left as it is.
        var error = ValidateUser(name, display) ?? ValidatePassword(password, required: !id.HasValue);
        if (error != null) return OperationResult.Fail(error);

        await using var db = _dbFactory.Create();
        // On update the user's own row is excluded, so keeping the same name is not a conflict.
        if (await db.Users.AnyAsync(x => x.Username == name && (!id.HasValue || x.Id != id.Value), ct))
            return OperationResult.Fail("Ya existe un usuario con ese nombre.");
        // An existing user is loaded tracked, with its role links, so the removals below reach the
        // change tracker. A new User is added first and filled in afterwards.
        var user = id.HasValue
            ? await db.Users.Include(x => x.UserRoles).ThenInclude(x => x.Role).FirstOrDefaultAsync(x => x.Id == id.Value, ct)
            : db.Users.Add(new User()).Entity;
        // Only reachable on update, when the id matches no row.
        if (user is null) return OperationResult.Fail("El usuario no existe.");
        // Unknown role ids drop out here. An empty roleIds list therefore removes every role from
        // the user.
        var roles = await db.Roles.Where(x => roleIds.Contains(x.Id)).ToListAsync(ct);

        user.Username = name;
        user.DisplayName = display;
        user.Email = (email ?? string.Empty).Trim();
        user.IsActive = active;
        // Rehashes only when a password was given. For a new user, validation has already made it
        // required.
        if (!string.IsNullOrEmpty(password))
            (user.PasswordHash, user.PasswordSalt, user.PasswordIterations) = _passwordHasher.Hash(password);
        if (id.HasValue) user.UpdatedAtUtc = DateTime.UtcNow;
        // Syncs the links in two passes: first drop links whose role is not in roles, then add the
        // missing ones. Example: current roles {1,2} and requested {2,3} remove 1, keep 2 and add
        // 3. ToList copies the first set because the loop removes from the collection it walks.
        foreach (var link in user.UserRoles.Where(x => !roles.Any(r => r.Id == x.RoleId)).ToList())
            user.UserRoles.Remove(link);
        foreach (var role in roles.Where(r => !user.UserRoles.Any(x => x.RoleId == r.Id)))
            user.UserRoles.Add(new UserRole { Role = role });
        await db.SaveChangesAsync(ct);
        // The audit row records the acting userId, not the edited user, together with the name,
        // the active flag and the role names that were kept.
        await _audit.WriteAsync(userId, id.HasValue ? "UPDATE" : "CREATE", "User", user.Id.ToString(),
            $"{name}; activo={active}; roles={string.Join(",", roles.Select(x => x.Name))}", ct);
        return OperationResult.Ok();
    }

    public async Task<IReadOnlyList<RoleAdminListItem>> GetRolesAsync(int userId, CancellationToken ct = default)
    {
        await ServicePermissionGuard.RequireAnyAsync(_dbFactory, userId, RoleViewCodes, ct);
        await using var db = _dbFactory.Create();
        // The user count and permission count are computed per role inside the same SQL query.
        // Inactive roles are included.
        return await db.Roles.AsNoTracking().OrderBy(x => x.Name)
            .Select(x => new RoleAdminListItem(x.Id, x.Name, x.Description, x.IsActive,
                db.UserRoles.Count(ur => ur.RoleId == x.Id), x.RolePermissions.Count))
            .ToListAsync(ct);
    }

    /// <summary>Every permission, ticked where the given role holds it (none for a new role).</summary>
    public async Task<List<PermissionOption>> GetPermissionOptionsAsync(int? forRoleId, int userId, CancellationToken ct = default)
    {
        await ServicePermissionGuard.RequireAsync(_dbFactory, userId, "SECURITY.ADMIN", ct);
        await using var db = _dbFactory.Create();
        var permissions = await db.Permissions.AsNoTracking().OrderBy(x => x.Code).ToListAsync(ct);
        // The held ids are fetched once and matched in memory. With no role id, nothing is ticked.
        var held = forRoleId.HasValue
            ? await db.RolePermissions.Where(x => x.RoleId == forRoleId.Value).Select(x => x.PermissionId).ToListAsync(ct)
            : new List<int>();
        // Example: code USERS.VIEW with the name "Ver usuarios", inactive, is shown as "USERS.VIEW
        // — Ver usuarios (inactivo)". A blank name shows only the code.
        return permissions.Select(x => new PermissionOption
        {
            Id = x.Id,
            Name = (string.IsNullOrWhiteSpace(x.Name) ? x.Code : $"{x.Code} — {x.Name}") + (x.IsActive ? string.Empty : " (inactivo)"),
            Selected = held.Contains(x.Id)
        }).ToList();
    }

    /// <summary>Creates (id null) or updates a role with its permissions.</summary>
    public async Task<OperationResult> SaveRoleAsync(int? id, string name, string description, bool active,
        IReadOnlyList<int> permissionIds, int userId, CancellationToken ct = default)
    {
        await ServicePermissionGuard.RequireAsync(_dbFactory, userId, "SECURITY.ADMIN", ct);
        var roleName = (name ?? string.Empty).Trim();
        // A trimmed name of zero or one character fails with the "enter a name" message.
        if (roleName.Length < 2) return OperationResult.Fail("Ingrese el nombre del rol.");

        await using var db = _dbFactory.Create();
        // Excludes the role's own row on update, so saving under an unchanged name passes.
        if (await db.Roles.AnyAsync(x => x.Name == roleName && (!id.HasValue || x.Id != id.Value), ct))
            return OperationResult.Fail("Ya existe un rol con ese nombre.");
        // Permission links are included on update so the sync below can remove them.
        var role = id.HasValue
            ? await db.Roles.Include(x => x.RolePermissions).FirstOrDefaultAsync(x => x.Id == id.Value, ct)
            : db.Roles.Add(new Role()).Entity;
        if (role is null) return OperationResult.Fail("El rol no existe.");
        role.Name = roleName;
        role.Description = (description ?? string.Empty).Trim();
        role.IsActive = active;
        // Only ids that exist in Permissions are kept. Inactive permissions are not filtered out,
        // so they can still be linked.
        var permissions = await db.Permissions.Where(x => permissionIds.Contains(x.Id)).Select(x => x.Id).ToListAsync(ct);
        // Same two-pass sync as for user roles. New links set only PermissionId and get their
        // RoleId from the role they are added to.
        foreach (var link in role.RolePermissions.Where(x => !permissions.Contains(x.PermissionId)).ToList())
            role.RolePermissions.Remove(link);
        foreach (var permissionId in permissions.Where(p => !role.RolePermissions.Any(x => x.PermissionId == p)))
            role.RolePermissions.Add(new RolePermission { PermissionId = permissionId });
        await db.SaveChangesAsync(ct);
        // The audit row gives the number of permissions kept, not their codes.
        await _audit.WriteAsync(userId, id.HasValue ? "UPDATE" : "CREATE", "Role", role.Id.ToString(),
            $"{roleName}; activo={active}; permisos={permissions.Count}", ct);
        return OperationResult.Ok();
    }

    /// <summary>The workshop, finance and document settings; a missing row reads as empty.</summary>
    public async Task<List<SettingItem>> GetSettingsAsync(int userId, CancellationToken ct = default)
    {
        // Reading needs SETTINGS.VIEW, while saving needs SETTINGS.EDIT.
        await ServicePermissionGuard.RequireAsync(_dbFactory, userId, "SETTINGS.VIEW", ct);
        var keys = SettingKeys.Select(x => x.Key).ToArray();
        await using var db = _dbFactory.Create();
        // Only the listed keys are read. A missing row and a row with a null value both come back
        // as an empty string.
        var stored = await db.SystemSettings.AsNoTracking().Where(x => keys.Contains(x.Key)).ToDictionaryAsync(x => x.Key, x => x.Value, ct);
        return SettingKeys.Select(x => new SettingItem { Key = x.Key, Label = x.Label, Value = stored.GetValueOrDefault(x.Key) ?? string.Empty }).ToList();
    }

    /// <summary>Stores the changed values of the known keys; other keys are ignored.</summary>
    public async Task<OperationResult> SaveSettingsAsync(IEnumerable<SettingItem> settings, int userId, CancellationToken ct = default)
    {
        await ServicePermissionGuard.RequireAsync(_dbFactory, userId, "SETTINGS.EDIT", ct);
        // Unknown keys are dropped first. Values are trimmed, and null becomes empty. If the same
        // known key appears twice, ToDictionary throws.
        var values = settings.Where(x => SettingKeys.Any(k => k.Key == x.Key))
            .ToDictionary(x => x.Key, x => (x.Value ?? string.Empty).Trim());
        var keys = values.Keys.ToArray();
        await using var db = _dbFactory.Create();
        // Existing rows are loaded tracked, so assigning Value updates them in place.
        var stored = await db.SystemSettings.Where(x => keys.Contains(x.Key)).ToDictionaryAsync(x => x.Key, ct);
        var changed = new List<string>();
        foreach (var (key, value) in values)
        {
            // A key with no row gets one only when its new value is not empty, so clearing an
            // unset key stores nothing. An existing row is skipped when its value, with null read
            // as empty, already equals the trimmed new value.
            if (!stored.TryGetValue(key, out var setting))
            {
                if (value.Length == 0) continue;
                setting = db.SystemSettings.Add(new SystemSetting { Key = key }).Entity;
            }
            else if ((setting.Value ?? string.Empty) == value) continue;
            setting.Value = value;
            setting.UpdatedAtUtc = DateTime.UtcNow;
            changed.Add(key);
        }
        // When nothing changed, there is no save and no audit row, and the call still reports
        // success.
        if (changed.Count == 0) return OperationResult.Ok();
        await db.SaveChangesAsync(ct);
        // EntityId is null because one audit row covers several settings. Details lists the
        // changed keys, not their values.
        await _audit.WriteAsync(userId, "UPDATE", "SystemSetting", null, string.Join(", ", changed), ct);
        return OperationResult.Ok();
    }

    /// <summary>Audit rows newest first, the latest 500 that match the search.</summary>
    public async Task<IReadOnlyList<AuditLogListItem>> SearchAuditAsync(string? search, int userId, CancellationToken ct = default)
    {
        await ServicePermissionGuard.RequireAsync(_dbFactory, userId, "AUDIT.VIEW", ct);
        var term = (search ?? string.Empty).Trim();
        await using var db = _dbFactory.Create();
        // The left join keeps audit rows whose UserId matches no user. Those rows show an em dash
        // as the username.
        var q = from a in db.AuditLogs.AsNoTracking()
                join u in db.Users.AsNoTracking() on a.UserId equals u.Id into users
                from u in users.DefaultIfEmpty()
                select new { Log = a, Username = u == null ? null : u.Username };
        // The term is matched against the action, entity name, entity id, details, machine name
        // and username. The nullable columns are tested for null before Contains.
        if (term.Length > 0)
            q = q.Where(x => x.Log.Action.Contains(term) || x.Log.EntityName.Contains(term) || (x.Log.EntityId != null && x.Log.EntityId.Contains(term))
                || (x.Log.Details != null && x.Log.Details.Contains(term)) || x.Log.MachineName.Contains(term) || (x.Username != null && x.Username.Contains(term)));
        // Id breaks ties between rows with the same timestamp, so the order is stable. At most 500
        // of the newest matching rows are returned.
        var rows = await q.OrderByDescending(x => x.Log.CreatedAtUtc).ThenByDescending(x => x.Log.Id).Take(500).ToListAsync(ct);
        return rows.Select(x => new AuditLogListItem(x.Log.CreatedAtUtc.ToLocalTime(), x.Username ?? "—",
            x.Log.Action, x.Log.EntityName, x.Log.EntityId, x.Log.Details, x.Log.MachineName)).ToList();
    }

    /// <summary>
    /// Expects trimmed input. Returns the first Spanish error, or null when both checks pass.
    /// </summary>
    private static string? ValidateUser(string username, string displayName)
    {
        if (username.Length < 3) return "El nombre de usuario debe tener al menos 3 caracteres.";
        if (displayName.Length == 0) return "Ingrese el nombre a mostrar.";
        return null;
    }

    /// <summary>A blank password is allowed only where not required (an update keeps the old one).</summary>
    private static string? ValidatePassword(string? password, bool required)
    {
        // Null and empty count as blank. A whitespace-only password is not blank here and goes to
        // PasswordPolicy.
        if (string.IsNullOrEmpty(password)) return required ? "Ingrese la contraseña." : null;
        var evaluation = PasswordPolicy.Evaluate(password);
        return evaluation.IsValid ? null : evaluation.Message;
    }
}
