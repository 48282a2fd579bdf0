/*
 * Exercises sign-in, sessions, passwords, user management and permissions against a fresh test
 * host. Most tests sign in as the seeded admin and add users through the user service, because the
 * service calls depend on a signed-in user; the helpers look up role ids and user ids from the
 * database the host exposes. The idle-timeout test builds its own session service with a
 * hand-driven clock so that time can be moved forward on demand, and the permission test writes
 * role grants straight to the database to show when the permission cache picks them up.
 */
using System.Reflection;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using RalteRel.Business.Authentication;
using RalteRel.Business.Users;
using RalteRel.Core.Abstractions;
using RalteRel.Core.Entities.Identity;
using RalteRel.Core.Entities.Sales;
using RalteRel.Core.ValueObjects;

namespace RalteRel.Tests.Business;

public class IdentityTests
{
    /// <summary>
    /// Looks the role up by its English name; SingleAsync throws if that name matches no role or
    /// several.
    /// </summary>
    static async Task<Guid> RoleIdAsync(TestHost host, string nameEn) =>
        (await host.Db.Roles.SingleAsync(r => r.NameEn == nameEn)).Id;

    /// <summary>Creates a user through the program's user service, with password "password1".</summary>
    static async Task<Guid> AddUserAsync(TestHost host, string username, string role = "Cashier")
    {
        var result = await host.Get<IUserManagementService>()
            .CreateAsync(new("Test " + username, username, await RoleIdAsync(host, role), "password1"));
        Assert.True(result.Success, string.Join(", ", result.Errors));
        return (await host.Db.Users.SingleAsync(u => u.Username == username)).Id;
    }

    /// <summary>
    /// Reading .Value on a null UserId throws, so callers must be signed in first.
    /// </summary>
    static Guid CurrentUserId(TestHost host) => host.Get<ICurrentUser>().UserId!.Value;

    [Fact]
    public async Task Admin_signs_in_and_must_change_password_wrong_password_is_refused_and_five_failures_lock()
    {
        await using var host = await TestHost.CreateAsync();
        var auth = host.Get<IAuthenticationService>();

        // The seeded admin signs in with its first password and is told to change it.
        var ok = await auth.LoginAsync("admin", "admin123");
        Assert.True(ok.Success && ok.MustChangePassword);
        // A successful sign-in also sets the current user the rest of the host reads.
        Assert.Equal("admin", host.Get<ICurrentUser>().Username);

        var wrong = await auth.LoginAsync("admin", "wrong-pass");
        Assert.False(wrong.Success);
        // An unknown name gets the same answer, so replies do not reveal which users exist.
        Assert.Equal(wrong.Errors, (await auth.LoginAsync("ghost", "wrong-pass")).Errors);

        // Four failures do not lock, and a good sign-in clears them.
        for (var i = 0; i < 3; i++) await auth.LoginAsync("admin", "wrong-pass");
        // That makes four failures in a row (one earlier, three in the loop), and the correct
        // password still works.
        Assert.True((await auth.LoginAsync("admin", "admin123")).Success);

        // Names count without regard to case.
        for (var i = 0; i < 5; i++) await auth.LoginAsync(i % 2 == 0 ? "admin" : "ADMIN", "wrong-pass");
        // After five failures in a row the correct password is refused too, with a
        // too-many-attempts message.
        var locked = await auth.LoginAsync("admin", "admin123");
        Assert.False(locked.Success);
        Assert.Contains("محاولات كثيرة", locked.Errors[0]);
    }

    [Fact]
    public async Task Session_starts_on_sign_in_and_sign_out_ends_it()
    {
        await using var host = await TestHost.CreateAsync();
        var session = host.Get<ISessionService>();
        // No session is active before anyone signs in.
        Assert.False(session.IsActive);

        await host.SignInAsAdminAsync();
        Assert.True(session.IsActive);
        // Signing in loads the admin's permissions into the current-user service.
        Assert.Contains("Users.Manage", host.Get<CurrentUserService>().Permissions);

        await host.Get<IAuthenticationService>().LogoutAsync(CurrentUserId(host));
        Assert.False(session.IsActive);
        // Signing out clears both the session and the current user.
        Assert.Null(host.Get<ICurrentUser>().UserId);
    }

