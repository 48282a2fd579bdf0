/*
 * Turns a password into a Base64 hash and salt pair, and checks a password against such a pair.
 * Hash draws a new random salt on each call, and Verify rederives the hash with the stored salt.
 * Both go through Derive, so they share the iteration count and algorithm.
 */
using System.Security.Cryptography;
using System.Text;
using RalteRel.Core.Abstractions;

namespace RalteRel.Business.Identity;

/// <summary>
/// Stores passwords with PBKDF2-SHA256 at 200,000 iterations, a fresh random
/// salt per password and a 16 byte salt / 32 byte hash layout.
/// </summary>
public sealed class PasswordHasher : IPasswordHasher
{
    private static readonly HashAlgorithmName Algorithm = HashAlgorithmName.SHA256;

    private const int SaltSize = 16;
    private const int HashSize = 32;
    private const int Iterations = 200_000;

    public (string Hash, string Salt) Hash(string password)
    {
        ArgumentException.ThrowIfNullOrEmpty(password);

        var salt = RandomNumberGenerator.GetBytes(SaltSize);
        var hash = Derive(password, salt);
        return (Convert.ToBase64String(hash), Convert.ToBase64String(salt));
    }

    public bool Verify(string password, string hash, string salt)
    {
        // Null or empty inputs give false instead of throwing, unlike Hash.
        if (string.IsNullOrEmpty(password) || string.IsNullOrEmpty(hash) || string.IsNullOrEmpty(salt))
        {
            return false;
        }

        try
        {
            var saltBytes = Convert.FromBase64String(salt);
            var stored = Convert.FromBase64String(hash);
            // Deriving at the stored hash's length lets a stored hash of another size still be
            // compared.
            var computed = Derive(password, saltBytes, stored.Length);
            return CryptographicOperations.FixedTimeEquals(stored, computed);
        }
        catch (FormatException)
        {
            // Malformed Base64 in either stored value counts as a failed match.
            return false;
        }
    }

    /// <summary>
    /// Changing Iterations or Algorithm makes every existing stored hash fail Verify, because
    /// neither value is stored with the hash.
    /// </summary>
    private static byte[] Derive(string password, byte[] salt, int hashSize = HashSize)
    {
        return Rfc2898DeriveBytes.Pbkdf2(
            Encoding.UTF8.GetBytes(password),
            salt,
            Iterations,
            Algorithm,
            hashSize);
    }
}
