/*
 * Tests the settings pages for shop details, printers, audit log, updates and backup, each in a
 * bUnit context over a signed-in test host. Open builds the host and the context. Fresh reads
 * through a new scope's database context, so assertions see what was committed rather than
 * entities already tracked. The backup test sits in its own collection with parallelism off,
 * because it points the host at the program's database path.
 */
using Bunit;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using RalteRel.Business.Configuration;
using RalteRel.Business.Updates;
using RalteRel.Data;
using RalteRel.Shared.Constants;
using RalteRel.Stubs;
using P = RalteRel.UI.Components.Pages.Settings;
using UpdateFeed;

namespace RalteRel.Tests.Pages;

public class SettingsPagesTests
{
    static async Task<(TestHost, BunitContext)> Open(IDictionary<string, string?>? settings = null, bool seedSamples = false)
    {
        var host = await TestHost.CreateAsync(seedSamples, settings);
        await host.SignInAsAdminAsync();
        var ctx = new BunitContext();
        ctx.Services.AddFallbackServiceProvider(host.Services);
        ctx.JSInterop.Mode = JSRuntimeMode.Loose;
        return (host, ctx);
    }

    /// <summary>
    /// Each call makes a new scope whose context loads rows straight from the database.
    /// </summary>
    static RalteRelDbContext Fresh(TestHost host) => host.NewScope().ServiceProvider.GetRequiredService<RalteRelDbContext>();

    [Fact]
    public async Task Shop_saves_the_edited_settings()
    {
        var (host, ctx) = await Open();
        // The discards hold the host and the context so both are disposed when the test ends.
        await using var _ = host; await using var __ = ctx;
        var cut = ctx.Render<P.Shop>();
        cut.WaitForElement("input[type=tel]");

        // The field limited to 120 characters is the shop name input.
        cut.Find("input[maxlength='120']").Input("متجر النور");
        cut.Find("input[type=number]").Input("15");
        cut.Find("input[type=tel]").Input("+20 100 123 4567");
        cut.Find("button.mx-button-primary").Click();

        cut.WaitForAssertion(() => Assert.Contains("تم الحفظ.", cut.Markup));
        using var scope = host.NewScope();
        var saved = await scope.ServiceProvider.GetRequiredService<ISettingsService>().GetAsync();
        // The phone is stored with its spaces removed, so "+20 100 123 4567" comes back as
        // "+201001234567".
        Assert.Equal(("متجر النور", 15m, "+201001234567"), (saved.ShopName, saved.TaxRatePercent, saved.ShopPhone));
    }

    [Fact]
    public async Task Printers_adds_a_network_profile_makes_it_default_test_prints_and_deletes_it()
    {
        var (host, ctx) = await Open();
        await using var _ = host; await using var __ = ctx;
        // Port 0 lets the operating system pick a free port, and the printer's Address then gives
        // the address to enter for the profile.
        await using var printer = new NetworkReceiptPrinter(port: 0);
        var cut = ctx.Render<P.Printers>();
        cut.WaitForElement(".mx-empty.mx-card");

        cut.Find(".mx-page-header button").Click();
        cut.Find(".mx-dialog input[type=text]").Input("الكاشير");
        cut.FindAll(".mx-dialog select")[0].Change("Network");
        cut.Find(".mx-dialog input[dir=ltr]").Input(printer.Address);
        // The profile is added as not default, so the table offers the set-default button that is
        // clicked next.
        cut.Find(".mx-dialog input[type=checkbox]").Change(false);
        cut.Find(".mx-dialog-actions .mx-button-primary").Click();

        cut.WaitForAssertion(() => Assert.Contains("تعيين كافتراضية", cut.Find("tbody").TextContent));
        cut.Find("tbody .mx-button-secondary").Click();
        cut.WaitForElement("tbody .mx-badge-success");
        // The profile is read in a fresh context so the default flag comes from the database.
        Assert.True((await Fresh(host).PrinterProfiles.SingleAsync()).IsDefault);

        cut.Find("tbody td:last-child .mx-button-secondary").Click();
        cut.WaitForAssertion(() => Assert.Contains("تم إرسال صفحة الاختبار", cut.Markup), TimeSpan.FromSeconds(10));
        // The printer must have received a non-empty job for the test page within ten seconds.
        Assert.NotEmpty(await printer.ReadJobAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(10)));

