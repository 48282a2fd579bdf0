/*
 * Provides administrator operations over user accounts: listing with search, loading one user,
 * creating, editing, resetting passwords, toggling active state and deleting. Each write method
 * first validates input with the static checks at the end of the class. It then loads or verifies
 * records through the EF Core context, saves, and tells the permission service to drop what it
 * holds for the affected user. Failures come back as a Result carrying messages for display rather
 * than as exceptions. The current session supplies the acting admin's id, which blocks actions on
 * one's own account, and name for logging.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using RalteRel.Business.Authentication;
using RalteRel.Core.Abstractions;
using RalteRel.Core.Common;
using RalteRel.Core.Entities.Identity;
using RalteRel.Data;

namespace RalteRel.Business.Users;

public sealed class UserManagementService : IUserManagementService
{
    private readonly RalteRelDbContext db;
    private readonly IPasswordHasher passwordHasher;
    private readonly IPermissionService permissions;
    private readonly CurrentUserService session;
    private readonly ILogger<UserManagementService> logger;

    /// <summary>
    /// These limits are checked against the raw input before trimming, so surrounding spaces count
    /// toward MaxNameLength and MaxUsernameLength.
    /// </summary>
    private const int MinPasswordLength = 8;
    private const int MaxNameLength = 120;
    private const int MaxUsernameLength = 60;

    public UserManagementService(
        RalteRelDbContext db,
        IPasswordHasher passwordHasher,
        IPermissionService permissions,
        CurrentUserService session,
        ILogger<UserManagementService> logger)
    {
        this.db = db;
        this.passwordHasher = passwordHasher;
        this.permissions = permissions;
        this.session = session;
        this.logger = logger;
    }


    public async Task<IReadOnlyList<UserListItem>> GetAllAsync(
        string? search = null,
        CancellationToken ct = default)
    {
        // AsNoTracking fits a read-only list, and Include brings the role names used in the
        // projection below.
        var query = db.Users.AsNoTracking().Include(u => u.Role).AsQueryable();

        if (!string.IsNullOrWhiteSpace(search))
        {
            // The trimmed term goes inside LIKE '%term%', so any % or _ the user types acts as a
            // wildcard: "a_b" also matches "axb".
            var s = search.Trim();
            query = query.Where(u =>
                EF.Functions.Like(u.Username, $"%{s}%") ||
                EF.Functions.Like(u.FullName, $"%{s}%") ||
                (u.Role != null && EF.Functions.Like(u.Role.NameAr, $"%{s}%")));
        }

        // session.UserId is read when the query runs and is sent as a parameter, which sets the
        // last field for the signed-in admin's own row only. A user without a role shows "—" in
        // both name columns.
        return await query
            .OrderByDescending(u => u.LastLoginAt)
            .ThenBy(u => u.Username)
            .Select(u => new UserListItem(
                u.Id,
                u.FullName,
                u.Username,
                u.Role == null ? "—" : u.Role.NameAr,
                u.Role == null ? "—" : u.Role.NameEn,
                u.LastLoginAt,
                u.IsActive,
                u.Id == session.UserId))
            .ToListAsync(ct);
    }

    /// <summary>
    /// The entity is returned tracked with its Role loaded, so a caller that changes it and saves
    /// through the same context writes those changes.
    /// </summary>
    public Task<User?> GetByIdAsync(Guid id, CancellationToken ct = default)
    {
        return db.Users
            .Include(u => u.Role)
            .FirstOrDefaultAsync(u => u.Id == id, ct);
    }

    public async Task<Result> CreateAsync(CreateUserRequest req, CancellationToken ct = default)
    {
        // Name and password errors are gathered together so the caller sees every format problem
        // at once. The database checks below run only after these pass, and each returns its first
        // failure alone.
        var validation = ValidateName(req.FullName, req.Username, req.RoleId);
        validation.AddRange(ValidatePassword(req.Password));
        if (validation.Count > 0) return Result.Fail(validation);

        if (await UsernameExistsAsync(req.Username, excludingUserId: null, ct))
            return Result.Fail("اسم المستخدم مستخدم بالفعل.");

        if (!await RoleExistsAsync(req.RoleId, ct))
            return Result.Fail("الدور المحدد غير موجود.");

        // Only the hash and salt from the hasher are stored. The plain password is never assigned
        // to the entity.
        var (hash, salt) = passwordHasher.Hash(req.Password);

        var user = new User
        {
            FullName = req.FullName.Trim(),
            Username = req.Username.Trim(),
            RoleId = req.RoleId,
            PasswordHash = hash,
            PasswordSalt = salt,
            IsActive = true,
            ForceChangePassword = true
        };

        db.Users.Add(user);
        await db.SaveChangesAsync(ct);

        logger.LogInformation(
            "Admin {Admin} created user {Username}.",
            session.Username, req.Username);

        return Result.Ok();
    }

    public async Task<Result> UpdateAsync(UpdateUserRequest req, CancellationToken ct = default)
    {
        var validation = ValidateName(req.FullName, req.Username, req.RoleId);
        if (validation.Count > 0) return Result.Fail(validation);

        // This load is tracked, unlike the existence checks, so the property assignments below are
        // picked up by SaveChangesAsync.
        var user = await db.Users.FirstOrDefaultAsync(u => u.Id == req.UserId, ct);
        if (user is null) return Result.Fail("المستخدم غير موجود.");

        // The user's own id is excluded, so saving an unchanged username does not count as a clash
        // with itself.
        if (await UsernameExistsAsync(req.Username, excludingUserId: req.UserId, ct))
            return Result.Fail("اسم المستخدم مستخدم بالفعل.");

        if (!await RoleExistsAsync(req.RoleId, ct))
            return Result.Fail("الدور المحدد غير موجود.");

        // This must be read before RoleId is overwritten below. Comparing afterwards would always
        // give false, and permissions would never be invalidated on a role change.
        var roleChanged = user.RoleId != req.RoleId;
        user.FullName = req.FullName.Trim();
        user.Username = req.Username.Trim();
        user.RoleId = req.RoleId;

        await db.SaveChangesAsync(ct);

        // This runs only after a successful save. If SaveChangesAsync throws, the permission state
        // is left untouched.
        if (roleChanged) permissions.Invalidate(user.Id);

        logger.LogInformation(
            "Admin {Admin} updated user {Username}.",
            session.Username, user.Username);

        return Result.Ok();
    }

    public async Task<Result> ResetPasswordAsync(Guid userId, string newPassword, CancellationToken ct = default)
    {
        var validation = ValidatePassword(newPassword);
        if (validation.Count > 0) return Result.Fail(validation);

        var user = await db.Users.FirstOrDefaultAsync(u => u.Id == userId, ct);
        if (user is null) return Result.Fail("المستخدم غير موجود.");

        var (hash, salt) = passwordHasher.Hash(newPassword);
        user.PasswordHash = hash;
        user.PasswordSalt = salt;
        // Setting the flag again means the admin-set password has to be replaced at the next
        // sign-in, as with a new account.
        user.ForceChangePassword = true;

        await db.SaveChangesAsync(ct);

        permissions.Invalidate(userId);

        logger.LogInformation(
            "Admin {Admin} reset password for {Username}.",
            session.Username, user.Username);

        return Result.Ok();
    }

    public async Task<Result> ToggleActiveAsync(Guid userId, CancellationToken ct = default)
    {
        // This self-check happens before any database read, so the signed-in admin cannot
        // deactivate their own account even by passing their own id.
        if (userId == session.UserId)
            return Result.Fail("لا يمكنك إيقاف حسابك الحالي.");

        var user = await db.Users.FirstOrDefaultAsync(u => u.Id == userId, ct);
        if (user is null) return Result.Fail("المستخدم غير موجود.");

        // This flips the current value: an active user becomes inactive and the next call reverses
        // it.
        user.IsActive = !user.IsActive;
        await db.SaveChangesAsync(ct);

        permissions.Invalidate(userId);

        logger.LogInformation(
            "Admin {Admin} toggled IsActive for {Username} to {State}.",
            session.Username, user.Username, user.IsActive);

        return Result.Ok();
    }


    public async Task<Result> DeleteAsync(Guid userId, CancellationToken ct = default)
    {
        if (userId == session.UserId)
            return Result.Fail("لا يمكنك حذف حسابك الحالي.");

        var user = await db.Users.FirstOrDefaultAsync(u => u.Id == userId, ct);
        if (user is null) return Result.Fail("المستخدم غير موجود.");

        // IgnoreQueryFilters makes invoices hidden by the context's global filters also block
        // deletion. Any invoice naming the user as cashier is enough.
        var hasSales = await db.SaleInvoices
            .IgnoreQueryFilters()
            .AnyAsync(i => i.CashierId == userId, ct);

        if (hasSales)
            return Result.Fail(
                "لا يمكن حذف هذا المستخدم — له حركات بيع مسجلة. أوقفه بدلاً من حذفه.");

        db.Users.Remove(user);
        await db.SaveChangesAsync(ct);

        permissions.Invalidate(userId);

        logger.LogInformation(
            "Admin {Admin} soft-deleted user {Username}.",
            session.Username, user.Username);

        return Result.Ok();
    }

    private Task<bool> UsernameExistsAsync(string username, Guid? excludingUserId, CancellationToken ct)
    {
        // The comparison runs in the database on the trimmed name, so case rules follow the
        // database collation. Deleted users count too, as sign-in looks names up among them.
        return db.Users.IgnoreQueryFilters().AsNoTracking().AnyAsync(u =>
            u.Username == username.Trim() &&
            (excludingUserId == null || u.Id != excludingUserId), ct);
    }

    /// <summary>
    /// Only the id is checked. Whatever filters the context applies to Roles still apply here.
    /// </summary>
    private Task<bool> RoleExistsAsync(Guid roleId, CancellationToken ct)
    {
        return db.Roles.AsNoTracking().AnyAsync(r => r.Id == roleId, ct);
    }

    /// <summary>
    /// Returns an empty list when all three inputs pass. Username checks stop at the first failing
    /// rule, so at most one username message is added.
    /// </summary>
    private static List<string> ValidateName(string fullName, string username, Guid roleId)
    {
        var errors = new List<string>();

        if (string.IsNullOrWhiteSpace(fullName))
            errors.Add("الاسم الكامل مطلوب.");
        else if (fullName.Length > MaxNameLength)
            errors.Add($"الاسم الكامل يجب ألا يتجاوز {MaxNameLength} حرفاً.");

        if (string.IsNullOrWhiteSpace(username))
            errors.Add("اسم المستخدم مطلوب.");
        else if (username.Length > MaxUsernameLength)
            errors.Add($"اسم المستخدم يجب ألا يتجاوز {MaxUsernameLength} حرفاً.");
        else if (!IsValidUsername(username))
            errors.Add("اسم المستخدم يقبل الحروف اللاتينية والأرقام والشُرَط (- _ .) فقط.");

        // Guid.Empty is treated as no role being chosen, before the database lookup in
        // RoleExistsAsync.
        if (roleId == Guid.Empty)
            errors.Add("اختر دوراً للمستخدم.");

        return errors;
    }

    private static List<string> ValidatePassword(string password)
    {
        var errors = new List<string>();
        // Only null, empty and short values are rejected. "abc12345" (8 chars) passes, "abc1234"
        // (7) fails, and whitespace is counted like any other character.
        if (string.IsNullOrEmpty(password))
            errors.Add("كلمة المرور مطلوبة.");
        else if (password.Length < MinPasswordLength)
            errors.Add($"كلمة المرور يجب أن تكون {MinPasswordLength} أحرف على الأقل.");
        return errors;
    }

    /// <summary>
    /// Accepts only ASCII letters, digits, '.', '_' and '-'. "ali.k_2" passes, while an Arabic
    /// letter or an accented Latin letter fails. An empty string would return true, but
    /// ValidateName rejects blanks before calling this.
    /// </summary>
    private static bool IsValidUsername(string s)
    {
        foreach (var ch in s)
        {
            var ok = (ch >= 'a' && ch <= 'z') ||
                     (ch >= 'A' && ch <= 'Z') ||
                     (ch >= '0' && ch <= '9') ||
                     ch == '.' || ch == '_' || ch == '-';
            if (!ok) return false;
        }
        return true;
    }
}
