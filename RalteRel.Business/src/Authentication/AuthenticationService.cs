/*
 * Signs users in and out and changes or resets their passwords. It works through the database, a
 * password hasher, the permission cache, the session service and a per-username failure tracker. A
 * login runs in order: input checks, the lockout check, a user lookup that skips query filters, an
 * active-account check and password verification. Only after all of these does it stamp the last
 * login time, reload permissions, start the session and clear the failure count. Password changes
 * and admin resets both check the length first, store a new hash and salt, and drop the user's
 * cached permissions.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using RalteRel.Core.Abstractions;
using RalteRel.Core.Entities.Identity;
using RalteRel.Data;

namespace RalteRel.Business.Authentication;

public sealed class AuthenticationService : IAuthenticationService
{
    private readonly RalteRelDbContext _db;
    private readonly IPasswordHasher _passwordHasher;
    private readonly IPermissionService _permissions;
    private readonly ISessionService _session;
    /// <summary>
    /// Holds failure counts and lockouts keyed by the trimmed username, shared across all login
    /// calls made through this service.
    /// </summary>
    private readonly LoginAttemptTracker _loginAttempts;
    private readonly IClock _clock;
    private readonly ILogger<AuthenticationService> _logger;

    private const int MinPasswordLength = 8;
    /// <summary>
    /// Blank input, unknown usernames and wrong passwords all return this same message, so the
    /// reply does not reveal which part was wrong.
    /// </summary>
    private const string GenericLoginError = "اسم المستخدم أو كلمة المرور غير صحيحة.";
    private const string AccountSuspendedError = "هذا الحساب موقوف. تواصل مع المدير.";

    public AuthenticationService(
        RalteRelDbContext db,
        IPasswordHasher passwordHasher,
        IPermissionService permissions,
        ISessionService session,
        LoginAttemptTracker loginAttempts,
        IClock clock,
        ILogger<AuthenticationService> logger)
    {
        this._db = db;
        this._passwordHasher = passwordHasher;
        this._permissions = permissions;
        this._session = session;
        this._loginAttempts = loginAttempts;
        this._clock = clock;
        this._logger = logger;
    }

    public async Task<AuthResult> LoginAsync(
        string username,
        string password,
        CancellationToken ct = default)
    {
        // Blank usernames and empty passwords fail before the lockout check and the database, and
        // they add no failure. A password made only of spaces is still passed on to verification.
        if (string.IsNullOrWhiteSpace(username) || string.IsNullOrEmpty(password))
        {
            return AuthResult.Fail(GenericLoginError);
        }

        // The trimmed name is the key for both the lookup and the tracker, so " alice " and
        // "alice" share one failure count.
        var trimmed = username.Trim();

        var lockoutRemaining = this._loginAttempts.GetLockoutRemaining(trimmed);
        if (lockoutRemaining is not null)
        {
            // Rounds the remaining time up to whole minutes, with a minimum of one. For example, 4
            // min 10 s reports 5, and 20 s reports 1.
            var minutes = Math.Max(1, (int)Math.Ceiling(lockoutRemaining.Value.TotalMinutes));
            this._logger.LogWarning("Login blocked: {Username} is locked for {Minutes} more minute(s).", trimmed, minutes);
            return AuthResult.Fail($"محاولات كثيرة فاشلة. جرب بعد {minutes} دقيقة.");
        }

        // IgnoreQueryFilters lets deleted or inactive users be found here, so they get the
        // suspended message below instead of the generic one. Role is loaded so the session and
        // the log can show the role name.
        var user = await this._db.Users
            .IgnoreQueryFilters()
            .Include(u => u.Role)
            .FirstOrDefaultAsync(u => u.Username == trimmed, ct);

        if (user is null)
        {
            // Unknown usernames also count toward lockout, the same as wrong passwords.
            this._loginAttempts.RegisterFailure(trimmed);
            this._logger.LogWarning("Login failed: unknown username {Username}.", trimmed);
            return AuthResult.Fail(GenericLoginError);
        }

        // Suspended accounts return before the password is checked and add no failure.
        if (user.IsDeleted || !user.IsActive)
        {
            this._logger.LogWarning("Login blocked: {Username} is inactive or deleted.", trimmed);
            return AuthResult.Fail(AccountSuspendedError);
        }

        if (!this._passwordHasher.Verify(password, user.PasswordHash, user.PasswordSalt))
        {
            this._loginAttempts.RegisterFailure(trimmed);
            this._logger.LogWarning("Login failed: bad password for {Username}.", trimmed);
            return AuthResult.Fail(GenericLoginError);
        }

        // The last login time is saved before the session starts. If saving throws, no session is
        // started and the failure count is kept.
        user.LastLoginAt = this._clock.UtcNow;
        await this._db.SaveChangesAsync(ct);

        // Dropping the cached entry first makes GetPermissionsAsync reload the role's permissions
        // from the database, so role changes made since the last fetch apply to this login.
        this._permissions.Invalidate(user.Id);
        var perms = await this._permissions.GetPermissionsAsync(user.Id, ct);
        await this._session.StartSessionAsync(user, perms, ct);
        // The failure count is cleared only after a full, successful login.
        this._loginAttempts.Clear(trimmed);

        this._logger.LogInformation(
            "User {Username} logged in (role={Role}, perms={Count}, mustChangePassword={MustChange}).",
            user.Username, user.Role?.NameEn, perms.Count, user.ForceChangePassword);

        // The flag tells the caller the user must change their password. ResetPasswordAsync sets
        // it and ChangePasswordAsync clears it.
        return AuthResult.Ok(user, user.ForceChangePassword);
    }

    public async Task LogoutAsync(Guid userId, CancellationToken ct = default)
    {
        await this._session.EndSessionAsync(ct);
        this._permissions.Invalidate(userId);
        this._logger.LogInformation("User {UserId} logged out.", userId);
    }

    public async Task<AuthResult> ChangePasswordAsync(
        Guid userId,
        string currentPassword,
        string newPassword,
        CancellationToken ct = default)
    {
        // Length rules run before any database access, so an invalid new password never loads the
        // user.
        var validation = ValidateNewPassword(newPassword);
        if (validation.Count > 0)
        {
            return AuthResult.Fail(validation);
        }

        // Unlike login, this query keeps any query filters the context defines, so users those
        // filters exclude are reported as not found.
        var user = await this._db.Users.FirstOrDefaultAsync(u => u.Id == userId, ct);
        if (user is null)
        {
            return AuthResult.Fail("المستخدم غير موجود.");
        }

        if (!this._passwordHasher.Verify(currentPassword, user.PasswordHash, user.PasswordSalt))
        {
            return AuthResult.Fail("كلمة المرور الحالية غير صحيحة.");
        }

        // Checking the new password against the stored hash rejects reusing the current password
        // before any new hash is computed.
        if (this._passwordHasher.Verify(newPassword, user.PasswordHash, user.PasswordSalt))
        {
            return AuthResult.Fail("كلمة المرور الجديدة يجب أن تختلف عن الحالية.");
        }

        // Both the hash and the salt are replaced, and clearing ForceChangePassword ends the
        // forced-change state that a reset sets.
        var (hash, salt) = this._passwordHasher.Hash(newPassword);
        user.PasswordHash = hash;
        user.PasswordSalt = salt;
        user.ForceChangePassword = false;
        await this._db.SaveChangesAsync(ct);

        // The user's cached permission list is dropped so the next lookup reads it again from the
        // database.
        this._permissions.Invalidate(userId);
        this._logger.LogInformation("User {UserId} changed their password.", userId);
        return AuthResult.Ok(user, mustChangePassword: false);
    }

    public async Task<AuthResult> ResetPasswordAsync(
        Guid userId,
        string newPassword,
        CancellationToken ct = default)
    {
        var validation = ValidateNewPassword(newPassword);
        if (validation.Count > 0)
        {
            return AuthResult.Fail(validation);
        }

        var user = await this._db.Users.FirstOrDefaultAsync(u => u.Id == userId, ct);
        if (user is null)
        {
            return AuthResult.Fail("المستخدم غير موجود.");
        }

        var (hash, salt) = this._passwordHasher.Hash(newPassword);
        user.PasswordHash = hash;
        user.PasswordSalt = salt;
        // The next login will report mustChangePassword until the user completes
        // ChangePasswordAsync.
        user.ForceChangePassword = true;
        await this._db.SaveChangesAsync(ct);

        this._permissions.Invalidate(userId);
        this._logger.LogInformation("Admin reset password for user {UserId}.", userId);
        return AuthResult.Ok(user, mustChangePassword: true);
    }

    /// <summary>
    /// Returns at most one message, and an empty password takes precedence over a short one. Length
    /// counts UTF-16 characters, including spaces, so "abcdefg" (7) fails and "abcdefgh" (8)
    /// passes.
    /// </summary>
    private static IReadOnlyList<string> ValidateNewPassword(string password)
    {
        var errors = new List<string>();
        if (string.IsNullOrEmpty(password))
        {
            errors.Add("كلمة المرور مطلوبة.");
        }
        else if (password.Length < MinPasswordLength)
        {
            errors.Add($"كلمة المرور يجب أن تكون {MinPasswordLength} أحرف على الأقل.");
        }
        return errors;
    }
}
