namespace RalteRel.Core.Abstractions;

/// <summary>Permission codes a user holds through the role, cached per user.</summary>
public interface IPermissionService
{
    Task<IReadOnlyList<string>> GetPermissionsAsync(Guid userId, CancellationToken ct = default);
    Task<bool> HasPermissionAsync(Guid userId, string permissionCode, CancellationToken ct = default);
    void Invalidate(Guid userId);
    void InvalidateAll();
}