    /// <summary>
    /// A clock whose time moves only when the test sets it, so the idle time is exact.
    /// </summary>
    sealed class ManualClock : IClock
    {
        public DateTime UtcNow { get; set; } = DateTime.UtcNow;
    }

    [Fact]
    public async Task Session_expires_after_the_configured_idle_time_and_activity_resets_it()
    {
        // The idle limit is set to 2 minutes, that is 120 seconds.
        await using var host = await TestHost.CreateAsync(settings: new Dictionary<string, string?> { ["Auth:SessionTimeoutMinutes"] = "2" });
        var clock = new ManualClock();
        using var session = new SessionService(host.Get<CurrentUserService>(), clock, host.Get<IConfiguration>(),
            host.Get<ILogger<SessionService>>());
        // The program's timer checks every 30 s; a short interval keeps the test fast while the clock is driven by hand.
        typeof(SessionService).GetField("_checkInterval", BindingFlags.NonPublic | BindingFlags.Instance)!
            .SetValue(session, TimeSpan.FromMilliseconds(20));
        // TrySetResult does not throw if the event is raised more than once.
        var expired = new TaskCompletionSource();
        session.SessionExpired += (_, _) => expired.TrySetResult();

        // Starts a session for the only user in the database, with an empty permission list.
        await session.StartSessionAsync(await host.Db.Users.Include(u => u.Role).SingleAsync(), []);
        clock.UtcNow += TimeSpan.FromSeconds(90);
        // Activity at 90 seconds resets the idle time to zero.
        session.ReportActivity();
        Assert.Equal(TimeSpan.Zero, await session.GetIdleTimeAsync());

        // Another 90 seconds gives an idle time of 90, under the 120 limit, so 200 ms of checks at
        // the short interval raise no expiry.
        clock.UtcNow += TimeSpan.FromSeconds(90);
        await Task.Delay(200);
        Assert.False(expired.Task.IsCompleted);
        Assert.True(session.IsActive);

        // Thirty more seconds makes the idle time exactly 120, and the session expires, so
        // reaching the limit is enough; WaitAsync bounds the wait at 10 seconds.
        clock.UtcNow += TimeSpan.FromSeconds(30);
        await expired.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.False(session.IsActive);
    }

    [Fact]
    public async Task User_changes_own_password()
    {
        await using var host = await TestHost.CreateAsync();
        await host.SignInAsAdminAsync();
        var auth = host.Get<IAuthenticationService>();
        var id = CurrentUserId(host);

        // A wrong current password, a new password that is too short, and a new password equal to
        // the old one are each refused.
        Assert.False((await auth.ChangePasswordAsync(id, "wrong-pass", "newpass123")).Success);
        Assert.False((await auth.ChangePasswordAsync(id, "admin123", "short")).Success);
        Assert.False((await auth.ChangePasswordAsync(id, "admin123", "admin123")).Success);

        var changed = await auth.ChangePasswordAsync(id, "admin123", "newpass123");
        // A change made by the user clears the must-change flag, and the old password stops
        // working.
        Assert.True(changed.Success && !changed.MustChangePassword);
        Assert.False((await auth.LoginAsync("admin", "admin123")).Success);
        var again = await auth.LoginAsync("admin", "newpass123");
        Assert.True(again.Success && !again.MustChangePassword);
    }

