using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

namespace LorveVo.Data;

/// <summary>
/// Serialises work on one business invariant (one invoice per work order, one open cash session...)
/// with a SQL Server application lock owned by the caller's open transaction, released at commit or
/// rollback.
/// </summary>
public static class DatabaseInvariantGuard
{
    public static async Task AcquireAsync(LorveVoDbContext db, string resource, CancellationToken ct = default)
    {
        if (db.Database.CurrentTransaction is null)
            throw new InvalidOperationException("El bloqueo de integridad requiere una transacción abierta.");
        var result = await db.Database.SqlQueryRaw<int>(
            """
            DECLARE @result int;
            EXEC @result = sys.sp_getapplock @Resource = {0}, @LockMode = 'Exclusive', @LockOwner = 'Transaction', @LockTimeout = 15000;
            SELECT @result AS [Value];
            """,
            resource).ToListAsync(ct);
        if (result.Count == 0 || result[0] < 0)
            throw new InvalidOperationException("No fue posible reservar la operación; intente nuevamente.");
    }
}
