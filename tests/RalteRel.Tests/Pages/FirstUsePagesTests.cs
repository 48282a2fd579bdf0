/*
 * Renders the first-use pages with bUnit over a sample host: login, change password, home and the
 * first-run shop setup. The tests follow the redirects a new install makes. The seeded admin is
 * forced to change the password and then reaches the dashboard. Home sends the user to first-run
 * setup until a shop name and type are saved, and to the dashboard after that.
 */
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using RalteRel.Business.Authentication;
using RalteRel.Core.Abstractions;
using RalteRel.Data;
using RalteRel.Shared.Domains;
using RalteRel.Shared.Enums;
using RalteRel.UI.Components.Pages;
using RalteRel.UI.Components.Pages.Auth;

namespace RalteRel.Tests.Pages;

public class FirstUsePagesTests
{
    /// <summary>
    /// Creates a bUnit context that resolves services from the host, and returns the navigation
    /// manager so redirects can be checked.
    /// </summary>
    static (BunitContext, NavigationManager) Open(TestHost host)
    {
        var ctx = new BunitContext();
        ctx.Services.AddFallbackServiceProvider(host.Services);
        ctx.JSInterop.Mode = JSRuntimeMode.Loose;
        return (ctx, ctx.Services.GetRequiredService<NavigationManager>());
    }

    /// <summary>
    /// Signs in as the seeded admin through the rendered login form.
    /// </summary>
    static void SignIn(BunitContext ctx, string password)
    {
        var login = ctx.Render<Login>();
        login.Find("#login-username").Input("admin");
        login.Find("#login-password").Input(password);
        login.Find("form").Submit();
    }

    [Fact]
    public async Task ChangePassword_refuses_blanks_mismatch_and_service_errors_then_the_new_password_signs_in_to_the_dashboard()
    {
        await using var host = await TestHost.CreateAsync(seedSamples: true);
        var (ctx, nav) = Open(host);
        await using var _ = ctx;

        ctx.Render<ChangePassword>();
        // A signed-out user is sent to the login page.
        Assert.Equal("http://localhost/login", nav.Uri);

        SignIn(ctx, "admin123");
        // The seeded admin must change the password, so login lands on the change-password page
        // instead of the dashboard.
        Assert.Equal("http://localhost/change-password", nav.Uri);
        var cut = ctx.Render<ChangePassword>();
        string[] Errors() => cut.FindAll(".mx-auth-error-list li").Select(li => li.TextContent).ToArray();
        void Submit(string current, string @new, string confirm)
        {
            cut.Find("#cp-current").Input(current);
            cut.Find("#cp-new").Input(@new);
            cut.Find("#cp-confirm").Input(confirm);
            cut.Find("form").Submit();
        }

        Submit("", "", "");
        // Blank fields are reported before any other check, and an empty confirmation raises no
        // separate error.
        Assert.Equal(["كلمة المرور الحالية مطلوبة.", "كلمة المرور الجديدة مطلوبة."], Errors());
        Submit("admin123", "new-pass-1", "new-pass-2");
        // A mismatched confirmation is caught on the form itself, so no wait is needed.
        Assert.Equal(["تأكيد كلمة المرور لا يطابق كلمة المرور الجديدة."], Errors());
        Submit("wrong-one", "new-pass-1", "new-pass-1");
        // A wrong current password and a short new one come back from the service, so the test
        // waits for the error list.
        cut.WaitForAssertion(() => Assert.Equal(["كلمة المرور الحالية غير صحيحة."], Errors()));
        Submit("admin123", "short", "short");
        cut.WaitForAssertion(() => Assert.Equal(["كلمة المرور يجب أن تكون 8 أحرف على الأقل."], Errors()));
        Submit("admin123", "new-pass-1", "new-pass-1");
        cut.WaitForAssertion(() => Assert.Equal("http://localhost/dashboard", nav.Uri));

        await host.Get<IAuthenticationService>().LogoutAsync(host.Get<CurrentUserService>().UserId!.Value);
        nav.NavigateTo("/login");
        SignIn(ctx, "new-pass-1");
        // The new password signs in straight to the dashboard, so the forced change is cleared.
        Assert.Equal("http://localhost/dashboard", nav.Uri);
    }

    [Fact]
    public async Task Home_sends_to_FirstRun_which_refuses_an_empty_name_then_saves_the_shop_and_its_categories()
    {
        await using var host = await TestHost.CreateAsync(seedSamples: true);
        await host.SignInAsAdminAsync();
        var (ctx, nav) = Open(host);
        await using var _ = ctx;

        ctx.Render<Home>();
        // Home redirects to first-run setup while it is not completed.
        Assert.Equal("http://localhost/first-run", nav.Uri);
        var cut = ctx.Render<FirstRun>();
        cut.Find("button.mx-button-primary").Click();
        cut.WaitForAssertion(() => Assert.Equal("اسم المحل مطلوب.", cut.Find(".mx-auth-alert").TextContent));

        cut.Find("#fr-name").Input("بقالة النور");
        cut.Find("#fr-type").Change(nameof(ShopType.Grocery));
        cut.Find("button.mx-button-primary").Click();
        cut.WaitForAssertion(() => Assert.Equal("http://localhost/dashboard", nav.Uri));

        // A new scope reads the saved settings and categories without the host's tracked entities.
        var db = host.NewScope().ServiceProvider.GetRequiredService<RalteRelDbContext>();
        var settings = await db.Settings.SingleAsync();
        Assert.Equal(("بقالة النور", ShopType.Grocery, true), (settings.ShopName, settings.ShopType, settings.FirstRunCompleted));
        var names = await db.Categories.Select(c => c.NameAr).ToListAsync();
        // Each default category for the grocery shop type must now exist.
        Assert.All(DomainCatalog.Find(ShopType.Grocery)!.DefaultCategoriesAr, n => Assert.Contains(n, names));

        nav.NavigateTo("/");
        ctx.Render<Home>();
        // Once setup is completed, Home goes to the dashboard instead.
        Assert.Equal("http://localhost/dashboard", nav.Uri);
    }
}