    [Fact]
    public async Task Admin_resets_a_users_password_and_the_user_must_change_it()
    {
        await using var host = await TestHost.CreateAsync();
        await host.SignInAsAdminAsync();
        var id = await AddUserAsync(host, "cashier1");
        var auth = host.Get<IAuthenticationService>();
        // The user first sets a password of their own, so the reset is seen to replace it.
        Assert.True((await auth.ChangePasswordAsync(id, "password1", "own-pass1")).Success);

        var users = host.Get<IUserManagementService>();
        Assert.False((await users.ResetPasswordAsync(id, "short")).Success);
        // A short reset password is refused; after a valid reset the user's own password fails and
        // sign-in asks for another change.
        Assert.True((await users.ResetPasswordAsync(id, "reset-pass1")).Success);

        Assert.False((await auth.LoginAsync("cashier1", "own-pass1")).Success);
        var login = await auth.LoginAsync("cashier1", "reset-pass1");
        Assert.True(login.Success && login.MustChangePassword);
    }

    [Fact]
    public async Task Users_are_created_listed_and_searched()
    {
        await using var host = await TestHost.CreateAsync();
        await host.SignInAsAdminAsync();
        var users = host.Get<IUserManagementService>();
        await AddUserAsync(host, "cashier1");
        var cashier = await RoleIdAsync(host, "Cashier");

        // Refused, in order: a username already taken, a username in Arabic script, and a role id
        // that exists in no row.
        Assert.False((await users.CreateAsync(new("Other", "cashier1", cashier, "password1"))).Success);
        Assert.False((await users.CreateAsync(new("Other", "كاشير", cashier, "password1"))).Success);
        Assert.False((await users.CreateAsync(new("Other", "other", Guid.NewGuid(), "password1"))).Success);

        var all = await users.GetAllAsync();
        Assert.Equal(["admin", "cashier1"], all.Select(u => u.Username).Order());
        // Only the signed-in admin's row is flagged as the current user.
        Assert.True(all.Single(u => u.Username == "admin").IsCurrentUser);
        // The Arabic search term finds cashier1 although its username and full name are Latin, so
        // the search reaches some other field too; the "adm" search matches the admin only.
        Assert.Equal("cashier1", Assert.Single(await users.GetAllAsync("كاشير")).Username);
        Assert.Equal("admin", Assert.Single(await users.GetAllAsync("adm")).Username);
    }

    [Fact]
    public async Task Editing_a_user_saves_and_a_role_change_drops_cached_permissions()
    {
        await using var host = await TestHost.CreateAsync();
        await host.SignInAsAdminAsync();
        var users = host.Get<IUserManagementService>();
        var perms = host.Get<IPermissionService>();
        var id = await AddUserAsync(host, "cashier1");
        await AddUserAsync(host, "taken");
        // As a cashier the user lacks stock adjustment; the check also fills the permission cache
        // for this user.
        Assert.False(await perms.HasPermissionAsync(id, "Inventory.Adjust"));

        var keeper = await RoleIdAsync(host, "StockKeeper");
        // The username of another user is refused; a free one is accepted with the new role.
        Assert.False((await users.UpdateAsync(new(id, "Store Keeper", "taken", keeper))).Success);
        Assert.True((await users.UpdateAsync(new(id, "Store Keeper", "keeper1", keeper))).Success);

        // True without an explicit invalidate, so the role change itself drops the cached
        // permissions.
        Assert.True(await perms.HasPermissionAsync(id, "Inventory.Adjust"));
        // A new scope reads the user back through a fresh service, not from entities the first one
        // already holds.
        using var scope = host.NewScope();
        var saved = await scope.ServiceProvider.GetRequiredService<IUserManagementService>().GetByIdAsync(id);
        Assert.Equal(("Store Keeper", "keeper1", "StockKeeper"), (saved!.FullName, saved.Username, saved.Role.NameEn));
    }

    [Fact]
    public async Task Users_are_disabled_and_enabled_but_not_oneself()
    {
        await using var host = await TestHost.CreateAsync();
        await host.SignInAsAdminAsync();
        var users = host.Get<IUserManagementService>();
        var auth = host.Get<IAuthenticationService>();
        var id = await AddUserAsync(host, "cashier1");

        // Disabling oneself is refused; toggling another user disables them, and their sign-in is
        // refused with a suspended-account message.
        Assert.False((await users.ToggleActiveAsync(CurrentUserId(host))).Success);
        Assert.True((await users.ToggleActiveAsync(id)).Success);
        var refused = await auth.LoginAsync("cashier1", "password1");
        Assert.False(refused.Success);
        Assert.Contains("موقوف", refused.Errors[0]);

        // Toggling again re-enables the user, and the same password works.
        Assert.True((await users.ToggleActiveAsync(id)).Success);
        Assert.True((await auth.LoginAsync("cashier1", "password1")).Success);
    }

