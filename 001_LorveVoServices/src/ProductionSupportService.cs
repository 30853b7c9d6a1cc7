/*
 * Writes timestamped log lines to per-day files under the user's local application data folder,
 * trims that folder by age and then by total size, and packs diagnostics into a zip for support.
 * Initialize should run first: it creates the log folder and applies retention. Every later write
 * goes through Append, which serializes file access with one static lock and swallows any failure,
 * so logging never throws to callers. CreateSupportBundleAsync fills a temporary folder with a
 * system summary, a configuration summary, recent logs from a per-user and a machine-wide folder
 * and an optional release manifest, zips it and then removes the folder. The two report types hold
 * validation results and tally them by their status text.
 */
using Microsoft.Data.SqlClient;
using System.IO.Compression;
using System.Reflection;
using System.Text.Json;

namespace LorveVo.Services;

public sealed class ProductionSupportService
{
    private const int RetentionDays = 30;
    /// <summary>
    /// Cap of 50 MiB on the *.log files in the log folder, enforced by ApplyRetention after the
    /// age-based pass.
    /// </summary>
    private const long MaxLogDirectoryBytes = 50L * 1024 * 1024;
    /// <summary>
    /// Applies per CopyRecentLogs call, so one bundle can carry up to 40 MiB of logs across its two
    /// source folders.
    /// </summary>
    private const long MaxBundleLogBytes = 20L * 1024 * 1024;
    /// <summary>
    /// Static, so it is shared by every instance in the process; it does not coordinate writers in
    /// other processes.
    /// </summary>
    private static readonly object LogGate = new();

    public static string ProductDataDirectory => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WELNETIX BIOS", "WELNETIX Solution");
    public static string LogsDirectory => Path.Combine(ProductDataDirectory, "Logs");
    /// <summary>
    /// The name is built from the local date on each access, so writes after midnight go to a new
    /// file.
    /// </summary>
    public static string CurrentApplicationLogPath => Path.Combine(LogsDirectory, $"application-{DateTime.Now:yyyy-MM-dd}.log");
    public static string CurrentCrashLogPath => Path.Combine(LogsDirectory, $"crash-{DateTime.Now:yyyy-MM-dd}.log");

    public void Initialize()
    {
        // Any failure here is swallowed, so startup continues even if the folder cannot be created
        // or trimmed.
        try
        {
            Directory.CreateDirectory(LogsDirectory);
            ApplyRetention();
            WriteInfo("ProductionSupport", "Subsistema de observabilidad y soporte inicializado.");
        }
        catch { }
    }

    public void WriteInfo(string area, string message) => Append(CurrentApplicationLogPath, "INFO", area, message);
    public void WriteWarning(string area, string message) => Append(CurrentApplicationLogPath, "WARN", area, message);

    /// <summary>
    /// The application log gets only the innermost exception's message on one line, while the crash
    /// log gets the full ToString with stack traces and inner exceptions.
    /// </summary>
    public void WriteError(string area, Exception exception)
    {
        var detail = exception.ToString();
        Append(CurrentApplicationLogPath, "ERROR", area, exception.GetBaseException().Message);
        Append(CurrentCrashLogPath, "ERROR", area, detail);
    }

