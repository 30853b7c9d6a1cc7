using System.Security.Cryptography;

namespace LorveVo.Security;

/// <summary>Salted PBKDF2 (SHA-256) password hashes, stored as Base64 with their iteration count.</summary>
public sealed class PasswordHasher
{
    private const int DefaultIterations = 210_000;
    private const int SaltBytes = 16;
    private const int HashBytes = 32;

    public (string Hash, string Salt, int Iterations) Hash(string password)
    {
        // A fresh random salt per call, so equal passwords get different hashes.
        var salt = RandomNumberGenerator.GetBytes(SaltBytes);
        var hash = Rfc2898DeriveBytes.Pbkdf2(password, salt, DefaultIterations, HashAlgorithmName.SHA256, HashBytes);
        return (Convert.ToBase64String(hash), Convert.ToBase64String(salt), DefaultIterations);
    }

    public bool Verify(string password, string passwordHash, string passwordSalt, int iterations)
    {
        // Malformed or missing stored values fail verification instead of throwing.
        if (iterations <= 0 || string.IsNullOrEmpty(passwordHash) || string.IsNullOrEmpty(passwordSalt))
            return false;
        try
        {
            var expected = Convert.FromBase64String(passwordHash);
            // Uses the stored iteration count and hash length, so hashes made with other settings
            // still verify.
            var actual = Rfc2898DeriveBytes.Pbkdf2(password, Convert.FromBase64String(passwordSalt), iterations, HashAlgorithmName.SHA256, expected.Length);
            // Constant-time comparison, so timing does not reveal how many bytes matched.
            return CryptographicOperations.FixedTimeEquals(actual, expected);
        }
        catch (FormatException)
        {
            return false;
        }
    }
}
