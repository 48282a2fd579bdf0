/*
 * Tests of shop settings, default category seeding, the audit log and database backup, each on its
 * own host. Settings updates are normalised on save and refused as a whole. A successful update is
 * written to the audit log with its old and new values, which the audit search finds by action,
 * entity, date, text and page. The backup test points the host at the program's own database path
 * and backs it up. It then changes the shop name, restores the backup and reads the result through
 * a new scope.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using RalteRel.Business.Audit;
using RalteRel.Business.Backup;
using RalteRel.Business.Configuration;
using RalteRel.Shared.Constants;
using RalteRel.Shared.Domains;
using RalteRel.Shared.Enums;

namespace RalteRel.Tests.Business;

public class SettingsAuditBackupTests
{
    /// <summary>
    /// Copies every other setting unchanged, so only the shop name differs.
    /// </summary>
    static UpdateShopSettingsRequest Rename(ShopSettingsDto s, string name) =>
        new(name, s.CurrencyCode, s.Locale, s.Timezone, s.TaxRatePercent, s.ShopAddress, s.ShopPhone);

    [Fact]
    public async Task Shop_settings_are_read_and_updated()
    {
        // Created without sample data, so the values read are the shop's defaults.
        await using var host = await TestHost.CreateAsync();
        var settings = host.Get<ISettingsService>();
        var before = await settings.GetAsync();
        Assert.Equal(("محل جديد", "EGP", 14m, "ar-EG", "Africa/Cairo", null), (before.ShopName, before.CurrencyCode,
            before.TaxRatePercent, before.Locale, before.Timezone, before.ShopPhone));

        // The request carries padding, a lowercase currency code and a spaced phone number, to
        // check how each is stored.
        var req = new UpdateShopSettingsRequest(" متجر النور ", "sar", "ar-SA", "Asia/Riyadh", 15m, "شارع الملك", "+966 50 123 4567");
        Assert.True((await settings.UpdateAsync(req)).Success);
        var after = await settings.GetAsync();
        // The name is trimmed, the currency is uppercased and the phone loses its spaces; the with
        // comparison shows that no other field changed.
        Assert.Equal(before with
        {
            ShopName = "متجر النور", CurrencyCode = "SAR", Locale = "ar-SA", Timezone = "Asia/Riyadh",
            TaxRatePercent = 15m, ShopAddress = "شارع الملك", ShopPhone = "+966501234567",
        }, after);

        // A refused request saves nothing, even fields checked before the bad one, nor does a
        // later save in the same scope.
        Assert.False((await settings.UpdateAsync(req with { ShopName = "x", ShopPhone = "123" })).Success);
        // A tax rate of 101 % is refused.
        Assert.False((await settings.UpdateAsync(req with { TaxRatePercent = 101m })).Success);
        // A two-letter currency code is refused.
        Assert.False((await settings.UpdateAsync(req with { CurrencyCode = "SR" })).Success);
        // Saving the host's context after the refusals would write any change a refused update had
        // left tracked.
        await host.Db.SaveChangesAsync();
        Assert.Equal(after, await settings.GetAsync());
    }

    /// <summary>
    /// Seeding the same shop type twice adds the catalog's categories only once, in display order.
    /// </summary>
    [Fact]
    public async Task Default_categories_are_seeded_once_for_a_shop_type()
    {
        await using var host = await TestHost.CreateAsync();
        var seeder = host.Get<IDomainSeeder>();
        await seeder.SeedCategoriesAsync(ShopType.Pharmacy);
        await seeder.SeedCategoriesAsync(ShopType.Pharmacy);

        var names = await host.Db.Categories.OrderBy(c => c.DisplayOrder).Select(c => c.NameAr).ToListAsync();
        Assert.Equal(DomainCatalog.Find(ShopType.Pharmacy)!.DefaultCategoriesAr, names);
    }

    [Fact]
    public async Task A_settings_change_is_found_in_the_audit_log_with_its_old_and_new_values()
    {
        await using var host = await TestHost.CreateAsync();
        await host.SignInAsAdminAsync();
        var settings = host.Get<ISettingsService>();
        Assert.True((await settings.UpdateAsync(Rename(await settings.GetAsync(), "متجر النور"))).Success);

        var audit = host.Get<IAuditLogService>();
        var today = DateOnly.FromDateTime(DateTime.UtcNow);
        // The search narrows by action, entity and a date range covering today only.
        var page = await audit.SearchAsync(new(Action: AuditActionType.Update, EntityName: "Settings", FromDate: today, ToDate: today));
        var row = Assert.Single(page.Items);
        Assert.Equal((1, "admin"), (page.TotalCount, row.Username));

        var detail = await audit.GetByIdAsync(row.Id);
        // The audit entry stores the settings as JSON, so the old and new names are matched as
        // JSON properties.
        Assert.Contains("\"ShopName\":\"محل جديد\"", detail!.OldValuesJson);
        Assert.Contains("\"ShopName\":\"متجر النور\"", detail.NewValuesJson);
        // Free-text search also matches inside the stored values.
        Assert.Equal(row.Id, Assert.Single((await audit.SearchAsync(new(SearchText: "متجر النور"))).Items).Id);

        // The sign-in's update of the admin is the other update of the day; newest first, paged.
        var updates = await audit.SearchAsync(new(Action: AuditActionType.Update, PageSize: 1, Page: 2));
        Assert.Equal((2, "User"), (updates.TotalCount, Assert.Single(updates.Items).EntityName));
        // Each filter must exclude the row: the wrong action, a start after today, or an end
        // before it.
        Assert.Empty((await audit.SearchAsync(new(Action: AuditActionType.Delete, EntityName: "Settings"))).Items);
        Assert.Empty((await audit.SearchAsync(new(EntityName: "Settings", FromDate: today.AddDays(1)))).Items);
        Assert.Empty((await audit.SearchAsync(new(EntityName: "Settings", ToDate: today.AddDays(-1)))).Items);
    }

    [Fact]
    public async Task The_database_is_backed_up_to_a_folder_listed_and_restored()
    {
        // The backup service reads the program's own database path, so the host's database lives there,
        // with pooled connections as the program has them.
        AppPaths.EnsureAllExist();
        await using var host = await TestHost.CreateAsync(settings: new Dictionary<string, string?>
        {
            ["ConnectionStrings:Default"] = $"Data Source={AppPaths.DatabasePath};Foreign Keys=True",
        });
        var backup = host.Get<IBackupService>();
        // Backups go inside the host's own folder, so the listing sees only this test's file.
        var folder = Path.Combine(host.Folder, "backups");

        // The result carries the path of the written file, which the listing must report too,
        // along with the shop name at backup time.
        var made = await backup.CreateBackupAsync(new(folder));
        Assert.True(made.Success, string.Join(", ", made.Errors));
        var listed = Assert.Single(await backup.ListBackupsAsync(folder));
        Assert.Equal((made.Value!.FilePath, "محل جديد"), (listed.FilePath, listed.ShopName));

        var settings = host.Get<ISettingsService>();
        // A name unique to this run marks the change that the restore must undo, and lets the
        // cleanup below match only this run's file.
        var marker = "restore-" + Guid.NewGuid().ToString("N");
        Assert.True((await settings.UpdateAsync(Rename(await settings.GetAsync(), marker))).Success);

        Assert.True((await backup.RestoreAsync(listed.FilePath)).Success);
        // A new scope gives a settings service that reads the restored database afresh, not
        // anything the host's scope still holds.
        using var scope = host.NewScope();
        // The restored name is the default captured in the backup, not the marker.
        Assert.Equal("محل جديد", (await scope.ServiceProvider.GetRequiredService<ISettingsService>().GetAsync()).ShopName);

        // The restore first saves the replaced database into the temporary folder, named after the shop.
        foreach (var f in Directory.GetFiles(Path.GetTempPath(), $"*{marker}*.zip")) File.Delete(f);
    }
}
