/*
 * Checks a username and password against stored users, using the audit log table as its throttle
 * store. Failed attempts are saved as LOGIN_FAILED rows, and later calls count those rows for this
 * machine before the password is checked. A successful login records its time and a LOGIN_SUCCESS
 * row, then returns the user's active role names and permission codes.
 */
using LorveVo.Core.Entities;
using LorveVo.Core.Models;
using LorveVo.Data;
using LorveVo.Security;
using LorveVo.Shared;
using Microsoft.EntityFrameworkCore;
namespace LorveVo.Services;
public sealed class AuthenticationService
{
/// <summary>
/// One sliding window serves both the machine-wide limit and the per-username limit.
/// </summary>
private static readonly TimeSpan FailureWindow = TimeSpan.FromMinutes(10);
private readonly DbContextFactory _dbFactory;
private readonly PasswordHasher _passwordHasher;
/// <summary>
/// Limits block once the count reaches them (&gt;=), so the fifth recorded failure for a username
/// locks further attempts until the window moves on.
/// </summary>
private const int MaxUserFailures = 5;
private const int MaxMachineFailures = 12;
public AuthenticationService(DbContextFactory dbFactory, PasswordHasher passwordHasher)
{
_dbFactory = dbFactory;
_passwordHasher = passwordHasher;
}

public async Task<OperationResult<AuthenticatedUser>> LoginAsync(string username, string password, CancellationToken cancellationToken = default)
{
var normalized = (username ?? string.Empty).Trim();
if (string.IsNullOrWhiteSpace(normalized) || string.IsNullOrEmpty(password))
{
return OperationResult<AuthenticatedUser>.Fail("Ingrese usuario y contraseña.");
}
await using var db = _dbFactory.Create();
if (!await db.Users.AnyAsync(cancellationToken))
{
return OperationResult<AuthenticatedUser>.Fail("No existe ningún usuario. Reinicie WELNETIX Solution para abrir el asistente de configuración inicial.");
}
var machine = Environment.MachineName;
var now = DateTime.UtcNow;
var windowStart = now.Subtract(FailureWindow);
// Counts failures for any username on this machine, including names that do not exist.
var recentFailures = await db.AuditLogs.AsNoTracking().CountAsync(a => a.Action == "LOGIN_FAILED" && a.MachineName == machine && a.CreatedAtUtc >= windowStart, cancellationToken);
if (recentFailures >= MaxMachineFailures)
{
return OperationResult<AuthenticatedUser>.Fail("Se detectaron demasiados intentos fallidos desde este equipo. Espere unos minutos antes de volver a intentar.");
}
var user = await db.Users.Include(x => x.UserRoles).ThenInclude(x => x.Role).ThenInclude(x => x.RolePermissions).ThenInclude(x => x.Permission).SingleOrDefaultAsync(x => x.Username == normalized && x.IsActive, cancellationToken);
// The per-user window starts at the later of the window start and the last successful login, so a
// success clears that user's count. Example: window starts 10:00 and last login was 10:05, so only
// failures from 10:05 on count.
var userFailureStart = windowStart;
if (user?.LastLoginAtUtc is { } last)
{
if (last > userFailureStart)
{
userFailureStart = last;
}
}
// Matches on Details because failed rows store the trimmed username there, so unknown usernames
// are throttled too.
var failedForUser = await db.AuditLogs.AsNoTracking().CountAsync(a => a.Action == "LOGIN_FAILED" && a.MachineName == machine && a.Details == normalized && a.CreatedAtUtc >= userFailureStart, cancellationToken);
if (failedForUser >= MaxUserFailures)
{
return OperationResult<AuthenticatedUser>.Fail("La cuenta está temporalmente protegida por varios intentos fallidos. Espere unos minutos y vuelva a intentar.");
}
// An unknown or inactive user and a wrong password give the same message and the same kind of
// audit row, with a null UserId when no user matched.
if (user is null || !_passwordHasher.Verify(password, user.PasswordHash, user.PasswordSalt, user.PasswordIterations))
{
db.AuditLogs.Add(new AuditLog { UserId = user?.Id, Action = "LOGIN_FAILED", EntityName = "User", EntityId = user?.Id.ToString(), Details = normalized, MachineName = machine, CreatedAtUtc = now });
await db.SaveChangesAsync(cancellationToken);
return OperationResult<AuthenticatedUser>.Fail("Usuario o contraseña incorrectos.");
}
// Saved together with the success row, and read by the per-user window on the next attempt.
user.LastLoginAtUtc = now;
db.AuditLogs.Add(new AuditLog { UserId = user.Id, Action = "LOGIN_SUCCESS", EntityName = "User", EntityId = user.Id.ToString(), Details = user.Username, MachineName = machine, CreatedAtUtc = now });
await db.SaveChangesAsync(cancellationToken);
// Roles and permissions are taken only from active roles and active permissions, deduplicated
// case-insensitively and sorted.
var roles = user.UserRoles.Where(x => x.Role.IsActive).Select(x => x.Role.Name).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x => x).ToArray();
var permissions = user.UserRoles.Where(x => x.Role.IsActive).SelectMany(x => x.Role.RolePermissions).Where(x => x.Permission.IsActive).Select(x => x.Permission.Code).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x => x).ToArray();
return OperationResult<AuthenticatedUser>.Ok(new AuthenticatedUser(user.Id, user.Username, user.DisplayName, roles, permissions));
}
}