    public async Task<string> CreateSupportBundleAsync(string destinationPath, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(destinationPath)) throw new ArgumentException("Debe indicar la ruta del paquete de soporte.", nameof(destinationPath));
        // For example, "bundle" becomes "bundle.zip", while "bundle.ZIP" is left unchanged.
        if (!destinationPath.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)) destinationPath += ".zip";
        var parent = Path.GetDirectoryName(destinationPath);
        // A bare file name has an empty parent, so no folder is created and the path resolves
        // against the working directory.
        if (!string.IsNullOrWhiteSpace(parent)) Directory.CreateDirectory(parent);

        // A new GUID per call keeps concurrent bundle builds from sharing a work folder.
        var work = Path.Combine(Path.GetTempPath(), "LorveVo_Support_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(work);
        try
        {
            // Cancellation is checked here, inside each log copy loop and when Task.Run starts;
            // once zipping is under way it runs to completion.
            cancellationToken.ThrowIfCancellationRequested();
            WriteSupportInfo(Path.Combine(work, "support-info.txt"));
            WriteConfigurationSummary(Path.Combine(work, "configuration-summary.txt"));

            var logs = Path.Combine(work, "logs");
            Directory.CreateDirectory(logs);
            CopyRecentLogs(LogsDirectory, Path.Combine(logs, "usuario"), cancellationToken);
            CopyRecentLogs(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "WELNETIX BIOS", "WELNETIX Solution", "Logs"), Path.Combine(logs, "sistema"), cancellationToken);

            var manifest = Path.Combine(AppContext.BaseDirectory, "release-manifest.json");
            if (File.Exists(manifest)) File.Copy(manifest, Path.Combine(work, "release-manifest.json"), true);

            // CreateFromDirectory throws if the destination already exists, so any earlier file is
            // removed first.
            if (File.Exists(destinationPath)) File.Delete(destinationPath);
            // With includeBaseDirectory set to false, the work folder's contents sit at the root
            // of the archive.
            await Task.Run(() => ZipFile.CreateFromDirectory(work, destinationPath, CompressionLevel.Optimal, false), cancellationToken);
            WriteInfo("SupportBundle", "Paquete de soporte generado: " + destinationPath);
            return destinationPath;
        }
        finally
        {
            // Runs on success, failure and cancellation alike; errors while deleting the temporary
            // folder are ignored.
            try { if (Directory.Exists(work)) Directory.Delete(work, true); } catch { }
        }
    }

    private static void WriteSupportInfo(string path)
    {
        // Prefers the informational version, falls back to the assembly version, and writes
        // placeholder text if there is no entry assembly.
        var version = System.Reflection.Assembly.GetEntryAssembly()?.GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()?.InformationalVersion
                      ?? System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "No disponible";
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("WELNETIX Solution - Paquete de soporte de producción");
        sb.AppendLine($"Generado UTC: {DateTime.UtcNow:O}");
        sb.AppendLine($"Versión: {version}");
        sb.AppendLine($"Equipo: {Environment.MachineName}");
        sb.AppendLine($"Usuario Windows: {Environment.UserName}");
        sb.AppendLine($"Sistema operativo: {System.Runtime.InteropServices.RuntimeInformation.OSDescription}");
        sb.AppendLine($"Runtime: {System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription}");
        sb.AppendLine($"Arquitectura proceso: {System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture}");
        sb.AppendLine($"Directorio aplicación: {AppContext.BaseDirectory}");
        sb.AppendLine($"Directorio logs: {LogsDirectory}");
        var settings = Path.Combine(AppContext.BaseDirectory, "appsettings.json");
        sb.AppendLine($"Configuración presente: {File.Exists(settings)}");
        sb.AppendLine("NOTA: el paquete no incluye contraseñas, seriales de licencia ni la cadena de conexión completa.");
        File.WriteAllText(path, sb.ToString(), System.Text.Encoding.UTF8);
    }

    private static void WriteConfigurationSummary(string path)
    {
        var settings = Path.Combine(AppContext.BaseDirectory, "appsettings.json");
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("Resumen seguro de configuración");
        sb.AppendLine($"Archivo: {settings}");
        sb.AppendLine($"Existe: {File.Exists(settings)}");
        if (File.Exists(settings))
        {
            try
            {
                // A root that is not an object, a non-string value or malformed JSON throws here
                // or below, and the catch writes the base message into the summary instead.
                using var doc = JsonDocument.Parse(File.ReadAllText(settings));
                // Only the LorveVo connection string is parsed. Server, catalog and security flags
                // are written, while user and password values are left out of the summary.
                if (doc.RootElement.TryGetProperty("ConnectionStrings", out var cs) && cs.TryGetProperty("LorveVo", out var cn) && !string.IsNullOrWhiteSpace(cn.GetString()))
                {
                    // A malformed connection string makes the builder throw, which lands in the
                    // catch below.
                    var b = new SqlConnectionStringBuilder(cn.GetString());
                    sb.AppendLine($"SQL Server: {b.DataSource}");
                    sb.AppendLine($"Base de datos: {b.InitialCatalog}");
                    sb.AppendLine($"Seguridad integrada: {b.IntegratedSecurity}");
                    sb.AppendLine($"Encrypt: {b.Encrypt}");
                    sb.AppendLine($"TrustServerCertificate: {b.TrustServerCertificate}");
                    sb.AppendLine("Credenciales: REDACTADAS");
                }
            }
            catch (Exception ex) { sb.AppendLine($"No fue posible leer el resumen: {ex.GetBaseException().Message}"); }
        }
        File.WriteAllText(path, sb.ToString(), System.Text.Encoding.UTF8);
    }

    private static void CopyRecentLogs(string source, string target, CancellationToken cancellationToken)
    {
        if (!Directory.Exists(source)) return;
        Directory.CreateDirectory(target);
        // Only files written in the last 14 days are copied, a shorter window than the 30-day
        // retention.
        var cutoff = DateTime.UtcNow.AddDays(-14);
        long total = 0;
        // Takes every file in the top folder, not just *.log, newest first, so the size cap keeps
        // the most recent logs.
        foreach (var file in new DirectoryInfo(source).EnumerateFiles("*", SearchOption.TopDirectoryOnly).Where(x => x.LastWriteTimeUtc >= cutoff).OrderByDescending(x => x.LastWriteTimeUtc))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // It skips rather than stops, so smaller older files can still fit. With files of 15,
            // 8 and 3 MiB, newest first, 15 is copied, 8 is skipped because 23 exceeds 20, and 3
            // is copied for 18.
            if (total + file.Length > MaxBundleLogBytes) continue;
            File.Copy(file.FullName, Path.Combine(target, file.Name), true);
            total += file.Length;
        }
    }

    private static void ApplyRetention()
    {
        if (!Directory.Exists(LogsDirectory)) return;
        var cutoff = DateTime.UtcNow.AddDays(-RetentionDays);
        foreach (var file in new DirectoryInfo(LogsDirectory).EnumerateFiles("*.log"))
        {
            // Per-file errors, such as a file still in use, are ignored so that one locked file
            // does not stop the pass.
            try { if (file.LastWriteTimeUtc < cutoff) file.Delete(); } catch { }
        }

        // Re-enumerated after the age pass so deleted files are not counted. Reverse walks oldest
        // first, deleting until the total is within the cap. A failed delete leaves the total
        // unchanged and moves on to the next file.
        var files = new DirectoryInfo(LogsDirectory).EnumerateFiles("*.log").OrderByDescending(x => x.LastWriteTimeUtc).ToArray();
        var total = files.Sum(x => x.Length);
        foreach (var file in files.Reverse())
        {
            if (total <= MaxLogDirectoryBytes) break;
            try { var length = file.Length; file.Delete(); total -= length; } catch { }
        }
    }

    private static void Append(string path, string level, string area, string message)
    {
        try
        {
            lock (LogGate)
            {
                // Recreated on each write in case the folder was removed after Initialize.
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                // The level is padded to five characters, so "INFO" and "WARN" line up with
                // "ERROR".
                var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} | {level,-5} | {area} | {message}{Environment.NewLine}";
                File.AppendAllText(path, line, System.Text.Encoding.UTF8);
            }
        }
        catch { }
    }
}

