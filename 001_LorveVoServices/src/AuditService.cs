/*
 * Writes one audit record per call. Each WriteAsync opens its own short-lived database context,
 * adds the entry stamped with this machine's name, and saves before the context is disposed.
 */
using System.Text.Json;
using LorveVo.Core.Entities;
using LorveVo.Data;
namespace LorveVo.Services;
public sealed class AuditService
{
private readonly DbContextFactory _dbFactory;
public AuditService(DbContextFactory dbFactory)
{
_dbFactory = dbFactory;
}

public async Task WriteAsync(int? userId, string action, string entityName, string? entityId = null, string? details = null, CancellationToken cancellationToken = default)
{
await using var db = _dbFactory.Create();
db.AuditLogs.Add(new AuditLog
{
UserId = userId,
Action = action,
EntityName = entityName,
EntityId = entityId,
Details = details,
MachineName = Environment.MachineName
});
await db.SaveChangesAsync(cancellationToken);
}
}
