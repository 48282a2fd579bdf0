/*
 * Declares user administration: listing with an optional search, lookup by id, create, update,
 * password reset, toggling active state, and delete.
 */
using RalteRel.Core.Common;
using RalteRel.Core.Entities.Identity;

namespace RalteRel.Business.Users;

public interface IUserManagementService
{
    Task<IReadOnlyList<UserListItem>> GetAllAsync(string? search = null, CancellationToken ct = default);
    /// <summary>
    /// Returns the nullable User entity itself rather than a list item.
    /// </summary>
    Task<User?> GetByIdAsync(Guid id, CancellationToken ct = default);
    /// <summary>
    /// Returns a plain Result, so unlike the other services' creates no new id comes back.
    /// </summary>
    Task<Result> CreateAsync(CreateUserRequest req, CancellationToken ct = default);
    Task<Result> UpdateAsync(UpdateUserRequest req, CancellationToken ct = default);
    Task<Result> ResetPasswordAsync(Guid userId, string newPassword, CancellationToken ct = default);
    Task<Result> ToggleActiveAsync(Guid userId, CancellationToken ct = default);
    Task<Result> DeleteAsync(Guid userId, CancellationToken ct = default);
}
