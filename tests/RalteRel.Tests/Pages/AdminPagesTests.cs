/*
 * Renders the admin pages with bUnit against a real test host signed in as admin. The pages cover
 * roles, a role's permission matrix, the user list and the user form. Each test drives the
 * rendered markup by clicking, typing and submitting. It then checks both the markup and the
 * database rows the page wrote.
 */
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using RalteRel.Business.Users;
using RalteRel.UI.Components.Pages.Admin;

namespace RalteRel.Tests.Pages;

public class AdminPagesTests
{
    /// <summary>
    /// bUnit falls back to the host's service provider, so the pages get the host's services and
    /// database. Loose JS interop makes unplanned JavaScript calls return defaults instead of
    /// failing.
    /// </summary>
    private static async Task<(TestHost, BunitContext)> StartAsync()
    {
        var host = await TestHost.CreateAsync();
        await host.SignInAsAdminAsync();
        var ctx = new BunitContext();
        ctx.Services.AddFallbackServiceProvider(host.Services);
        ctx.JSInterop.Mode = JSRuntimeMode.Loose;
        return (host, ctx);
    }

    private static Task<Guid> RoleIdAsync(TestHost host, string nameEn) => host.Db.Roles.Where(r => r.NameEn == nameEn).Select(r => r.Id).SingleAsync();

    [Fact]
    public async Task Roles_lists_each_role_with_its_permission_count_and_opens_one()
    {
        var (host, ctx) = await StartAsync();
        await using var _ = host;
        await using var __ = ctx;

        var cut = ctx.Render<Roles>();

        // The table fills after an asynchronous load, so the test waits until all four roles
        // appear.
        cut.WaitForAssertion(() => Assert.Equal(4, cut.FindAll("tbody tr").Count));
        // Maps each role's name, in column 1, to its permission count, in column 3.
        var counts = cut.FindAll("tbody tr").ToDictionary(r => r.Children[1].TextContent, r => r.Children[3].TextContent);
        Assert.Equal((await host.Db.Permissions.CountAsync()).ToString(), counts["Admin"]);
        Assert.Equal("7", counts["Cashier"]);
        cut.FindAll("tbody tr").Single(r => r.Children[1].TextContent == "Cashier").QuerySelector("button")!.Click();
        // Clicking a role's button opens that role's page, addressed by its id.
        Assert.Equal($"http://localhost/admin/roles/{await RoleIdAsync(host, "Cashier")}", ctx.Services.GetRequiredService<NavigationManager>().Uri);
    }

    [Fact]
    public async Task Role_permissions_grant_and_revoke_are_saved()
    {
        var (host, ctx) = await StartAsync();
        await using var _ = host;
        await using var __ = ctx;
        var cashier = await RoleIdAsync(host, "Cashier");

        var cut = ctx.Render<RolePermissionsMatrix>(p => p.Add(x => x.Id, cashier));
        // Waiting on the heading ensures the role and its permissions have loaded before any
        // checkbox is touched.
        cut.WaitForAssertion(() => Assert.Equal("كاشير", cut.Find("h1").TextContent));
        // Finds the label whose text contains the permission code and sets its checkbox.
        void Tick(string code, bool on) => cut.FindAll("label").Single(l => l.TextContent.Contains(code)).QuerySelector("input")!.Change(on);
        Tick("Sales.Void", false);
        Tick("Reports.View", true);
        cut.Find(".mx-form-actions .mx-button-primary").Click();

        cut.WaitForAssertion(() => Assert.Contains("تم حفظ الصلاحيات.", cut.Markup));
        var codes = await host.Db.RolePermissions.Where(rp => rp.RoleId == cashier).Select(rp => rp.Permission!.Code).ToListAsync();
        // The cashier starts with 7 permissions: revoking Sales.Void and granting Reports.View
        // leaves 7, and this list is sorted.
        Assert.Equal(["Customers.View", "Inventory.View", "Reports.View", "Sales.Create", "Sales.Discount", "Sales.Refund", "Treasury.View"], codes.Order());
    }

