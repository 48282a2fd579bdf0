/*
 * Sign-in, sign-out and password operations; all but LogoutAsync report through AuthResult, and
 * ResetPasswordAsync, unlike ChangePasswordAsync, takes no current password.
 */
namespace RalteRel.Core.Abstractions;

public interface IAuthenticationService
{
    Task<AuthResult> LoginAsync(string username, string password, CancellationToken ct = default);
    Task LogoutAsync(Guid userId, CancellationToken ct = default);
    Task<AuthResult> ChangePasswordAsync(Guid userId, string currentPassword, string newPassword, CancellationToken ct = default);
    Task<AuthResult> ResetPasswordAsync(Guid userId, string newPassword, CancellationToken ct = default);
}