        cut.Find("tbody .mx-icon-button.danger").Click();
        cut.WaitForElement(".mx-empty.mx-card");
        Assert.False(await Fresh(host).PrinterProfiles.AnyAsync());
    }

    [Fact]
    public async Task Audit_lists_a_settings_change_narrows_by_entity_and_shows_old_and_new_values()
    {
        var (host, ctx) = await Open();
        await using var _ = host; await using var __ = ctx;
        var settings = host.Get<ISettingsService>();
        var s = await settings.GetAsync();
        // Renaming the shop through the service writes the audit row that the page lists.
        Assert.True((await settings.UpdateAsync(new(
            "متجر النور", s.CurrencyCode, s.Locale, s.Timezone, s.TaxRatePercent, s.ShopAddress, s.ShopPhone))).Success);
        var cut = ctx.Render<P.Audit>();
        // The fourth column holds the entity name, and the admin's sign-in also leaves User rows.
        cut.WaitForAssertion(() => Assert.Contains("Settings", cut.FindAll("tbody tr td:nth-child(4)").Select(td => td.TextContent)));
        Assert.Contains("User", cut.FindAll("tbody tr td:nth-child(4)").Select(td => td.TextContent));

        cut.Find("input[dir=ltr].mx-search").Input("Settings");
        // Both the input and the change event are fired, so the filter applies whichever one the
        // field binds to.
        cut.Find("input[dir=ltr].mx-search").Change("Settings");
        cut.WaitForAssertion(() => Assert.All(cut.FindAll("tbody tr td:nth-child(4)"), td => Assert.Equal("Settings", td.TextContent)));

        // Newest first: the update, then the seeded row's creation.
        Assert.Equal("تعديل", cut.Find("tbody td:nth-child(3)").TextContent);
        cut.Find("tbody button").Click();
        var json = cut.WaitForElements(".mx-dialog pre");
        // The dialog shows the old JSON first, holding the seeded name, then the new JSON.
        Assert.Contains("\"ShopName\": \"محل جديد\"", json[0].TextContent);
        Assert.Contains("\"ShopName\": \"متجر النور\"", json[1].TextContent);
    }

    [Fact]
    public async Task Audit_filters_set_on_a_later_page_start_again_at_page_one()
    {
        // Sample data gives the audit log more than one page.
        var (host, ctx) = await Open(seedSamples: true);
        await using var _ = host; await using var __ = ctx;
        var cut = ctx.Render<P.Audit>();
        foreach (var filter in new[] { "input[type=search]", "input[dir=ltr].mx-search" })
        {
            cut.WaitForElement("tbody tr");
            // The last secondary button moves to the next page.
            cut.FindAll("button.mx-button-secondary")[^1].Click();
            cut.WaitForAssertion(() => Assert.StartsWith("2 /", cut.Find("span[style='padding: 8px;']").TextContent));
            cut.Find(filter).Input("Category");
            cut.Find(filter).Change("Category");
            // Each filter, first the free-text search and then the entity box, must bring the list
            // back to page 1 of 1.
            cut.WaitForAssertion(() => Assert.Equal("1 / 1", cut.Find("span[style='padding: 8px;']").TextContent));
            Assert.NotEmpty(cut.FindAll("tbody tr"));
            // Clearing the filter restores all rows before the next pass of the loop.
            cut.Find(filter).Input("");
            cut.Find(filter).Change("");
        }
        cut.FindAll("button.mx-button-secondary")[^1].Click();
        cut.WaitForAssertion(() => Assert.StartsWith("2 /", cut.Find("span[style='padding: 8px;']").TextContent));
        // Picking an action in the select also brings the list back to page one.
        cut.Find("select").Change("Create");
        cut.WaitForAssertion(() => Assert.StartsWith("1 /", cut.Find("span[style='padding: 8px;']").TextContent));
    }

    [Fact]
    public async Task Audit_date_filter_goes_when_the_date_is_cleared()
    {
        var (host, ctx) = await Open();
        await using var _ = host; await using var __ = ctx;
        var cut = ctx.Render<P.Audit>();
        // Setting the first input two days ahead, or the second input two days back, excludes
        // every row written today, and clearing the date must bring the rows back.
        foreach (var (input, day) in new[] { (0, 2), (1, -2) })
        {
            cut.WaitForElement("tbody tr");
            cut.FindAll("input[type=date]")[input].Change(DateTime.Today.AddDays(day).ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
            cut.WaitForAssertion(() => Assert.Equal("لا توجد عمليات مطابقة.", cut.Find(".mx-empty").TextContent));
            cut.FindAll("input[type=date]")[input].Change("");
            cut.WaitForElement("tbody tr");
        }
    }

    [Fact]
    public async Task Updates_shows_a_newer_version_with_its_notes()
    {
        // The download button runs DownloadAndInstallAsync, whose shutdown call needs WPF's
        // PresentationFramework, which cannot load here, so the page's download is not clicked.
        var folder = Directory.CreateTempSubdirectory().FullName;
        using var feed = new UpdateFeedServer(folder);
        var current = typeof(UpdateService).Assembly.GetName().Version!;
        // The version is one minor number above the running assembly, so the feed offers an
        // update.
        var newer = new Version(current.Major, current.Minor + 1, 0, 0);
        // The $$ raw string keeps the JSON braces literal and inserts the values between {{ }}.
        await File.WriteAllTextAsync(Path.Combine(folder, "feed.json"),
            $$"""{"version":"{{newer}}","notes":"أسرع","mandatory":false,"installerUrl":"setup.exe"}""");
        var (host, ctx) = await Open(new Dictionary<string, string?> { ["Updates:FeedUrl"] = feed.BaseAddress + "feed.json" });
        await using var _ = host; await using var __ = ctx;

        var cut = ctx.Render<P.Updates>();

        cut.WaitForAssertion(() => Assert.Equal("تحديث متاح: " + newer, cut.Find("strong").TextContent));
        Assert.Contains("أسرع", cut.Markup);
        Assert.Equal("تنزيل وتثبيت", cut.Find("button.mx-button-primary").TextContent);
        Directory.Delete(folder, true);
    }
}

