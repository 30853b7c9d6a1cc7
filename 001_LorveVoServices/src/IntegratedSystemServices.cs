/*
 * Defines result objects whose properties are set only through object initializers. They describe
 * a database check, a completed backup, a backup's verification details, a recovery rehearsal and
 * a listing of backup files. Every string property defaults to empty rather than null. A
 * BackupOperationResult can carry a BackupVerificationResult next to its own Verified flag and
 * hash.
 */
using System.Data.Common;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using LorveVo.Data;
using LorveVo.Security;
using LorveVo.Shared;
using Microsoft.EntityFrameworkCore;

namespace LorveVo.Services;

public sealed class DatabaseDiagnosticResult
{
    public string ServerName { get; init; } = "";
    public string DatabaseName { get; init; } = "";
    public string SqlServerVersion { get; init; } = "";
    public string DatabaseState { get; init; } = "";
    public string RecoveryModel { get; init; } = "";
    public int CompatibilityLevel { get; init; }
    public int UserTableCount { get; init; }
    public decimal DatabaseSizeMb { get; init; }
    public bool CanConnect { get; init; }
    public bool IntegrityCheckPassed { get; init; }
    public string IntegrityMessage { get; init; } = "";
    /// <summary>
    /// Defaults to the UTC time at which the object is created, unless the initializer sets it.
    /// </summary>
    public DateTime CheckedAtUtc { get; init; } = DateTime.UtcNow;
}

public sealed class BackupOperationResult
{
    public string FilePath { get; init; } = "";
    public string DatabaseName { get; init; } = "";
    public long FileSizeBytes { get; init; }
    public string Sha256 { get; init; } = "";
    /// <summary>
    /// Has no default, unlike CheckedAtUtc, so it stays DateTime.MinValue if the initializer leaves
    /// it out.
    /// </summary>
    public DateTime CompletedAtUtc { get; init; }
    public bool Verified { get; init; }
    /// <summary>
    /// Nullable, so a result built without verification details holds null here.
    /// </summary>
    public BackupVerificationResult? Verification { get; init; }
}

public sealed class BackupVerificationResult
{
    public string FilePath { get; init; } = "";
    public string DatabaseName { get; init; } = "";
    public string BackupType { get; init; } = "";
    public string ServerName { get; init; } = "";
    public string SoftwareVersion { get; init; } = "";
    /// <summary>
    /// Nullable dates stay null when not supplied, instead of falling back to DateTime.MinValue.
    /// </summary>
    public DateTime? BackupStartDate { get; init; }
    public DateTime? BackupFinishDate { get; init; }
    public string Sha256 { get; init; } = "";
    public long BackupSizeBytes { get; init; }
    public bool Verified { get; init; }
}

public sealed class RecoveryRehearsalResult
{
    public string SourceBackupPath { get; init; } = "";
    public string TemporaryDatabaseName { get; init; } = "";
    public string SourceSchemaVersion { get; init; } = "";
    public string FinalSchemaVersion { get; init; } = "";
    public bool MigrationApplied { get; init; }
    public bool IntegrityCheckPassed { get; init; }
    public int PreservedCoreTables { get; init; }
    public long PreservedCoreRows { get; init; }
    public DateTime CompletedAtUtc { get; init; }
    public string Summary { get; init; } = "";
}

public sealed class BackupFileInfo
{
    public string FileName { get; init; } = "";
    public string FullPath { get; init; } = "";
    public long SizeBytes { get; init; }
    public DateTime LastWriteTime { get; init; }
    /// <summary>
    /// Sizes of zero or less give "0 B". Anything under 1 MiB, even under 1 KiB, is shown in KB, so
    /// 512 gives "0.5 KB" and 1536 gives "1.5 KB". Larger values use two decimals in MB or GB, in
    /// the current culture's number format.
    /// </summary>
    public string SizeText => SizeBytes <= 0 ? "0 B" :
        SizeBytes < 1024L * 1024L ? $"{SizeBytes / 1024d:N1} KB" :
        SizeBytes < 1024L * 1024L * 1024L ? $"{SizeBytes / 1024d / 1024d:N2} MB" :
        $"{SizeBytes / 1024d / 1024d / 1024d:N2} GB";
}
