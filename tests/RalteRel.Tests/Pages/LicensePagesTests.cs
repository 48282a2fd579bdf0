/*
 * Renders the licence activation page and the licence settings page against a licence server that
 * refuses keys, and feeds its address to the host through the "License:ServerUrl" setting. Each
 * test opens its own sample shop, so the trial test and the refused-key test both start from the
 * same unlicensed database.
 */
using Bunit;
using LicenseServer;
using Microsoft.EntityFrameworkCore;
using RalteRel.UI.Components.Pages.License;
using SettingsLicense = RalteRel.UI.Components.Pages.Settings.License;

namespace RalteRel.Tests.Pages;

public sealed class LicensePagesTests : IDisposable
{
    /// <summary>
    /// Each test instance gets one refusing server, and it is disposed with the instance; xUnit
    /// builds a new instance for each test.
    /// </summary>
    readonly RefusingLicenseServer _server = new();

    public void Dispose() => _server.Dispose();

    Task<SampleShop> Open() => SampleShop.OpenAsync(new Dictionary<string, string?> { ["License:ServerUrl"] = _server.BaseAddress.ToString() });

    [Fact]
    public async Task Trial_started_on_the_activate_page_shows_on_the_licence_settings()
    {
        await using var shop = await Open();
        var activate = shop.Render<Activate>();
        // The second input shows "—" until the page has loaded its data, so waiting for another
        // value keeps the clicks below from racing the load.
        activate.WaitForAssertion(() => Assert.NotEqual("—", activate.FindAll("input")[1].GetAttribute("value")));

        await activate.Find("button.mx-button-secondary").ClickAsync(new());

        Assert.Equal("تم تفعيل الفترة التجريبية لمدة 30 يوم.", activate.Find(".mx-card").TextContent);
        Assert.Equal("http://localhost/dashboard", shop.Uri);
        var settings = shop.Render<SettingsLicense>();
        settings.WaitForAssertion(() => Assert.Equal("فترة تجريبية — تجريبي", settings.Find("h3").TextContent));
        Assert.Equal("30 يوم متبقّي", settings.Find("h3 + span").TextContent);
    }

    [Fact]
    public async Task Activation_shows_the_servers_refusal_and_the_licence_stays_inactive()
    {
        await using var shop = await Open();
        var activate = shop.Render<Activate>();
        activate.WaitForAssertion(() => Assert.NotEqual("—", activate.FindAll("input")[1].GetAttribute("value")));

        await activate.Find("input").InputAsync(new() { Value = "ABCDE-12345-FGHIJ-67890-KLMNO" });
        await activate.Find("button.mx-button-primary").ClickAsync(new());

        Assert.Equal("المفتاح ABCDE-12345-FGHIJ-67890-KLMNO غير مسجّل لدى خادم التراخيص.", activate.Find(".mx-auth-alert").TextContent);
        // The query runs with no tracking so the value comes from the database rather than a
        // cached entity; null means the refused key was not stored.
        Assert.Null(await shop.Host.Db.Settings.AsNoTracking().Select(s => s.LicenseKey).SingleAsync());
        var settings = shop.Render<SettingsLicense>();
        settings.WaitForAssertion(() => Assert.StartsWith("غير فعّال", settings.Find("h3").TextContent));
    }
}
