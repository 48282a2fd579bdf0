/*
 * Holds the signed-in user's identity and permission list for the process. SessionService fills it
 * through SetSession and empties it through ClearSession. Each property read and both writers take
 * the same lock, so no single read sees a half-written session.
 */
using RalteRel.Core.Abstractions;

namespace RalteRel.Business.Authentication;

public sealed class CurrentUserService : ICurrentUser
{
    private readonly object _gate = new();

    private Guid? _userId;
    private string? _username;
    private string? _fullName;
    private Guid? _roleId;
    private string? _roleName;
    /// <summary>
    /// Starts as, and resets to, an empty array instead of null, so Permissions and HasPermission
    /// work when no one is signed in.
    /// </summary>
    private IReadOnlyList<string> _permissions = Array.Empty<string>();

    public Guid? UserId        { get { lock (_gate) return _userId; } }
    public string? Username    { get { lock (_gate) return _username; } }
    public bool IsAuthenticated
    {
        // Authentication is judged only by whether a user id is set.
        get { lock (_gate) return _userId is not null; }
    }
    public string? FullName    { get { lock (_gate) return _fullName; } }
    public Guid? RoleId        { get { lock (_gate) return _roleId; } }
    public string? RoleName    { get { lock (_gate) return _roleName; } }

    public IReadOnlyList<string> Permissions
    {
        // Returns the stored list object itself, because SetSession keeps the caller's list as
        // given.
        get { lock (_gate) return _permissions; }
    }

    /// <summary>
    /// Scans the list linearly, comparing case-insensitively, so "users.view" matches "USERS.VIEW".
    /// Returns false when nothing matches, including when there is no session.
    /// </summary>
    public bool HasPermission(string code)
    {
        lock (_gate)
        {
            var perms = _permissions;
            for (var i = 0; i < perms.Count; i++)
            {
                if (string.Equals(perms[i], code, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }
    }

    public void SetSession(
        Guid userId,
        string username,
        string fullName,
        Guid roleId,
        string? roleName,
        IReadOnlyList<string> permissions)
    {
        // Only permissions is null-checked; the other arguments are stored as given.
        ArgumentNullException.ThrowIfNull(permissions);
        lock (_gate)
        {
            _userId = userId;
            _username = username;
            _fullName = fullName;
            _roleId = roleId;
            _roleName = roleName;
            _permissions = permissions;
        }
    }

    public void ClearSession()
    {
        lock (_gate)
        {
            _userId = null;
            _username = null;
            _fullName = null;
            _roleId = null;
            _roleName = null;
            _permissions = Array.Empty<string>();
        }
    }
}
