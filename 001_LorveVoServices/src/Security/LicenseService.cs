using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using LorveVo.Services;
using Microsoft.Win32;

namespace LorveVo.Security;

public enum LicenseStatusKind
{
    NotActivated,
    Active,
    Trial,
    Expired,
    Blocked,
    Invalid
}

public sealed class LicenseEvaluation
{
    public bool IsAllowed { get; init; }
    public LicenseStatusKind Status { get; init; }
    public string MachineId { get; init; } = string.Empty;
    public string Message { get; init; } = string.Empty;
    public string LicenseType { get; init; } = string.Empty;
    public DateTime? ExpiresUtc { get; init; }
    public int TrialDaysRemaining { get; init; }
    public bool RequiresRevalidation { get; init; }
}

/// <summary>
/// Licence of this machine. An activation is stored only after the validator accepts a serial, and
/// every evaluation passes the stored serial through the validator again, so the file alone grants
/// nothing: type, trial and expiry come from the validator's answer.
/// </summary>
public sealed class LicenseService
{
    private readonly OfficialSerialValidatorAdapter _validator;
    /// <summary>
    /// Computed once per service instance and used both to store and to check activations.
    /// </summary>
    private readonly string _machineId = ComputeMachineId();
    /// <summary>
    /// One file per product data directory. The machine id is the same for every user, so every
    /// user shares this activation.
    /// </summary>
    private static readonly string ActivationPath = Path.Combine(ProductionSupportService.ProductDataDirectory, "License", "activation.json");

    public LicenseService(OfficialSerialValidatorAdapter validator)
    {
        _validator = validator;
    }

    public LicenseEvaluation Evaluate()
    {
        // A missing file always denies, before any parsing or validation.
        if (!File.Exists(ActivationPath))
            return Result(LicenseStatusKind.NotActivated, "WELNETIX Solution no está activado en este equipo. Ingrese un serial válido para activarlo.");

        StoredActivation? stored;
        // Unreadable JSON or a file that cannot be accessed counts as a broken activation. Other
        // exceptions propagate.
        try { stored = JsonSerializer.Deserialize<StoredActivation>(File.ReadAllText(ActivationPath)); }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException) { stored = null; }
        if (stored is null || string.IsNullOrWhiteSpace(stored.Serial))
            return Result(LicenseStatusKind.Invalid, "La activación guardada no se puede leer. Active de nuevo WELNETIX Solution.", revalidate: true);
        // An activation file copied from another machine is rejected here, before the validator is
        // called.
        if (!string.Equals(stored.MachineId, _machineId, StringComparison.Ordinal))
            return Result(LicenseStatusKind.Invalid, "La activación guardada pertenece a otro equipo. Active de nuevo WELNETIX Solution en este equipo.", revalidate: true);

        // The stored serial is checked again on every evaluation, so a serial rejected after
        // activation blocks the app.
        var answer = _validator.Validate(stored.Serial, _machineId);
        if (!answer.IsValid)
            return Result(LicenseStatusKind.Blocked, "El serial guardado fue rechazado: " + answer.Message);
        var now = DateTime.UtcNow;
        // An expiry exactly equal to now already counts as expired.
        if (answer.ExpiresUtc is { } expires && expires <= now)
            return Result(LicenseStatusKind.Expired, $"La licencia venció el {expires.ToLocalTime():yyyy-MM-dd}. Ingrese un serial vigente.", answer);
        if (answer.IsTrial)
        {
            // Whole days left, counting a started day as one.
            var days = answer.ExpiresUtc is { } end ? (int)Math.Ceiling((end - now).TotalDays) : 0;
            return Result(LicenseStatusKind.Trial, $"Licencia de prueba: quedan {days} día(s).", answer, allowed: true, trialDays: days);
        }
        // A non-trial answer with no expiry stays Active indefinitely.
        return Result(LicenseStatusKind.Active, "Licencia activa.", answer, allowed: true);
    }

    /// <summary>Stores the activation only when the validator accepts the serial for this machine.</summary>
    public SerialValidationResult Activate(string serial)
    {
        // A null serial is treated like an empty one.
        var clean = (serial ?? string.Empty).Trim();
        if (clean.Length == 0)
            return new SerialValidationResult(false, "Ingrese el serial de activación.");
        var answer = _validator.Validate(clean, _machineId);
        if (!answer.IsValid)
            return answer;
        // Creates the License folder on first use. WriteAllText replaces any earlier activation.
        Directory.CreateDirectory(Path.GetDirectoryName(ActivationPath)!);
        File.WriteAllText(ActivationPath, JsonSerializer.Serialize(new StoredActivation(clean, _machineId, DateTime.UtcNow)));
        // Keeps the validator's type and expiry and replaces only the message.
        return answer with { Message = "Licencia activada correctamente." };
    }

    /// <summary>
    /// The defaults deny access. Only Trial and Active pass allowed: true.
    /// </summary>
    private LicenseEvaluation Result(LicenseStatusKind status, string message, SerialValidationResult? answer = null,
        bool allowed = false, int trialDays = 0, bool revalidate = false) => new()
    {
        IsAllowed = allowed,
        Status = status,
        MachineId = _machineId,
        Message = message,
        LicenseType = answer?.LicenseType ?? string.Empty,
        ExpiresUtc = answer?.ExpiresUtc,
        TrialDaysRemaining = trialDays,
        RequiresRevalidation = revalidate
    };

    /// <summary>
    /// SHA-256 of the machine name and the operating system's installation id (Windows MachineGuid,
    /// /etc/machine-id elsewhere), shown as five groups of four hex digits. The same for every user.
    /// </summary>
    private static string ComputeMachineId()
    {
        string? installationId = null;
        // Failures to read the id leave it null, so the hash then rests on the machine name plus
        // "|".
        try
        {
            if (OperatingSystem.IsWindows())
                installationId = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid", null) as string;
            else if (File.Exists("/etc/machine-id"))
                installationId = File.ReadAllText("/etc/machine-id").Trim();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException) { }
        // The name is upper-cased, so a change only in letter case keeps the same id.
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(Environment.MachineName.ToUpperInvariant() + "|" + installationId));
        // The first 10 hash bytes give 20 hex digits, which split into 5 groups of 4, such as
        // "1A2B-3C4D-5E6F-7A8B-9C0D".
        var hex = Convert.ToHexString(hash, 0, 10);
        return string.Join("-", Enumerable.Range(0, 5).Select(i => hex.Substring(i * 4, 4)));
    }

    private sealed record StoredActivation(string Serial, string MachineId, DateTime ActivatedUtc);
}
