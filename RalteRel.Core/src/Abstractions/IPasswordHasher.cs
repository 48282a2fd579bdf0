/*
 * Hash yields a hash and salt, which Verify needs back together.
 */
namespace RalteRel.Core.Abstractions;

public interface IPasswordHasher
{
    (string Hash, string Salt) Hash(string password);
    bool Verify(string password, string hash, string salt);
}
