/*
 * Creates the target SQL Server database when needed and applies a setup script to it, reporting
 * the outcome as a DatabaseBootstrapResult. EnsureReadyAsync first reads and splits the script. It
 * then uses a connection to master for the create step and a second connection to the target for
 * the batches, and finally counts the user tables.
 */
using System.Data;
using Microsoft.Data.SqlClient;

namespace LorveVo.Data;

/// <summary>
/// Error is set only on failure and TableCount only on success. DatabaseName can be empty when the
/// connection string could not be parsed.
/// </summary>
public sealed class DatabaseBootstrapResult
{
    public bool Success { get; init; }
    public string? Error { get; init; }
    public string DatabaseName { get; init; } = "";
    public int TableCount { get; init; }
}

/// <summary>
/// Prepares the SQL Server database named in the connection string: creates it from the server's
/// master database when missing, then runs the setup script on it batch by batch (batches are
/// separated by lines holding only GO). Failures come back as a result, never as an exception;
/// only cancellation is thrown.
/// </summary>
public sealed class DatabaseBootstrapper
{
    private readonly string _connectionString;

    public DatabaseBootstrapper(string connectionString)
    {
        _connectionString = connectionString;
    }

    public async Task<DatabaseBootstrapResult> EnsureReadyAsync(string scriptPath, CancellationToken cancellationToken)
    {
        // Declared before the try so the catch block can name the database; it is still empty if
        // parsing the connection string throws.
        var databaseName = "";
        try
        {
            var builder = new SqlConnectionStringBuilder(_connectionString);
            databaseName = builder.InitialCatalog;
            if (string.IsNullOrWhiteSpace(databaseName))
                return Fail(databaseName, "La cadena de conexión no indica la base de datos (Database).");
            if (!File.Exists(scriptPath))
                return Fail(databaseName, $"No se encontró el script de base de datos: {scriptPath}");
            // The script is read and split before any server call, so a script that cannot be
            // found or read fails before the database is created.
            var batches = SplitBatches(await File.ReadAllTextAsync(scriptPath, cancellationToken));

            // Opening a connection whose initial catalog does not exist fails, so the create step
            // connects to master instead.
            builder.InitialCatalog = "master";
            await using (var master = new SqlConnection(builder.ConnectionString))
            {
                await master.OpenAsync(cancellationToken);
                await using var create = master.CreateCommand();
                create.CommandTimeout = 120;
                // CREATE DATABASE cannot take a parameter, so the name is passed as @name and
                // quoted with QUOTENAME inside dynamic SQL. The parameter size of 128 is the
                // length of a SQL Server name.
                create.CommandText = """
                    IF DB_ID(@name) IS NULL
                    BEGIN
                        DECLARE @sql nvarchar(max) = N'CREATE DATABASE ' + QUOTENAME(@name);
                        EXEC (@sql);
                    END
                    """;
                create.Parameters.Add("@name", SqlDbType.NVarChar, 128).Value = databaseName;
                await create.ExecuteNonQueryAsync(cancellationToken);
            }

            await using var cn = new SqlConnection(_connectionString);
            await cn.OpenAsync(cancellationToken);
            // Batches run in script order on one connection, with no enclosing transaction. The
            // first failing batch stops the run, the batches before it stay applied, and the
            // message counts from 1, so a failure at i = 0 is reported as lote 1.
            for (var i = 0; i < batches.Count; i++)
            {
                await using var cmd = cn.CreateCommand();
                cmd.CommandText = batches[i];
                cmd.CommandTimeout = 120;
                try
                {
                    await cmd.ExecuteNonQueryAsync(cancellationToken);
                }
                catch (SqlException ex) when (!cancellationToken.IsCancellationRequested)
                {
                    return Fail(databaseName, $"Falló el lote {i + 1} de {batches.Count} del script {Path.GetFileName(scriptPath)}: {ex.Message}");
                }
            }

            await using var count = cn.CreateCommand();
            count.CommandText = "SELECT COUNT(*) FROM sys.tables WHERE is_ms_shipped = 0";
            // Counts every user table in the database, not only the ones the script created.
            var tables = Convert.ToInt32(await count.ExecuteScalarAsync(cancellationToken));
            return new DatabaseBootstrapResult { Success = true, DatabaseName = databaseName, TableCount = tables };
        }
        catch (Exception ex) when (ex is not OperationCanceledException && !cancellationToken.IsCancellationRequested)
        {
            // Once the token is cancelled, both exception filters let any exception propagate
            // unchanged instead of turning it into a failed result.
            return Fail(databaseName, $"No fue posible preparar la base de datos {databaseName} en SQL Server: {ex.Message}");
        }
    }

    private static List<string> SplitBatches(string script)
    {
        var batches = new List<string>();
        var current = new System.Text.StringBuilder();
        foreach (var line in script.Split('\n'))
        {
            // A separator is a line that is exactly GO, in any letter case, apart from surrounding
            // whitespace. A line such as GO 5 stays in the batch as text.
            if (line.Trim().Equals("GO", StringComparison.OrdinalIgnoreCase))
            {
                Add();
                continue;
            }
            // Lines are split on the newline character and any trailing carriage return is
            // removed, so the script may use either line ending.
            current.Append(line.TrimEnd('\r')).Append('\n');
        }
        Add();
        return batches;

        void Add()
        {
            // Blank batches are dropped: the lines A, GO, GO, B yield two batches, A and B.
            var batch = current.ToString().Trim();
            if (batch.Length > 0)
                batches.Add(batch);
            current.Clear();
        }
    }

    private static DatabaseBootstrapResult Fail(string databaseName, string error)
        => new() { Success = false, Error = error, DatabaseName = databaseName };
}
