/*
 * Scores a password into a strength band for display and, separately, decides whether it meets the
 * policy; Evaluate treats null as empty, which scores Weak and is invalid.
 */
namespace LorveVo.Security;

public enum PasswordStrength
{
    Weak,
    Medium,
    Strong,
    VeryStrong
}

public sealed record PasswordEvaluation(PasswordStrength Strength, bool IsValid, string Message);

/// <summary>
/// A valid password has at least 10 characters with upper and lower case letters, digits and
/// symbols. Strength scores length (8, 12, 16) and each kind of character present.
/// </summary>
public static class PasswordPolicy
{
    private const int MinimumLength = 10;

    public static PasswordEvaluation Evaluate(string? password)
    {
        var value = password ?? string.Empty;
        var lower = value.Any(char.IsLower);
        var upper = value.Any(char.IsUpper);
        var digit = value.Any(char.IsDigit);
        // Whitespace is excluded, so a space does not count as a symbol.
        var symbol = value.Any(c => !char.IsLetterOrDigit(c) && !char.IsWhiteSpace(c));
        // There are seven checks, one point each; for example "Abcdefgh1!" has 10 characters, so
        // only the first length check passes, plus all four kinds, scoring 5, which is Medium.
        var score = new[] { value.Length >= 8, value.Length >= 12, value.Length >= 16, lower, upper, digit, symbol }.Count(x => x);
        var strength = score switch
        {
            <= 3 => PasswordStrength.Weak,
            <= 5 => PasswordStrength.Medium,
            6 => PasswordStrength.Strong,
            _ => PasswordStrength.VeryStrong
        };
        // Validity ignores the score, so that Medium password still passes, while a long password
        // without a symbol can score Strong yet fail.
        var valid = value.Length >= MinimumLength && lower && upper && digit && symbol;
        return new PasswordEvaluation(strength, valid, valid
            ? "Contraseña válida."
            : $"La contraseña debe tener al menos {MinimumLength} caracteres e incluir mayúsculas, minúsculas, números y símbolos.");
    }
}
