/*
 * Creates, verifies, rehearses and restores SQL Server backups of the database the factory
 * connects to. The work runs through raw SqlCommands with no timeout, mostly on a connection to
 * master. A package is a zip whose database.bak is extracted beside it, checked against the
 * manifest hash, used and then deleted. A restore first takes a safety backup, forces single-user
 * mode, restores with REPLACE and returns to multi-user, then runs the setup script and DBCC
 * CHECKDB. A rehearsal runs the same steps in a throwaway database and drops it. Audit rows are
 * written only at the end, once an operation has succeeded.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using LorveVo.Data;
using LorveVo.Shared;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;

namespace LorveVo.Services;

/// <summary>
/// Outcome of RestoreBackupAsync: the schema version after the setup script (empty if none),
/// whether the restored backup's version differed from the required one, and where the safety
/// backup was written.
/// </summary>
public sealed class BackupRestoreResult
{
    public string SchemaVersion { get; init; } = "";
    public bool MigrationApplied { get; init; }
    public string SafetyBackupPath { get; init; } = "";
}

/// <summary>
/// Backups of the program's SQL Server database. A complete backup is a .jatbackup package: a zip
/// holding the SQL Server backup (database.bak, taken WITH CHECKSUM), the media files and a
/// manifest with the backup's SHA-256. SQL Server itself writes and reads the .bak files, so the
/// folder must be reachable by its service account under the same path.
/// </summary>
public sealed class BackupService
{
    /// <summary>
    /// The schema version a rehearsal insists on after the setup script runs. A backup already at
    /// this version counts as not migrated.
    /// </summary>
    private const string RequiredSchemaVersion = "37.1";
    private const string PackageExtension = ".jatbackup";
    private const string DatabaseEntry = "database.bak";
    private const string ManifestEntry = "manifest.json";
    private const string MediaEntryPrefix = "media/";
    /// <summary>
    /// Their rows are summed before and after the setup script to detect lost data. Names missing
    /// from a database are simply not counted.
    /// </summary>
    private static readonly string[] CoreTables = { "Users", "Roles", "Permissions", "Customers", "Vehicles", "VehicleReceptions", "Quotes", "WorkOrders", "Invoices", "Payments", "InventoryItems", "SystemSettings" };
    /// <summary>
    /// The setup script is read from the application folder, and it is applied to every restored or
    /// rehearsed database.
    /// </summary>
    private static string SetupScriptPath => Path.Combine(AppContext.BaseDirectory, "database", "LorveVo_Fase37.sql");
    private readonly DbContextFactory _dbFactory;
    private readonly AuditService _auditService;

    public BackupService(DbContextFactory dbFactory, AuditService auditService)
    {
        _dbFactory = dbFactory;
        _auditService = auditService;
    }

    public string GetDefaultBackupFolder() => Path.Combine(ProductionSupportService.ProductDataDirectory, "Backups");

    /// <summary>A failed connection is reported as CanConnect = false rather than thrown.</summary>
    public async Task<DatabaseDiagnosticResult> RunDiagnosticsAsync(CancellationToken ct = default)
    {
        SqlConnection cn;
        try
        {
            // Null keeps the configured database. Only SqlException and InvalidOperationException
            // become a failed result; any other error still throws.
            cn = await OpenAsync(null, ct);
        }
        catch (Exception ex) when (ex is SqlException or InvalidOperationException)
        {
            return new DatabaseDiagnosticResult { CanConnect = false, IntegrityMessage = ex.Message };
        }
        // The connection is taken into a using after the try, so it is disposed on every path once
        // it has opened.
        await using (cn)
        {
            await using var cmd = cn.CreateCommand();
            // Returns one row for the connected database. The size counts 8 KB pages, converted to
            // megabytes: for example, 12,800 pages × 8 / 1024 = 100.00 MB.
            cmd.CommandText = """
                SELECT CAST(SERVERPROPERTY('ServerName') AS nvarchar(256)), DB_NAME(),
                       CAST(SERVERPROPERTY('ProductVersion') AS nvarchar(128)) + N' ' + CAST(SERVERPROPERTY('Edition') AS nvarchar(128)),
                       d.state_desc, d.recovery_model_desc, CAST(d.compatibility_level AS int),
                       (SELECT COUNT(*) FROM sys.tables WHERE is_ms_shipped = 0),
                       (SELECT CAST(SUM(CAST(size AS bigint)) * 8 / 1024.0 AS decimal(18,2)) FROM sys.database_files)
                FROM sys.databases d WHERE d.database_id = DB_ID();
                """;
            string server, database, version, state, recovery;
            int compatibility, tables;
            decimal size;
            // The reader is closed before DBCC runs on the same connection, because a connection
            // without MARS cannot run a second command while a reader is open.
            await using (var reader = await cmd.ExecuteReaderAsync(ct))
            {
                await reader.ReadAsync(ct);
                (server, database, version, state, recovery) = (reader.GetString(0), reader.GetString(1), reader.GetString(2), reader.GetString(3), reader.GetString(4));
                (compatibility, tables, size) = (reader.GetInt32(5), reader.GetInt32(6), reader.GetDecimal(7));
            }
            var (passed, message) = await CheckIntegrityAsync(cn, ct);
            return new DatabaseDiagnosticResult
            {
                ServerName = server, DatabaseName = database, SqlServerVersion = version, DatabaseState = state,
                RecoveryModel = recovery, CompatibilityLevel = compatibility, UserTableCount = tables, DatabaseSizeMb = size,
                CanConnect = true, IntegrityCheckPassed = passed, IntegrityMessage = message
            };
        }
    }

    public async Task<BackupOperationResult> CreateCompleteBackupAsync(string folder, int userId, CancellationToken ct = default)
    {
        await ServicePermissionGuard.RequireAsync(_dbFactory, userId, "BACKUP.CREATE", ct);
        // A blank folder falls back to the default backup folder. Any other folder is trimmed and
        // made absolute.
        folder = string.IsNullOrWhiteSpace(folder) ? GetDefaultBackupFolder() : Path.GetFullPath(folder.Trim());
        Directory.CreateDirectory(folder);
        var databaseName = DatabaseName();
        // Local time to the second, shared by both names so the temporary .bak matches its
        // package.
        var stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
        var bakPath = Path.Combine(folder, $"{databaseName}_{stamp}.bak");
        var packagePath = Path.Combine(folder, $"{databaseName}_{stamp}{PackageExtension}");
        try
        {
            await using (var cn = await OpenAsync("master", ct))
                await BackupDatabaseAsync(cn, databaseName, bakPath, ct);
            // The hash of the .bak is taken before zipping and stored in the manifest, so a later
            // extraction can prove the inner file is unchanged.
            var sha = await HashFileAsync(bakPath, ct);
            using (var zip = ZipFile.Open(packagePath, ZipArchiveMode.Create))
            {
                zip.CreateEntryFromFile(bakPath, DatabaseEntry);
                // Media files keep their paths relative to MediaRoot, with forward slashes, under
                // "media/". When the folder is missing, the package holds only the database and
                // the manifest.
                if (Directory.Exists(StoragePaths.MediaRoot))
                    foreach (var file in Directory.EnumerateFiles(StoragePaths.MediaRoot, "*", SearchOption.AllDirectories))
                        zip.CreateEntryFromFile(file, MediaEntryPrefix + Path.GetRelativePath(StoragePaths.MediaRoot, file).Replace('\\', '/'));
                // The manifest is written last, inside the zip's using, so the archive is closed
                // before verification reads it back.
                await using var manifest = zip.CreateEntry(ManifestEntry).Open();
                await JsonSerializer.SerializeAsync(manifest, new PackageManifest(databaseName, DateTime.UtcNow, sha), cancellationToken: ct);
            }
        }
        catch
        {
            // A failed run removes the partial package. File.Delete does nothing when the file was
            // never created.
            File.Delete(packagePath);
            throw;
        }
        finally
        {
            // Runs whether the run succeeded or failed, so only the package remains in the folder.
            File.Delete(bakPath);
        }
        // The finished package is read back: hash against the manifest, header read and RESTORE
        // VERIFYONLY. A failure here throws after the package already exists. The size and SHA-256
        // returned are those of the package, not of the inner .bak.
        var verification = await VerifyCompleteBackupAsync(packagePath, ct);
        await _auditService.WriteAsync(userId, "BACKUP", "Database", databaseName, $"{packagePath} · SHA-256 {verification.Sha256}", ct);
        return new BackupOperationResult
        {
            FilePath = packagePath, DatabaseName = databaseName, FileSizeBytes = verification.BackupSizeBytes,
            Sha256 = verification.Sha256, CompletedAtUtc = DateTime.UtcNow, Verified = true, Verification = verification
        };
    }

    /// <summary>Complete packages and plain SQL Server backups in the folder, newest first.</summary>
    public IReadOnlyList<BackupFileInfo> GetLocalBackupPackages(string folder)
    {
        // A blank or missing folder gives an empty list. Extensions are matched
        // case-insensitively.
        if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
            return Array.Empty<BackupFileInfo>();
        return new DirectoryInfo(folder).EnumerateFiles()
            .Where(f => f.Extension.Equals(PackageExtension, StringComparison.OrdinalIgnoreCase) || f.Extension.Equals(".bak", StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(f => f.LastWriteTimeUtc)
            .Select(f => new BackupFileInfo { FileName = f.Name, FullPath = f.FullName, SizeBytes = f.Length, LastWriteTime = f.LastWriteTime })
            .ToList();
    }

    /// <summary>Reads the header back from SQL Server and runs RESTORE VERIFYONLY on a .bak file.</summary>
    public async Task<BackupVerificationResult> VerifyBackupAsync(string path, CancellationToken ct = default)
    {
        // Throws FileNotFoundException for a missing file and returns the full path, which SQL
        // Server then opens itself.
        path = ExistingFile(path);
        var sha = await HashFileAsync(path, ct);
        await using var cn = await OpenAsync("master", ct);
        await using var header = Command(cn, "RESTORE HEADERONLY FROM DISK = @path;", ("@path", path));
        BackupVerificationResult result;
        await using (var reader = await header.ExecuteReaderAsync(ct))
        {
            if (!await reader.ReadAsync(ct))
                throw new InvalidDataException("El archivo no contiene un respaldo de SQL Server.");
            // Type 1, 2 and 5 get Spanish labels. Any other value is shown as "Tipo" followed by
            // its number.
            var type = Convert.ToInt32(reader["BackupType"]);
            result = new BackupVerificationResult
            {
                FilePath = path,
                DatabaseName = (string)reader["DatabaseName"],
                BackupType = type switch { 1 => "Completo", 2 => "Registro de transacciones", 5 => "Diferencial", _ => $"Tipo {type}" },
                ServerName = (string)reader["ServerName"],
                SoftwareVersion = $"{reader["SoftwareVersionMajor"]}.{reader["SoftwareVersionMinor"]}.{reader["SoftwareVersionBuild"]}",
                // SQL Server records the backup dates in the server's local time.
                BackupStartDate = DateTime.SpecifyKind((DateTime)reader["BackupStartDate"], DateTimeKind.Local),
                BackupFinishDate = DateTime.SpecifyKind((DateTime)reader["BackupFinishDate"], DateTimeKind.Local),
                Sha256 = sha,
                BackupSizeBytes = new FileInfo(path).Length,
                Verified = true
            };
        }
        // VERIFYONLY throws a SqlException when the media cannot be read, so the result is
        // returned only after it completes.
        await using var verify = Command(cn, "RESTORE VERIFYONLY FROM DISK = @path;", ("@path", path));
        await verify.ExecuteNonQueryAsync(ct);
        return result;
    }

    /// <summary>Checks the package's SHA-256 against its manifest, then verifies the backup inside.</summary>
    public async Task<BackupVerificationResult> VerifyCompleteBackupAsync(string path, CancellationToken ct = default)
    {
        // The manifest hash check happens inside ExtractDatabaseAsync. The header fields below
        // come from the inner backup, while the path, size and hash are the package's own.
        var extracted = await ExtractDatabaseAsync(path, ct);
        try
        {
            var inner = await VerifyBackupAsync(extracted, ct);
            return new BackupVerificationResult
            {
                FilePath = Path.GetFullPath(path), DatabaseName = inner.DatabaseName, BackupType = inner.BackupType,
                ServerName = inner.ServerName, SoftwareVersion = inner.SoftwareVersion, BackupStartDate = inner.BackupStartDate,
                BackupFinishDate = inner.BackupFinishDate, Sha256 = await HashFileAsync(path, ct),
                BackupSizeBytes = new FileInfo(path).Length, Verified = true
            };
        }
        finally
        {
            // The extracted copy is removed even when verification throws.
            File.Delete(extracted);
        }
    }

    public async Task<RecoveryRehearsalResult> RunCompleteRecoveryRehearsalAsync(string path, int userId, CancellationToken ct = default)
    {
        await ServicePermissionGuard.RequireAsync(_dbFactory, userId, "BACKUP.RESTORE", ct);
        // Extracts and checks the inner backup, runs the plain rehearsal on it, and deletes the
        // extracted copy whatever the outcome.
        var extracted = await ExtractDatabaseAsync(path, ct);
        try
        {
            var result = await RunRecoveryRehearsalAsync(extracted, userId, ct);
            return new RecoveryRehearsalResult
            {
                SourceBackupPath = Path.GetFullPath(path), TemporaryDatabaseName = result.TemporaryDatabaseName,
                SourceSchemaVersion = result.SourceSchemaVersion, FinalSchemaVersion = result.FinalSchemaVersion,
                MigrationApplied = result.MigrationApplied, IntegrityCheckPassed = result.IntegrityCheckPassed,
                PreservedCoreTables = result.PreservedCoreTables, PreservedCoreRows = result.PreservedCoreRows,
                CompletedAtUtc = result.CompletedAtUtc, Summary = result.Summary
            };
        }
        finally
        {
            File.Delete(extracted);
        }
    }

    /// <summary>
    /// Restores the backup into a temporary database, applies the setup script, checks integrity,
    /// the schema version and that no core row was lost, and always drops the temporary database.
    /// The active database is not touched.
    /// </summary>
    public async Task<RecoveryRehearsalResult> RunRecoveryRehearsalAsync(string path, int userId, CancellationToken ct = default)
    {
        await ServicePermissionGuard.RequireAsync(_dbFactory, userId, "BACKUP.RESTORE", ct);
        // Verifying first makes an unreadable file fail before any database is created.
        var verification = await VerifyBackupAsync(path, ct);
        // The database name plus a local timestamp to the second. The name is also passed to
        // QUOTENAME when dropping.
        var temporary = $"{DatabaseName()}_Ensayo_{DateTime.Now:yyyyMMddHHmmss}";
        await using var master = await OpenAsync("master", ct);
        try
        {
            // With replace false, the files go into the server's default folders under the
            // temporary name.
            await RestoreDatabaseAsync(master, temporary, verification.FilePath, replace: false, ct);
            // State is read before the script, so the row counts and schema version can be
            // compared afterwards.
            var before = await ReadStateAsync(temporary, ct);
            await ApplySetupScriptAsync(temporary, ct);
            var after = await ReadStateAsync(temporary, ct);
            string integrity;
            await using (var cn = await OpenAsync(temporary, ct))
            {
                var (passed, message) = await CheckIntegrityAsync(cn, ct);
                if (!passed)
                    throw new InvalidOperationException("DBCC CHECKDB encontró errores en la copia restaurada: " + message);
                integrity = message;
            }
            if (after.Version != RequiredSchemaVersion)
                throw new InvalidOperationException($"La copia quedó con el esquema {after.Version}; se requiere {RequiredSchemaVersion}.");
            // Example: 10,000 core rows before and 9,998 after fails. Equal or higher counts pass.
            if (after.CoreRows < before.CoreRows)
                throw new InvalidOperationException($"La migración perdió filas: {before.CoreRows:N0} antes, {after.CoreRows:N0} después.");
            var summary = $"Respaldo {Path.GetFileName(path)} ({verification.DatabaseName}) restaurado en {temporary}. Esquema {Display(before.Version)} → {after.Version}. {integrity} {after.CoreTables} tablas núcleo, {after.CoreRows:N0} filas preservadas.";
            await _auditService.WriteAsync(userId, "RECOVERY_REHEARSAL", "Database", verification.DatabaseName, summary, ct);
            return new RecoveryRehearsalResult
            {
                SourceBackupPath = verification.FilePath, TemporaryDatabaseName = temporary, SourceSchemaVersion = Display(before.Version),
                FinalSchemaVersion = after.Version ?? "", MigrationApplied = before.Version != RequiredSchemaVersion, IntegrityCheckPassed = true,
                PreservedCoreTables = after.CoreTables, PreservedCoreRows = after.CoreRows, CompletedAtUtc = DateTime.UtcNow, Summary = summary
            };
        }
        finally
        {
            // Pooled connections to the temporary database are cleared so they do not keep it in
            // use. SINGLE_USER WITH ROLLBACK IMMEDIATE then ends any remaining session before
            // DROP.
            SqlConnection.ClearAllPools();
            await using var drop = Command(master, """
                IF DB_ID(@name) IS NOT NULL
                BEGIN
                    DECLARE @sql nvarchar(max) = N'ALTER DATABASE ' + QUOTENAME(@name) + N' SET SINGLE_USER WITH ROLLBACK IMMEDIATE; DROP DATABASE ' + QUOTENAME(@name) + N';';
                    EXEC (@sql);
                END
                """, ("@name", temporary));
            // CancellationToken.None lets a cancelled rehearsal still drop its temporary database.
            await drop.ExecuteNonQueryAsync(CancellationToken.None);
        }
    }

    /// <summary>Restores the database and the media files of a complete package.</summary>
    public async Task<BackupRestoreResult> RestoreCompleteBackupAsync(string path, int userId, CancellationToken ct = default)
    {
        await ServicePermissionGuard.RequireAsync(_dbFactory, userId, "BACKUP.RESTORE", ct);
        var extracted = await ExtractDatabaseAsync(path, ct);
        try
        {
            // The database is restored first. Media files are written only if that succeeded.
            var result = await RestoreBackupAsync(extracted, userId, ct);
            using var zip = ZipFile.OpenRead(path);
            // Entries with an empty Name are folder entries and are skipped. Existing files with
            // the same path are overwritten, and files absent from the package are left in place.
            foreach (var entry in zip.Entries.Where(e => e.FullName.StartsWith(MediaEntryPrefix, StringComparison.Ordinal) && e.Name.Length > 0))
            {
                var target = Path.Combine(StoragePaths.MediaRoot, entry.FullName[MediaEntryPrefix.Length..]);
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                entry.ExtractToFile(target, overwrite: true);
            }
            return result;
        }
        finally
        {
            File.Delete(extracted);
        }
    }

    /// <summary>
    /// Takes and verifies a safety backup of the active database, restores the given backup over it,
    /// applies the setup script so the schema is current and checks integrity.
    /// </summary>
    public async Task<BackupRestoreResult> RestoreBackupAsync(string path, int userId, CancellationToken ct = default)
    {
        await ServicePermissionGuard.RequireAsync(_dbFactory, userId, "BACKUP.RESTORE", ct);
        // The chosen backup is verified before the active database is touched.
        var verification = await VerifyBackupAsync(path, ct);
        var databaseName = DatabaseName();
        var safetyFolder = GetDefaultBackupFolder();
        Directory.CreateDirectory(safetyFolder);
        // The safety file goes to the default backup folder, whatever folder the restored backup
        // came from.
        var safetyPath = Path.Combine(safetyFolder, $"{databaseName}_PuntoRetorno_{DateTime.Now:yyyyMMdd_HHmmss}.bak");
        await using (var master = await OpenAsync("master", ct))
        {
            // The safety backup is written and verified before the active database changes. If
            // either step throws, nothing has been altered.
            await BackupDatabaseAsync(master, databaseName, safetyPath, ct);
            await using (var verify = Command(master, "RESTORE VERIFYONLY FROM DISK = @path;", ("@path", safetyPath)))
                await verify.ExecuteNonQueryAsync(ct);
            // Clears pooled connections so the program's own idle sessions do not hold the
            // database open; SINGLE_USER WITH ROLLBACK IMMEDIATE then ends the others.
            SqlConnection.ClearAllPools();
            try
            {
                await using (var single = Command(master, "DECLARE @sql nvarchar(max) = N'ALTER DATABASE ' + QUOTENAME(@name) + N' SET SINGLE_USER WITH ROLLBACK IMMEDIATE'; EXEC (@sql);", ("@name", databaseName)))
                    await single.ExecuteNonQueryAsync(ct);
                await RestoreDatabaseAsync(master, databaseName, verification.FilePath, replace: true, ct);
            }
            catch (Exception ex)
            {
                // The message carries the safety backup path so the database can be brought back
                // from it.
                throw new InvalidOperationException($"No se pudo restaurar la base {databaseName}: {ex.Message}\nPunto de retorno: {safetyPath}", ex);
            }
            finally
            {
                // Runs whatever happened. It sets MULTI_USER only if the database still exists,
                // and uses CancellationToken.None so a cancellation cannot leave it in single-user
                // mode.
                await using var multi = Command(master, "IF DB_ID(@name) IS NOT NULL BEGIN DECLARE @sql nvarchar(max) = N'ALTER DATABASE ' + QUOTENAME(@name) + N' SET MULTI_USER'; EXEC (@sql); END", ("@name", databaseName));
                await multi.ExecuteNonQueryAsync(CancellationToken.None);
            }
        }
        // Cleared again because pooled connections predate the restore.
        SqlConnection.ClearAllPools();
        var before = await ReadStateAsync(databaseName, ct);
        await ApplySetupScriptAsync(databaseName, ct);
        await using (var cn = await OpenAsync(null, ct))
        {
            var (passed, message) = await CheckIntegrityAsync(cn, ct);
            // This failure is raised after the restore is already in place, and the message points
            // to the safety backup.
            if (!passed)
                throw new InvalidOperationException($"La base restaurada no superó DBCC CHECKDB: {message}\nPunto de retorno: {safetyPath}");
        }
        var after = await ReadStateAsync(databaseName, ct);
        await _auditService.WriteAsync(userId, "RESTORE", "Database", databaseName, $"{verification.FilePath} · punto de retorno {safetyPath} · esquema {Display(before.Version)} → {after.Version}", ct);
        return new BackupRestoreResult { SchemaVersion = after.Version ?? "", MigrationApplied = before.Version != RequiredSchemaVersion, SafetyBackupPath = safetyPath };
    }

    private async Task ApplySetupScriptAsync(string database, CancellationToken ct)
    {
        // The bootstrapper runs the setup script against the named database. A failed result is
        // thrown with its own error text, or with a default message when it has none.
        var result = await new DatabaseBootstrapper(ConnectionString(database)).EnsureReadyAsync(SetupScriptPath, ct);
        if (!result.Success)
            throw new InvalidOperationException(result.Error ?? "No se pudo aplicar el script de base de datos.");
    }

    private static async Task BackupDatabaseAsync(SqlConnection master, string database, string path, CancellationToken ct)
    {
        // COPY_ONLY keeps this backup out of the regular backup sequence. INIT overwrites any
        // backup sets already in the file, and CHECKSUM has SQL Server verify page checksums while
        // writing.
        await using var cmd = Command(master, "BACKUP DATABASE @name TO DISK = @path WITH CHECKSUM, INIT, COPY_ONLY;", ("@name", database), ("@path", path));
        await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Restores with every file moved: over the target's current files when replacing it, else
    /// into the server's default data and log folders under names derived from the target.
    /// </summary>
    private static async Task RestoreDatabaseAsync(SqlConnection master, string target, string path, bool replace, CancellationToken ct)
    {
        var files = new List<(string Logical, bool IsLog)>();
        // FILELISTONLY gives the logical name of each file in the backup. Type L marks a log file.
        await using (var list = Command(master, "RESTORE FILELISTONLY FROM DISK = @path;", ("@path", path)))
        await using (var reader = await list.ExecuteReaderAsync(ct))
            while (await reader.ReadAsync(ct))
                files.Add(((string)reader["LogicalName"], (string)reader["Type"] == "L"));

        var current = new List<(string Physical, bool IsLog)>();
        string dataFolder, logFolder;
        // The first result set lists the target's current files in file_id order, and is empty
        // when the target does not exist. The second gives the instance's default data and log
        // folders.
        await using (var info = Command(master, """
            SELECT physical_name, CAST(CASE WHEN type = 1 THEN 1 ELSE 0 END AS bit) FROM sys.master_files WHERE database_id = DB_ID(@name) ORDER BY file_id;
            SELECT CAST(SERVERPROPERTY('InstanceDefaultDataPath') AS nvarchar(4000)), CAST(SERVERPROPERTY('InstanceDefaultLogPath') AS nvarchar(4000));
            """, ("@name", target)))
        await using (var reader = await info.ExecuteReaderAsync(ct))
        {
            while (await reader.ReadAsync(ct))
                current.Add((reader.GetString(0), reader.GetBoolean(1)));
            await reader.NextResultAsync(ct);
            await reader.ReadAsync(ct);
            (dataFolder, logFolder) = (reader.GetString(0), reader.GetString(1));
        }

        var parameters = new List<(string, object)> { ("@name", target), ("@path", path) };
        var moves = new List<string>();
        // Example: backup files [data, log, data]. When replacing, each file takes the target's
        // current file at the same position among files of its type. Otherwise they become
        // target_0.mdf, target_1.ldf and target_2.mdf in the default folders. A file with no
        // counterpart of its type gets a new name even when replacing.
        for (var i = 0; i < files.Count; i++)
        {
            var sameType = current.Where(c => c.IsLog == files[i].IsLog).Select(c => c.Physical).ToList();
            var index = files.Take(i).Count(f => f.IsLog == files[i].IsLog);
            var folder = files[i].IsLog ? logFolder : dataFolder;
            var physical = replace && index < sameType.Count
                ? sameType[index]
                : folder + (folder.EndsWith('\\') || folder.EndsWith('/') ? "" : "\\") + $"{target}_{i}{(files[i].IsLog ? ".ldf" : ".mdf")}";
            // Logical and physical names go in as parameters, so only fixed text is built into the
            // RESTORE statement.
            parameters.Add(($"@l{i}", files[i].Logical));
            parameters.Add(($"@p{i}", physical));
            moves.Add($"MOVE @l{i} TO @p{i}");
        }
        // RECOVERY brings the restored database online straight away.
        await using var restore = Command(master, $"RESTORE DATABASE @name FROM DISK = @path WITH {(replace ? "REPLACE, " : "")}{string.Join(", ", moves)}, RECOVERY;", parameters.ToArray());
        await restore.ExecuteNonQueryAsync(ct);
    }

    /// <summary>Schema version (null when the database has none) and the core tables present with their rows.</summary>
    private async Task<(string? Version, int CoreTables, long CoreRows)> ReadStateAsync(string database, CancellationToken ct)
    {
        await using var cn = await OpenAsync(database, ct);
        // Builds "@t0, @t1, …", which is used for both IN lists and bound to the core table names.
        var names = string.Join(", ", CoreTables.Select((_, i) => $"@t{i}"));
        // The version stays NULL when SystemSettings or its key is missing. Rows are summed over
        // index 0 or 1 only, the heap or the clustered index, so each row counts once.
        await using var cmd = Command(cn, $"""
            DECLARE @version nvarchar(max) = NULL;
            IF OBJECT_ID(N'dbo.SystemSettings', N'U') IS NOT NULL
                SELECT @version = [Value] FROM dbo.SystemSettings WHERE [Key] = N'System.SchemaVersion';
            SELECT @version,
                   (SELECT COUNT(*) FROM sys.tables WHERE is_ms_shipped = 0 AND name IN ({names})),
                   (SELECT ISNULL(SUM(p.rows), 0) FROM sys.tables t JOIN sys.partitions p ON p.object_id = t.object_id AND p.index_id IN (0, 1)
                    WHERE t.is_ms_shipped = 0 AND t.name IN ({names}));
            """, CoreTables.Select((t, i) => ($"@t{i}", (object)t)).ToArray());
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        await reader.ReadAsync(ct);
        // Convert.ToInt64 accepts the sum whatever integer type it comes back as.
        return (reader.IsDBNull(0) ? null : reader.GetString(0), reader.GetInt32(1), Convert.ToInt64(reader.GetValue(2)));
    }

    private static async Task<(bool Passed, string Message)> CheckIntegrityAsync(SqlConnection cn, CancellationToken ct)
    {
        // NO_INFOMSGS hides informational output. Errors reported as SqlException become a failed
        // result carrying their message; other exceptions propagate.
        await using var cmd = Command(cn, "DBCC CHECKDB WITH NO_INFOMSGS;");
        try
        {
            await cmd.ExecuteNonQueryAsync(ct);
            return (true, "DBCC CHECKDB sin errores.");
        }
        catch (SqlException ex)
        {
            return (false, ex.Message);
        }
    }

    /// <summary>Extracts the package's database backup beside it and checks it against the manifest's SHA-256.</summary>
    private static async Task<string> ExtractDatabaseAsync(string path, CancellationToken ct)
    {
        path = ExistingFile(path);
        using var zip = ZipFile.OpenRead(path);
        // Both entries are required. A package missing either one is rejected before anything is
        // extracted.
        var database = zip.GetEntry(DatabaseEntry) ?? throw new InvalidDataException("El paquete no contiene el respaldo de la base de datos.");
        var manifestEntry = zip.GetEntry(ManifestEntry) ?? throw new InvalidDataException("El paquete no contiene su manifiesto.");
        PackageManifest manifest;
        await using (var stream = manifestEntry.Open())
            manifest = await JsonSerializer.DeserializeAsync<PackageManifest>(stream, cancellationToken: ct) ?? throw new InvalidDataException("El manifiesto del paquete está vacío.");
        // A new GUID in the name keeps repeated extractions from colliding. The file sits beside
        // the package, so that folder must be writable and reachable by SQL Server.
        var extracted = Path.Combine(Path.GetDirectoryName(path)!, $"{Path.GetFileNameWithoutExtension(path)}_{Guid.NewGuid():N}.bak");
        database.ExtractToFile(extracted);
        // Compared case-insensitively. On a mismatch the extracted file is deleted before the
        // exception is thrown.
        if (!string.Equals(await HashFileAsync(extracted, ct), manifest.DatabaseSha256, StringComparison.OrdinalIgnoreCase))
        {
            File.Delete(extracted);
            throw new InvalidDataException("El SHA-256 del respaldo no coincide con el del paquete: el archivo está dañado o fue modificado.");
        }
        return extracted;
    }

    private static string ExistingFile(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            throw new FileNotFoundException($"No existe el archivo de respaldo: {path}", path);
        return Path.GetFullPath(path);
    }

    private static async Task<string> HashFileAsync(string path, CancellationToken ct)
    {
        await using var stream = File.OpenRead(path);
        // Lowercase hex, the form stored in manifests and audit rows.
        return Convert.ToHexString(await SHA256.HashDataAsync(stream, ct)).ToLowerInvariant();
    }

    private static string Display(string? version) => version ?? "sin versión";

    /// <summary>
    /// The name is the Initial Catalog of the configured connection string.
    /// </summary>
    private string DatabaseName() => new SqlConnectionStringBuilder(ConnectionString(null)).InitialCatalog;

    private string ConnectionString(string? database)
    {
        // A context is created only to read its connection string. When a database is given, only
        // the catalog is replaced.
        using var db = _dbFactory.Create();
        var cs = db.Database.GetConnectionString();
        if (string.IsNullOrWhiteSpace(cs))
            throw new InvalidOperationException("No se pudo determinar la conexión.");
        return database is null ? cs : new SqlConnectionStringBuilder(cs) { InitialCatalog = database }.ConnectionString;
    }

    private async Task<SqlConnection> OpenAsync(string? database, CancellationToken ct)
    {
        var cn = new SqlConnection(ConnectionString(database));
        try
        {
            // If the open fails, the connection is disposed before the exception propagates. On
            // success, the caller owns the connection.
            await cn.OpenAsync(ct);
            return cn;
        }
        catch
        {
            await cn.DisposeAsync();
            throw;
        }
    }

    private static SqlCommand Command(SqlConnection cn, string sql, params (string Name, object Value)[] parameters)
    {
        var cmd = cn.CreateCommand();
        cmd.CommandText = sql;
        // Zero means no time limit, since backups, restores and DBCC can run for a long time.
        cmd.CommandTimeout = 0;
        foreach (var (name, value) in parameters)
            cmd.Parameters.AddWithValue(name, value);
        return cmd;
    }

    /// <summary>
    /// Serialized as JSON with these property names. ExtractDatabaseAsync reads DatabaseSha256 back
    /// from it.
    /// </summary>
    private sealed record PackageManifest(string DatabaseName, DateTime CreatedAtUtc, string DatabaseSha256);
}