/// <summary>
/// One check result. The report matches Status by exact text, so only "OK", "ADVERTENCIA" and
/// "ERROR" are counted.
/// </summary>
public sealed class ProductionValidationItem
{
    public string Area { get; init; } = string.Empty;
    public string Check { get; init; } = string.Empty;
    public string Status { get; init; } = "OK";
    public string Detail { get; init; } = string.Empty;
    public bool IsBlocking { get; init; }
}

public sealed class ProductionValidationReport
{
    public DateTime GeneratedAtLocal { get; init; } = DateTime.Now;
    public List<ProductionValidationItem> Items { get; init; } = new();
    /// <summary>
    /// A status outside the three known strings falls into none of the counts.
    /// </summary>
    public int OkCount => Items.Count(x => x.Status == "OK");
    public int WarningCount => Items.Count(x => x.Status == "ADVERTENCIA");
    public int ErrorCount => Items.Count(x => x.Status == "ERROR");
    /// <summary>
    /// Only blocking items must be "OK", so non-blocking warnings or errors never block. An empty
    /// list counts as ready because All is true on no items.
    /// </summary>
    public bool ReadyForProduction => Items.All(x => !x.IsBlocking || x.Status == "OK");
    public string OverallStatus => ReadyForProduction ? "LISTO PARA PRODUCCIÓN" : "REQUIERE CORRECCIÓN";
}
