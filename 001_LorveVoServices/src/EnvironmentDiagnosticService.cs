/*
 * Checks whether the program can run on this machine. The data folder must accept a test file, the
 * database script must sit beside the program, and SQL Server must answer and report the required
 * schema version. RunAsync collects one entry per check through a local helper, then returns the
 * entries with machine and runtime details and a Ready flag. I/O and access errors on the folder,
 * and any database error other than cancellation, are recorded as failed checks rather than
 * thrown.
 */
using System.Runtime.InteropServices;
using LorveVo.Data;
using Microsoft.EntityFrameworkCore;

namespace LorveVo.Services;

/// <summary>
/// Holds the result of RunAsync: the check entries plus display details. SqlServer and Database
/// hold what the connection check found.
/// </summary>
public sealed class EnvironmentDiagnosticResult
{
    public IReadOnlyList<ProductionValidationItem> Checks { get; init; } = Array.Empty<ProductionValidationItem>();
    public bool Ready { get; init; }
    public string MachineName { get; init; } = "";
    public string FrameworkDescription { get; init; } = "";
    public string ProcessArchitecture { get; init; } = "";
    public string SqlServer { get; init; } = "";
    public string Database { get; init; } = "";
}

/// <summary>Checks the program's folders and the SQL Server connection. Ready when no check is an ERROR.</summary>
public sealed class EnvironmentDiagnosticService
{
    /// <summary>
    /// This value is compared by exact string equality with the System.SchemaVersion setting.
    /// </summary>
    private const string RequiredSchemaVersion = "37.1";
    private readonly DbContextFactory _dbFactory;

    public EnvironmentDiagnosticService(DbContextFactory dbFactory)
    {
        _dbFactory = dbFactory;
    }

    public async Task<EnvironmentDiagnosticResult> RunAsync(CancellationToken ct = default)
    {
        var checks = new List<ProductionValidationItem>();
        // A passing check gets "OK" and is not blocking; a failing check gets "ERROR" and is
        // always blocking.
        void Add(string area, string check, bool ok, string detail)
            => checks.Add(new ProductionValidationItem { Area = area, Check = check, Status = ok ? "OK" : "ERROR", Detail = detail, IsBlocking = !ok });

        try
        {
            Directory.CreateDirectory(ProductionSupportService.ProductDataDirectory);
            // A uniquely named file is written and deleted to prove write access. Only I/O and
            // access errors are caught here; other exceptions propagate.
            var probe = Path.Combine(ProductionSupportService.ProductDataDirectory, $".escritura_{Guid.NewGuid():N}.tmp");
            await File.WriteAllTextAsync(probe, "ok", ct);
            File.Delete(probe);
            Add("Archivos", "Carpeta de datos", true, ProductionSupportService.ProductDataDirectory);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Add("Archivos", "Carpeta de datos", false, $"{ProductionSupportService.ProductDataDirectory}: {ex.Message}");
        }

        var script = Path.Combine(AppContext.BaseDirectory, "database", "LorveVo_Fase37.sql");
        Add("Archivos", "Script de base de datos", File.Exists(script), File.Exists(script) ? script : $"No existe {script}.");

        string sqlServer = "", database = "";
        await using (var db = _dbFactory.Create())
        {
            try
            {
                // The single column is aliased Value, the name EF Core expects for a scalar
                // SqlQueryRaw. Single requires exactly one row.
                sqlServer = (await db.Database.SqlQueryRaw<string>(
                    "SELECT CAST(SERVERPROPERTY('ServerName') AS nvarchar(256)) + N' · SQL Server ' + CAST(SERVERPROPERTY('ProductVersion') AS nvarchar(128)) + N' ' + CAST(SERVERPROPERTY('Edition') AS nvarchar(128)) AS [Value]")
                    .ToListAsync(ct)).Single();
                database = db.Database.GetDbConnection().Database;
                Add("Base de datos", "Conexión SQL Server", true, $"{sqlServer} · {database}");
                var version = await db.SystemSettings.AsNoTracking().Where(x => x.Key == "System.SchemaVersion").Select(x => x.Value).SingleOrDefaultAsync(ct);
                // A missing setting reads as null, shows as "no definido" and fails the check.
                Add("Base de datos", "Versión de esquema", version == RequiredSchemaVersion, $"Esquema {version ?? "no definido"}; requerido {RequiredSchemaVersion}.");
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Any non-cancellation failure in this block, including the schema lookup after a
                // successful connection, is recorded under the connection check with the innermost
                // exception's message.
                Add("Base de datos", "Conexión SQL Server", false, ex.GetBaseException().Message);
            }
        }

        // Ready is true only if no entry has Status "ERROR". SqlServer falls back to "Sin
        // conexión" when the server query never succeeded.
        return new EnvironmentDiagnosticResult
        {
            Checks = checks,
            Ready = checks.All(c => c.Status != "ERROR"),
            MachineName = Environment.MachineName,
            FrameworkDescription = RuntimeInformation.FrameworkDescription,
            ProcessArchitecture = RuntimeInformation.ProcessArchitecture.ToString(),
            SqlServer = sqlServer.Length > 0 ? sqlServer : "Sin conexión",
            Database = database
        };
    }
}
