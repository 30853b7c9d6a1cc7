/*
 * Checks the SQL Server deployment script against the EF Core model and against the permission
 * codes written in the source. It also checks that DatabaseBootstrapper and
 * ProductionValidationService report failure when the script or the database cannot be reached.
 * The script is only parsed with regular expressions and is never executed. All paths are resolved
 * from TestDb.RepoRoot(), so these tests depend on the repository folder layout.
 */
using System.Text.RegularExpressions;
using LorveVo.Data;
using LorveVo.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;

namespace LorveVo.Tests;

public class DatabaseTests
{
    /// <summary>
    /// Read in the static initializer. If the file is missing, the type initializer throws and
    /// every test in this class fails.
    /// </summary>
    private static readonly string Script = File.ReadAllText(Path.Combine(TestDb.RepoRoot(), "002_LorveVoWPF", "database", "LorveVo_Fase37.sql"));

    [Fact]
    public void Script_creates_every_table_and_column_of_the_model_with_the_same_nullability()
    {
        // Each CREATE TABLE body runs up to a line that starts with ");". Each indented line that
        // begins with a bracketed name maps that name to true when its first NOT NULL or NULL is
        // plain NULL. For example, "    [Code] nvarchar(20) NOT NULL," gives Code → false. A table
        // defined twice would make ToDictionary throw.
        var tables = Regex.Matches(Script, @"CREATE TABLE \[(\w+)\] \((.*?)\n\);", RegexOptions.Singleline)
            .ToDictionary(m => m.Groups[1].Value, m => Regex.Matches(m.Groups[2].Value, @"^\s+\[(\w+)\] .*?(NOT NULL|NULL)", RegexOptions.Multiline)
                .ToDictionary(c => c.Groups[1].Value, c => c.Groups[2].Value == "NULL"));
        using var db = new DbContextFactory("Server=.;Database=LorveVo").Create();
        var model = db.GetService<IDesignTimeModel>().Model;

        var missing = new List<string>();
        // Every missing table, missing column and nullability mismatch is collected first, so a
        // single failure lists all of them.
        foreach (var type in model.GetEntityTypes())
        {
            var table = type.GetTableName()!;
            if (!tables.TryGetValue(table, out var columns))
            {
                missing.Add(table);
                continue;
            }
            foreach (var property in type.GetProperties())
                if (!columns.TryGetValue(property.GetColumnName(), out var nullable) || nullable != property.IsColumnNullable())
                    missing.Add($"{table}.{property.GetColumnName()}");
        }

        Assert.Empty(missing);
        // Every model table has been found by this point, so equal counts mean the script defines
        // no tables beyond the model.
        Assert.Equal(model.GetEntityTypes().Count(), tables.Count);
    }

    [Fact]
    public void Script_seeds_every_permission_code_the_code_checks_the_administrator_role_and_the_schema_version()
    {
        // Collects quoted literals made of uppercase segments joined by dots, such as
        // "BACKUP.RESTORE", from every .cs file under both source trees.
        var codes = new[] { "001_LorveVoServices/src", "002_LorveVoWPF/src" }
            .SelectMany(d => Directory.EnumerateFiles(Path.Combine(TestDb.RepoRoot(), d), "*.cs", SearchOption.AllDirectories))
            .SelectMany(f => Regex.Matches(File.ReadAllText(f), "\"([A-Z][A-Z_]*(?:\\.[A-Z][A-Z_]*)+)\"").Select(m => m.Groups[1].Value))
            .Distinct().ToList();

        // Guards against an empty scan, which would let the next assertion pass without checking
        // anything.
        Assert.Contains("BACKUP.RESTORE", codes);
        // Each code must appear in the script as the first value of an N'...' pair.
        Assert.DoesNotContain(codes, c => !Script.Contains($"(N'{c}', N'"));
        Assert.Contains("WHERE [Name] = N'Administrador'", Script);
        Assert.Contains("(N'System.SchemaVersion', N'37.1')", Script);
    }

    [Fact]
    public async Task Bootstrapper_reports_a_missing_script_or_database_name_as_a_failure()
    {
        var missingScript = await new DatabaseBootstrapper("Server=.;Database=LorveVo").EnsureReadyAsync(Path.Combine(Path.GetTempPath(), "no-existe.sql"), CancellationToken.None);
        // This connection string names no database, and the error is expected to mention
        // "Database".
        var noDatabase = await new DatabaseBootstrapper("Server=.").EnsureReadyAsync("LorveVo_Fase37.sql", CancellationToken.None);

        Assert.False(missingScript.Success);
        // The database name is still taken from the connection string even though the script is
        // missing.
        Assert.Equal("LorveVo", missingScript.DatabaseName);
        Assert.Contains("script", missingScript.Error);
        Assert.False(noDatabase.Success);
        Assert.Contains("Database", noDatabase.Error);
    }

    [Fact]
    public async Task Go_live_validation_without_a_database_ends_at_one_blocking_error()
    {
        // A read-only SQLite file in a directory that does not exist cannot be opened, so the
        // connection check cannot succeed.
        var unreachable = new DbContextOptionsBuilder<LorveVoDbContext>().UseSqlite("Data Source=/nonexistent/lorvevo.db;Mode=ReadOnly").Options;

        var report = await new ProductionValidationService(new DbContextFactory(unreachable)).RunAsync();

        // Only the connection item is expected, so the run stops after that blocking failure and
        // no other check is reported.
        var item = Assert.Single(report.Items);
        Assert.Equal(("Conexión SQL Server", "ERROR", true), (item.Check, item.Status, item.IsBlocking));
        Assert.False(report.ReadyForProduction);
    }
}
