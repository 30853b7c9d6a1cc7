namespace LorveVo.Security;

/// <summary>The answer to a serial check, also returned by LicenseService.Activate.</summary>
public sealed record SerialValidationResult(bool IsValid, string Message, string LicenseType = "", DateTime? ExpiresUtc = null, bool IsTrial = false);

/// <summary>Adapts the maker's serial validator: the only judge of a serial for a machine id.</summary>
public sealed class OfficialSerialValidatorAdapter
{
    public SerialValidationResult Validate(string serial, string machineId)
    {
        var verdict = OfficialSerialValidator.Validate(serial, machineId);
        return new SerialValidationResult(verdict.Accepted, verdict.Message, verdict.LicenseType ?? string.Empty, verdict.ExpiresUtc, verdict.IsTrial);
    }
}