    [Fact]
    public async Task Users_are_deleted_but_not_oneself_nor_one_with_sales()
    {
        await using var host = await TestHost.CreateAsync();
        await host.SignInAsAdminAsync();
        var users = host.Get<IUserManagementService>();
        var id = await AddUserAsync(host, "cashier1");
        var seller = await AddUserAsync(host, "seller1");
        var zero = Money.EGP(0);
        // An invoice written straight to the database with seller1 as cashier, so seller1 has
        // sales.
        host.Db.SaleInvoices.Add(new SaleInvoice
        {
            InvoiceNumber = "S-1", CashierId = seller, WarehouseId = (await host.Db.Warehouses.SingleAsync()).Id,
            Subtotal = zero, TaxAmount = zero, DiscountAmount = zero, Total = zero,
        });
        await host.Db.SaveChangesAsync();

        // Deleting oneself and deleting a user with sales are both refused; the user without sales
        // is deleted.
        Assert.False((await users.DeleteAsync(CurrentUserId(host))).Success);
        Assert.False((await users.DeleteAsync(seller)).Success);
        Assert.True((await users.DeleteAsync(id)).Success);

        // The deleted user drops out of the list and can no longer sign in.
        Assert.Equal(["admin", "seller1"], (await users.GetAllAsync()).Select(u => u.Username).Order());
        Assert.False((await host.Get<IAuthenticationService>().LoginAsync("cashier1", "password1")).Success);
        // The deleted user's name stays taken, as sign-in would find the deleted row first.
        var again = await users.CreateAsync(new("Test", "cashier1", await RoleIdAsync(host, "Cashier"), "password1"));
        Assert.Equal("اسم المستخدم مستخدم بالفعل.", Assert.Single(again.Errors));
    }

    [Fact]
    public async Task Permissions_come_from_the_role_and_grants_and_revokes_show_after_invalidation()
    {
        await using var host = await TestHost.CreateAsync();
        var perms = host.Get<IPermissionService>();
        var id = await AddUserAsync(host, "cashier1");

        // The cashier role gives exactly these seven permissions.
        Assert.Equal(["Customers.View", "Inventory.View", "Sales.Create", "Sales.Discount", "Sales.Refund", "Sales.Void", "Treasury.View"],
            (await perms.GetPermissionsAsync(id)).Order());
        // The check ignores case: "sales.create" matches Sales.Create.
        Assert.True(await perms.HasPermissionAsync(id, "sales.create"));
        Assert.False(await perms.HasPermissionAsync(id, "Settings.Edit"));

        // Grants and revokes here go straight to the RolePermissions table, bypassing the
        // services.
        var db = host.Db;
        var grant = new RolePermission
        {
            RoleId = await RoleIdAsync(host, "Cashier"),
            PermissionId = (await db.Permissions.SingleAsync(p => p.Code == "Settings.Edit")).Id,
        };
        db.RolePermissions.Add(grant);
        await db.SaveChangesAsync();
        // The cached permissions still lack the new grant; it shows only after InvalidateAll.
        Assert.False(await perms.HasPermissionAsync(id, "Settings.Edit"));
        perms.InvalidateAll();
        Assert.True(await perms.HasPermissionAsync(id, "Settings.Edit"));

        db.RolePermissions.Remove(grant);
        await db.SaveChangesAsync();
        // The revoke shows once this user's cache entry is invalidated.
        perms.Invalidate(id);
        Assert.False(await perms.HasPermissionAsync(id, "Settings.Edit"));
    }
}
