/*
 * Outcomes are built only through the factories, since setters are private: Ok sets Success, User
 * and MustChangePassword; both Fail overloads leave Success false, User null and fill Errors.
 */
using RalteRel.Core.Entities.Identity;

namespace RalteRel.Core.Abstractions;

/// <summary>The outcome of a sign-in or password change.</summary>
public sealed class AuthResult
{
    public bool Success { get; private init; }
    public IReadOnlyList<string> Errors { get; private init; } = [];
    public bool MustChangePassword { get; private init; }
    public User? User { get; private init; }

    public static AuthResult Ok(User user, bool mustChangePassword)
        => new() { Success = true, User = user, MustChangePassword = mustChangePassword };

    public static AuthResult Fail(string error) => Fail([error]);

    public static AuthResult Fail(IReadOnlyList<string> errors) => new() { Errors = errors };
}
