/*
 * A soft-deletable sign-in account with a password hash and salt and a role by RoleId; new users
 * start active, and Role is null until loaded.
 */
namespace RalteRel.Core.Entities.Identity;

public class User : SoftDeletableEntity
{
    public string Username { get; set; } = "";
    public string PasswordHash { get; set; } = "";
    public string PasswordSalt { get; set; } = "";
    public string FullName { get; set; } = "";
    public Guid RoleId { get; set; }
    public Role Role { get; set; } = null!;
    public bool IsActive { get; set; } = true;
    public bool ForceChangePassword { get; set; }
    public DateTime? LastLoginAt { get; set; }
}
