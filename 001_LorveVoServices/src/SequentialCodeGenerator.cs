/*
 * Returns the next prefix-dash-number code: the highest number found after the prefix in existing
 * codes, plus one, zero-padded.
 */
using System.Globalization;

namespace LorveVo.Services;

internal static class SequentialCodeGenerator
{
    public static string Next(string prefix, IEnumerable<string> existing, int digits = 6)
    {
        var max = 0;
        var expectedPrefix = prefix + "-";
        foreach (var code in existing)
        {
            if (string.IsNullOrWhiteSpace(code) || !code.StartsWith(expectedPrefix, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // NumberStyles.None rejects signs, spaces and separators, so codes with such suffixes
            // are ignored.
            if (int.TryParse(code[expectedPrefix.Length..], NumberStyles.None, CultureInfo.InvariantCulture, out var value) && value > max)
            {
                max = value;
            }
        }

        // With digits 6 and max 41 this gives "X-000042"; no matching codes give "X-000001".
        return prefix + "-" + (max + 1).ToString("D" + digits.ToString(), CultureInfo.InvariantCulture);
    }
}
