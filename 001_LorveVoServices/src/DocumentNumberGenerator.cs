/*
 * Issues sequential document numbers shaped CODE-yyyyMMdd-NNN, counting separately for each code
 * and UTC day in a dbo.SystemSettings row. One SQL batch reads and advances the counter on a
 * separate connection, opened from the context's connection string. It runs inside a serializable
 * transaction that holds an exclusive application lock on the same code and day, so concurrent
 * callers get distinct numbers.
 */
using LorveVo.Data;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;

namespace LorveVo.Services;

internal static class DocumentNumberGenerator
{
    public static Task<string> NextAsync(LorveVoDbContext db, string code, CancellationToken cancellationToken = default)
        => NextAsync(db, code, DateTime.UtcNow, cancellationToken);

    public static async Task<string> NextAsync(LorveVoDbContext db, string code, DateTime utcDate, CancellationToken cancellationToken = default)
    {
        // Null becomes empty and fails the length check; otherwise only letters, digits and '-'
        // survive, so ' fa-01 ' becomes 'FA-01'.
        var normalized = new string((code ?? string.Empty).Trim().ToUpperInvariant().Where(ch => char.IsLetterOrDigit(ch) || ch == '-').ToArray());
        if (normalized.Length == 0 || normalized.Length > 20) throw new ArgumentException("Código documental inválido.", nameof(code));
        var date = utcDate.ToUniversalTime().ToString("yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture);
        var settingKey = $"Sequence.{normalized}.{date}";
        var resource = $"LorveVo:Sequence:{normalized}:{date}";
        var cs = db.Database.GetConnectionString();
        if (string.IsNullOrWhiteSpace(cs)) throw new InvalidOperationException("No se pudo determinar la conexión.");
        await using var cn = new SqlConnection(cs);
        await cn.OpenAsync(cancellationToken);
        await using var tx = (SqlTransaction)await cn.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, cancellationToken);
        try
        {
            await using var cmd = cn.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandTimeout = 30;
            // The transaction-owned lock waits up to 15 seconds; a missing row starts the count at
            // 1.
            cmd.CommandText = """
DECLARE @lockResult int;
EXEC @lockResult = sys.sp_getapplock @Resource=@resource,@LockMode='Exclusive',@LockOwner='Transaction',@LockTimeout=15000;
IF @lockResult < 0 THROW 51000, 'No fue posible reservar la numeración documental.', 1;
DECLARE @next int;
SELECT @next=TRY_CONVERT(int,[Value])+1 FROM dbo.SystemSettings WITH (UPDLOCK,HOLDLOCK) WHERE [Key]=@key;
IF @next IS NULL
BEGIN
  SET @next=1;
  INSERT INTO dbo.SystemSettings([Key],[Value],UpdatedAtUtc) VALUES(@key,CONVERT(nvarchar(30),@next),SYSUTCDATETIME());
END
ELSE
  UPDATE dbo.SystemSettings SET [Value]=CONVERT(nvarchar(30),@next),UpdatedAtUtc=SYSUTCDATETIME() WHERE [Key]=@key;
SELECT @next;
""";
            cmd.Parameters.AddWithValue("@resource", resource);
            cmd.Parameters.AddWithValue("@key", settingKey);
            var next = Convert.ToInt32(await cmd.ExecuteScalarAsync(cancellationToken), System.Globalization.CultureInfo.InvariantCulture);
            await tx.CommitAsync(cancellationToken);
            // The 000 format pads to at least three digits: 7 gives 007, while 1234 stays 1234.
            return $"{normalized}-{date}-{next:000}";
        }
        catch
        {
            // Rollback errors are swallowed so the original exception is rethrown.
            try { await tx.RollbackAsync(cancellationToken); } catch { }
            throw;
        }
    }
}
