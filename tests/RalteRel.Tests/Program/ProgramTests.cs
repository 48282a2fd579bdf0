/*
 * Checks the program's wiring outside the window. Every service that the Core, Data and Business
 * registrations add must resolve from a TestHost. The customer search's inactive filter and the
 * logger's two sinks are checked against a real database and files. MainLayout is rendered through
 * bUnit, with the host as fallback provider, once for a signed-in user and once for a signed-out
 * one.
 */
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using RalteRel.Business.Parties;
using RalteRel.Shared.Constants;
using RalteRel.UI.Bootstrap;
using RalteRel.UI.Components.Layout;

namespace RalteRel.Tests.Program;

public class ProgramTests
{
    [Fact]
    public async Task Every_service_ServiceConfiguration_registers_resolves_over_a_new_database()
    {
        await using var host = await TestHost.CreateAsync();
        // CreateAsync runs DbInitializer, which must leave data.db in the host's own folder.
        Assert.True(File.Exists(Path.Combine(host.Folder, "data.db")));

        // The window and the BlazorWebView (AddRalteRelBlazor) are WPF types that cannot load here.
        var registered = new ServiceCollection()
            .AddRalteRelCore().AddRalteRelData(new ConfigurationBuilder().Build()).AddRalteRelBusiness();
        // This collection is built only to list service types; each one must resolve from the
        // host, whose registrations come from the same three calls.
        foreach (var d in registered)
            Assert.NotNull(host.Services.GetRequiredService(d.ServiceType));
    }

    [Fact]
    public async Task The_inactive_filter_lists_inactive_customers_only()
    {
        await using var host = await TestHost.CreateAsync(seedSamples: true);
        // The first customer is deactivated, so exactly one inactive customer exists.
        var inactive = await host.Db.Customers.FirstAsync();
        inactive.IsActive = false;
        await host.Db.SaveChangesAsync();

        var page = await host.Get<ICustomerService>().SearchAsync(new CustomerSearchQuery(InactiveOnly: true));

        Assert.Equal(inactive.Id, Assert.Single(page.Items).Id);
    }

    [Fact]
    public void The_programs_logger_writes_into_events_db_and_the_log_file()
    {
        // Creates the AppPaths folders so the log database and log files can be written.
        AppPaths.EnsureAllExist();
        var logger = ServiceConfiguration.BuildLogger();
        // A random marker lets the asserts find this test's event among any others already logged.
        var marker = Guid.NewGuid().ToString("N");
        logger.Information("probe {Marker}", marker);
        ((IDisposable)logger).Dispose();

        // Pooling=False makes the connection open the file afresh and release it when disposed.
        using var connection = new SqliteConnection($"Data Source={AppPaths.LogDb};Pooling=False");
        connection.Open();
        using var command = connection.CreateCommand();
        // The marker is passed as a parameter and matched anywhere in the rendered message.
        command.CommandText = "SELECT COUNT(*) FROM Events WHERE RenderedMessage LIKE '%' || $marker || '%'";
        command.Parameters.AddWithValue("$marker", marker);
        // SQLite returns COUNT(*) as a 64-bit integer, hence the 1L.
        Assert.Equal(1L, command.ExecuteScalar());
        Assert.Contains(Directory.GetFiles(AppPaths.LogsPath, "ralterel-*.log"), f => File.ReadAllText(f).Contains(marker));
    }

    [Fact]
    public async Task MainLayout_draws_the_sidebar_and_shop_name_for_a_signed_in_user()
    {
        await using var host = await TestHost.CreateAsync();
        // Signing in before rendering lets the layout draw the sidebar instead of redirecting.
        await host.SignInAsAdminAsync();
        await using var ctx = new BunitContext();
        ctx.Services.AddFallbackServiceProvider(host.Services);

        var cut = ctx.Render<MainLayout>();

        cut.WaitForAssertion(() => Assert.Equal("محل جديد", cut.Find(".mx-topbar-shop").TextContent));
        Assert.NotEmpty(cut.Find(".mx-sidebar").QuerySelectorAll("a[href='/dashboard']"));
    }

    [Fact]
    public async Task MainLayout_sends_a_signed_out_user_to_login()
    {
        await using var host = await TestHost.CreateAsync();
        await using var ctx = new BunitContext();
        ctx.Services.AddFallbackServiceProvider(host.Services);

        var cut = ctx.Render<MainLayout>();

        // Without a sign-in, the layout navigates to /login and renders no markup.
        Assert.Equal("http://localhost/login", ctx.Services.GetRequiredService<NavigationManager>().Uri);
        Assert.Empty(cut.Markup);
    }
}
