/*
 * Loads a user's permission codes through their role and caches them per user id for the life of
 * this instance. Each cache miss opens its own DI scope and DbContext, so this service can outlive
 * a scoped context. Entries stay until Invalidate or InvalidateAll removes them;
 * AuthenticationService calls Invalidate after logins, logouts and password changes.
 */
using System.Collections.Concurrent;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using RalteRel.Core.Abstractions;
using RalteRel.Data;

namespace RalteRel.Business.Authentication;

public sealed class PermissionService : IPermissionService
{
    private readonly IServiceScopeFactory _scopeFactory;

    private readonly ConcurrentDictionary<Guid, IReadOnlyList<string>> _cache;

    public PermissionService(IServiceScopeFactory scopeFactory)
    {
        this._scopeFactory = scopeFactory;
        this._cache = new ConcurrentDictionary<Guid, IReadOnlyList<string>>();
    }

    public async Task<IReadOnlyList<string>> GetPermissionsAsync(Guid userId, CancellationToken ct = default)
    {
        // Cached lists are returned without any expiry check.
        if (this._cache.TryGetValue(userId, out var cached))
        {
            return cached;
        }

        using var scope = this._scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<RalteRelDbContext>();

        // Distinct removes codes the role links to more than once. An unknown user id yields an
        // empty list, which is cached like any other result.
        var result = await db.Users
            .Where(u => u.Id == userId)
            .SelectMany(u => u.Role.RolePermissions)
            .Select(rp => rp.Permission.Code)
            .Distinct()
            .ToListAsync(ct);

        // Two concurrent misses for the same user both query the database, and the later write
        // replaces the earlier one.
        this._cache[userId] = result;
        return result;
    }

    public async Task<bool> HasPermissionAsync(Guid userId, string permissionCode, CancellationToken ct = default)
    {
        // A null or empty code is refused before any cache or database access.
        if (string.IsNullOrEmpty(permissionCode))
        {
            return false;
        }

        var perms = await this.GetPermissionsAsync(userId, ct);
        for (var i = 0; i < perms.Count; i++)
        {
            // Compares case-insensitively, the same way CurrentUserService.HasPermission does.
            if (string.Equals(perms[i], permissionCode, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }

    public void Invalidate(Guid userId)
    {
        this._cache.TryRemove(userId, out _);
    }

    public void InvalidateAll()
    {
        this._cache.Clear();
    }
}