/// <summary>
/// Parallelization is off in this collection so no other test touches the shared database file
/// while the backup runs.
/// </summary>
[CollectionDefinition(nameof(BackupPageTests), DisableParallelization = true)]
[Collection(nameof(BackupPageTests))] // alone: the settings backup test shares the program's database path
public class BackupPageTests
{
    [Fact]
    public async Task Backup_creates_a_backup_in_the_typed_folder_lists_it_and_restores_after_the_phrase()
    {
        // The backup service copies the program's own database path, so the host's database lives there.
        AppPaths.EnsureAllExist();
        // Pooling=False lets each connection close the SQLite file, so no idle connection holds it
        // while it is copied or replaced.
        await using var host = await TestHost.CreateAsync(settings: new Dictionary<string, string?>
        {
            ["ConnectionStrings:Default"] = $"Data Source={AppPaths.DatabasePath};Foreign Keys=True;Pooling=False",
        });
        await host.SignInAsAdminAsync();
        await using var ctx = new BunitContext();
        ctx.Services.AddFallbackServiceProvider(host.Services);
        var folder = Path.Combine(host.Folder, "backups");
        var cut = ctx.Render<P.Backup>();

        // The backup goes to a folder inside the host's own folder.
        cut.Find("input[type=text]").Input(folder);
        cut.Find("button.mx-button-primary").Click();

        cut.WaitForAssertion(() => Assert.Contains("تم بنجاح", cut.Markup));
        var file = Assert.Single(Directory.GetFiles(folder, "*.zip"));
        // The file name listed in the second column matches the single zip that was written.
        Assert.Equal(Path.GetFileName(file), cut.Find("tbody td:nth-child(2)").TextContent);

        // The restore first saves the replaced database into the temporary folder, named after the shop.
        var marker = "restore-" + Guid.NewGuid().ToString("N");
        // A unique shop name marks the database being replaced, so the copy the restore saves can
        // be found and removed at the end.
        await host.Db.Settings.ExecuteUpdateAsync(u => u.SetProperty(x => x.ShopName, marker));
        cut.Find("tbody button").Click();
        // The restore runs only after the confirmation phrase has been typed.
        cut.Find(".mx-dialog input").Input("أؤكد الاستعادة");
        cut.Find(".mx-dialog .mx-button-primary").Click();
        cut.WaitForAssertion(() => Assert.Contains("تمت الاستعادة", cut.Markup));
        using var scope = host.NewScope();
        // Restoring brings back the seeded shop name from the backup in place of the marker.
        Assert.Equal("محل جديد", (await scope.ServiceProvider.GetRequiredService<ISettingsService>().GetAsync()).ShopName);
        foreach (var f in Directory.GetFiles(Path.GetTempPath(), $"*{marker}*.zip")) File.Delete(f);
    }
}
