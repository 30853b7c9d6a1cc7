// STAND-IN for the maker's official serial validator, which cannot be had here.
// It has only the shape OfficialSerialValidatorAdapter calls, and it ALWAYS refuses: no serial is
// ever accepted, so no licence can be activated with it.
namespace LorveVo.Security;

public static class OfficialSerialValidator
{
    public static OfficialSerialVerdict Validate(string serial, string machineId) =>
        new(false, "El validador oficial de seriales no está disponible en esta instalación. No se puede aceptar ningún serial.", null, null, false);
}

/// <summary>The validator's answer: accepted or not, and the licence the serial grants.</summary>
public sealed record OfficialSerialVerdict(bool Accepted, string Message, string? LicenseType, DateTime? ExpiresUtc, bool IsTrial);
