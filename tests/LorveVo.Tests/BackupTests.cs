/*
 * Tests BackupService and EnvironmentDiagnosticService against a TestDb and a temporary folder,
 * both created per test instance and removed in Dispose. They cover listing backup files by age
 * and size, and refusing a package whose database hash does not match its manifest. They also
 * cover the permission checks on backup, restore and recovery rehearsal, and environment checks
 * when SQL Server cannot be reached.
 */
using System.IO.Compression;
using LorveVo.Services;

namespace LorveVo.Tests;

public sealed class BackupTests : IDisposable
{
    private readonly TestDb _db = new();
    /// <summary>
    /// Each test instance gets its own temporary folder, so no test sees another test's files.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("lorvevo-backups-").FullName;
    private readonly BackupService _service;

    public BackupTests() => _service = new BackupService(_db.Factory, _db.Audit);

    public void Dispose()
    {
        _db.Dispose();
        Directory.Delete(_folder, recursive: true);
    }

    [Fact]
    public void Lists_packages_and_sql_backups_newest_first_with_their_sizes()
    {
        // notes.txt is written to show that files other than .bak and .jatbackup are left out of
        // the list.
        Write("old.bak", 2048, DateTime.Now.AddDays(-2));
        // 1024 * 1024 * 3 / 2 = 1572864 bytes, which is the first size the list is expected to
        // report.
        Write("new.jatbackup", 1024 * 1024 * 3 / 2, DateTime.Now);
        Write("notes.txt", 10, DateTime.Now.AddDays(-1));

        var list = _service.GetLocalBackupPackages(_folder);

        // Newest first by last write time: the file written now comes before the one written two
        // days ago.
        Assert.Equal(new[] { "new.jatbackup", "old.bak" }, list.Select(x => x.FileName));
        Assert.Equal(new long[] { 1572864, 2048 }, list.Select(x => x.SizeBytes));
        Assert.Equal(Path.Combine(_folder, "old.bak"), list[1].FullPath);
        // A folder that does not exist gives an empty list, not an exception.
        Assert.Empty(_service.GetLocalBackupPackages(Path.Combine(_folder, "no-existe")));
    }

    [Fact]
    public async Task A_package_whose_backup_does_not_match_its_SHA256_is_refused()
    {
        var package = Path.Combine(_folder, "LorveVo_20260101_120000.jatbackup");
        using (var zip = ZipFile.Open(package, ZipArchiveMode.Create))
        {
            // The database entry holds arbitrary text, so its hash does not equal the one stated
            // in the manifest.
            using (var writer = new StreamWriter(zip.CreateEntry("database.bak").Open()))
                writer.Write("contenido alterado");
            using (var writer = new StreamWriter(zip.CreateEntry("manifest.json").Open()))
                writer.Write("""{"DatabaseName":"LorveVo","CreatedAtUtc":"2026-01-01T12:00:00Z","DatabaseSha256":"2c26b46b68ffc68ff99b453c1d30413413422d706483bfa0f98a5e886266e7ae"}""");
        }

        var ex = await Assert.ThrowsAsync<InvalidDataException>(() => _service.VerifyCompleteBackupAsync(package));

        Assert.Contains("SHA-256", ex.Message);
        // After the refusal, the package is still in place and no other file has been written to
        // the folder.
        Assert.Equal(new[] { package }, Directory.GetFiles(_folder));
        await Assert.ThrowsAsync<FileNotFoundException>(() => _service.VerifyCompleteBackupAsync(Path.Combine(_folder, "no-existe.jatbackup")));
    }

    [Fact]
    public async Task Backup_and_restore_require_their_permissions()
    {
        // The clerk user lacks these permissions. The paths do not exist, so getting
        // UnauthorizedAccessException rather than a missing-file error shows the permission check
        // happens first.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => _service.CreateCompleteBackupAsync(_folder, _db.ClerkId));
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => _service.RestoreBackupAsync(Path.Combine(_folder, "x.bak"), _db.ClerkId));
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => _service.RunCompleteRecoveryRehearsalAsync(Path.Combine(_folder, "x.jatbackup"), _db.ClerkId));
    }

    [Fact]
    public async Task Environment_checks_run_without_SQL_Server_and_report_it_missing()
    {
        // Runs with the test database factory and no SQL Server connection, so the data folder
        // check passes while the connection check fails.
        var result = await new EnvironmentDiagnosticService(_db.Factory).RunAsync();

        Assert.Equal("OK", result.Checks.Single(c => c.Check == "Carpeta de datos").Status);
        Assert.Equal("ERROR", result.Checks.Single(c => c.Check == "Conexión SQL Server").Status);
        Assert.False(result.Ready);
        Assert.Equal(Environment.MachineName, result.MachineName);
        Assert.Equal("Sin conexión", result.SqlServer);
    }

    private void Write(string name, int size, DateTime lastWrite)
    {
        var path = Path.Combine(_folder, name);
        // Zero-filled content of the given length, since only the file's size and write time
        // matter to the listing.
        File.WriteAllBytes(path, new byte[size]);
        File.SetLastWriteTime(path, lastWrite);
    }
}
