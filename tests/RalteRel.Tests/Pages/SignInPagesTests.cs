/*
 * Tests sign-in and sign-out: the login page's validation and its redirect for the seeded admin,
 * and the main layout's sign-out and session-expiry dialogs. The expiry test reaches into the
 * session service by reflection. It backdates the last activity and runs the timer tick directly,
 * so no real timeout has to pass.
 */
using System.Reflection;
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using RalteRel.Business.Authentication;
using RalteRel.Core.Abstractions;
using RalteRel.UI.Components.Layout;
using RalteRel.UI.Components.Pages.Auth;

namespace RalteRel.Tests.Pages;

public class SignInPagesTests
{
    private static BunitContext Context(TestHost host)
    {
        var ctx = new BunitContext();
        ctx.Services.AddFallbackServiceProvider(host.Services);
        ctx.JSInterop.Mode = JSRuntimeMode.Loose;
        return ctx;
    }

    [Fact]
    public async Task Login_shows_blank_and_wrong_password_messages_then_signs_in_the_admin_and_goes_on()
    {
        await using var host = await TestHost.CreateAsync();
        await using var ctx = Context(host);
        var cut = ctx.Render<Login>();
        // Reads the listed error messages afresh on each call, so the result reflects the latest
        // render.
        string[] Errors() => cut.FindAll(".mx-auth-error-list li").Select(li => li.TextContent).ToArray();

        cut.Find("#login-username").Input("");
        cut.Find("form").Submit();
        // A blank username and a blank password give both required-field messages, in that order.
        Assert.Equal(["اسم المستخدم مطلوب.", "كلمة المرور مطلوبة."], Errors());

        cut.Find("#login-username").Input("admin");
        cut.Find("#login-password").Input("wrong-one");
        cut.Find("form").Submit();
        cut.WaitForAssertion(() => Assert.Equal(["اسم المستخدم أو كلمة المرور غير صحيحة."], Errors()));
        // A wrong password leaves no one signed in.
        Assert.False(host.Get<CurrentUserService>().IsAuthenticated);

        cut.Find("#login-password").Input("admin123");
        cut.Find("form").Submit();
        // The seeded admin must change the password first.
        cut.WaitForAssertion(() => Assert.Equal("http://localhost/change-password", ctx.Services.GetRequiredService<NavigationManager>().Uri));
        // The admin is signed in even though the page moves on to the password change.
        Assert.Equal("admin", host.Get<CurrentUserService>().Username);
    }

    [Fact]
    public async Task MainLayout_signs_out_through_the_confirm_dialog()
    {
        await using var host = await TestHost.CreateAsync();
        await host.SignInAsAdminAsync();
        await using var ctx = Context(host);
        var cut = ctx.Render<MainLayout>();

        // The click sits inside WaitForAssertion, so it is retried until the layout has drawn the
        // topbar's last button, which is the sign-out one.
        cut.WaitForAssertion(() => cut.Find(".mx-topbar button:last-child").Click());
        Assert.Equal("هل تريد تسجيل الخروج؟", cut.Find(".mx-overlay p").TextContent);
        cut.Find(".mx-dialog .mx-button-primary").Click();

        Assert.False(host.Get<CurrentUserService>().IsAuthenticated);
        Assert.Equal("http://localhost/login", ctx.Services.GetRequiredService<NavigationManager>().Uri);
    }

    [Fact]
    public async Task MainLayout_draws_the_session_expired_dialog_after_an_idle_timeout()
    {
        await using var host = await TestHost.CreateAsync();
        await host.SignInAsAdminAsync();
        await using var ctx = Context(host);
        var cut = ctx.Render<MainLayout>();
        cut.WaitForAssertion(() => cut.Find(".mx-topbar"));

        // The session's 30-second check, run after the last activity is an hour old.
        var session = host.Get<ISessionService>();
        const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;
        // Setting _lastActivity an hour back makes the next tick treat the session as idle.
        session.GetType().GetField("_lastActivity", Private)!.SetValue(session, DateTime.UtcNow.AddHours(-1));
        // The tick takes one argument, which is passed as null.
        session.GetType().GetMethod("OnTimerTick", Private)!.Invoke(session, [null]);

        cut.WaitForAssertion(() => Assert.Equal("انتهت الجلسة", cut.Find(".mx-overlay .mx-dialog-title").TextContent));
        // The expiry signs the user out before the dialog's button is pressed.
        Assert.False(host.Get<CurrentUserService>().IsAuthenticated);
        cut.Find(".mx-overlay .mx-button-primary").Click();
        // The dialog's button sends the user to the login page.
        Assert.Equal("http://localhost/login", ctx.Services.GetRequiredService<NavigationManager>().Uri);
    }
}