    [Fact]
    public async Task Users_searches_disables_resets_and_deletes()
    {
        var (host, ctx) = await StartAsync();
        await using var _ = host;
        await using var __ = ctx;
        var users = host.Get<IUserManagementService>();
        var cashier = await RoleIdAsync(host, "Cashier");
        Assert.True((await users.CreateAsync(new("سارة علي", "sara", cashier, "firstpass1"))).Success);
        Assert.True((await users.CreateAsync(new("عمر حسن", "omar", cashier, "firstpass1"))).Success);
        var sara = await host.Db.Users.AsNoTracking().SingleAsync(u => u.Username == "sara");

        var cut = ctx.Render<Users>();
        // Admin plus the two new users makes three rows.
        cut.WaitForAssertion(() => Assert.Equal(3, cut.FindAll("tbody tr").Count));
        cut.Find("input.mx-search").Input("sara");
        cut.WaitForAssertion(() => Assert.Equal("sara", cut.Find("tbody tr").Children[1].TextContent));
        Assert.Single(cut.FindAll("tbody tr"));

        // The buttons act on the single row left after the search, which is sara.
        cut.Find("button[title='إيقاف']").Click();
        cut.WaitForAssertion(() => Assert.Equal("موقوف", cut.Find("tbody .mx-badge").TextContent));
        Assert.False((await host.Db.Users.AsNoTracking().SingleAsync(u => u.Id == sara.Id)).IsActive);

        cut.Find("button[title='إعادة تعيين كلمة المرور']").Click();
        cut.Find(".mx-dialog input").Input("newpass99");
        cut.Find(".mx-dialog .mx-button-primary").Click();
        // The dialog closes once the reset succeeds; the stored hash must then differ from the one
        // read before.
        cut.WaitForAssertion(() => Assert.Empty(cut.FindAll(".mx-dialog")));
        Assert.NotEqual(sara.PasswordHash, (await host.Db.Users.AsNoTracking().SingleAsync(u => u.Id == sara.Id)).PasswordHash);

        cut.Find("button[title='حذف']").Click();
        cut.Find(".mx-dialog .mx-button-primary").Click();
        // The search box still holds sara, so after she is deleted the list shows its empty-state
        // message rather than the remaining users.
        cut.WaitForAssertion(() => Assert.Contains("لا يوجد مستخدمون يطابقون", cut.Find(".mx-empty").TextContent));
        Assert.Equal(["admin", "omar"], (await host.Db.Users.AsNoTracking().Select(u => u.Username).ToListAsync()).Order());
    }

    [Fact]
    public async Task User_form_creates_a_user_and_edits_it()
    {
        var (host, ctx) = await StartAsync();
        await using var _ = host;
        await using var __ = ctx;
        var nav = ctx.Services.GetRequiredService<NavigationManager>();
        var accountant = await RoleIdAsync(host, "Accountant");

        var form = ctx.Render<UserForm>();
        // The fields appear only after the form finishes loading, so the first input is retried
        // until it succeeds.
        form.WaitForAssertion(() => form.Find("#uf-name").Input("منى سعيد"));
        form.Find("#uf-username").Input("mona");
        form.Find("#uf-role").Change(accountant.ToString());
        form.Find("#uf-pw").Input("startpass1");
        form.Find("form").Submit();
        form.WaitForAssertion(() => Assert.Equal("http://localhost/admin/users", nav.Uri));
        var mona = await host.Db.Users.AsNoTracking().SingleAsync(u => u.Username == "mona");
        // A user created from the form must change the password at first sign-in.
        Assert.Equal(("منى سعيد", accountant, true), (mona.FullName, mona.RoleId, mona.ForceChangePassword));

        // Navigating away first means the later return to the users list can be seen as a new
        // navigation.
        nav.NavigateTo("/");
        var edit = ctx.Render<UserForm>(p => p.Add(x => x.Id, mona.Id));
        edit.WaitForAssertion(() => Assert.Equal("mona", edit.Find("#uf-username").GetAttribute("value")));
        // In edit mode the form has no password field.
        Assert.Empty(edit.FindAll("#uf-pw"));
        edit.Find("#uf-name").Input("منى سعيد أحمد");
        edit.Find("form").Submit();
        edit.WaitForAssertion(() => Assert.Equal("http://localhost/admin/users", nav.Uri));
        Assert.Equal("منى سعيد أحمد", (await host.Db.Users.AsNoTracking().SingleAsync(u => u.Id == mona.Id)).FullName);
    }
}
