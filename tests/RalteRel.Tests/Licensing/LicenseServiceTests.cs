/*
 * Tests the licence service against a local licence server that refuses every key and records the
 * keys it is sent. Each test builds a host pointed at that server. Trials are stored as JSON in
 * the settings row. The tests edit that JSON to check that a changed field or a different device
 * fingerprint is refused. Key activation is checked for format before any request goes out.
 */
using System.Text.Json.Nodes;
using LicenseServer;
using Microsoft.EntityFrameworkCore;
using RalteRel.Licensing;

namespace RalteRel.Tests.Licensing;

public sealed class LicenseServiceTests : IDisposable
{
    /// <summary>
    /// xUnit creates a fresh class instance per test, so each test gets its own server, and Dispose
    /// shuts it down.
    /// </summary>
    readonly RefusingLicenseServer _server = new();

    public void Dispose() => _server.Dispose();

    /// <summary>
    /// Points the licence client at the local refusing server through configuration.
    /// </summary>
    Task<TestHost> Host() => TestHost.CreateAsync(settings: new Dictionary<string, string?>
    {
        ["License:ServerUrl"] = _server.BaseAddress.ToString(),
    });

    static Task<string?> StoredKey(TestHost host) =>
        host.Db.Settings.AsNoTracking().Select(s => s.LicenseKey).SingleAsync();

    /// <summary>
    /// Rewrites one field of the stored licence JSON directly in the database, bypassing the
    /// service, so any seal over the content no longer matches.
    /// </summary>
    static async Task Tamper(TestHost host, string field, JsonNode value)
    {
        var row = await host.Db.Settings.SingleAsync();
        var json = JsonNode.Parse(row.LicenseKey!)!;
        json[field] = value;
        row.LicenseKey = json.ToJsonString();
        await host.Db.SaveChangesAsync();
    }

    [Fact]
    public async Task Status_without_a_stored_licence_is_inactive_with_its_reason()
    {
        await using var host = await Host();
        var status = await host.Get<ILicenseService>().GetStatusAsync();

        Assert.False(status.IsActive);
        Assert.StartsWith("لا يوجد ترخيص فعّال", status.Reason);
    }

    [Fact]
    public async Task Trial_starts_once_for_30_days()
    {
        await using var host = await Host();
        var licence = host.Get<ILicenseService>();

        Assert.True((await licence.StartTrialAsync()).Success);
        var status = await licence.GetStatusAsync();
        // A new trial is active, marked as a trial, and has 30 days remaining.
        Assert.Equal((true, true, LicenseTier.Trial, 30), (status.IsActive, status.IsTrial, status.Tier, status.DaysRemaining));

        var again = await licence.StartTrialAsync();
        Assert.False(again.Success);
        Assert.Contains("سبق تفعيل الفترة التجريبية على هذا الجهاز.", again.Errors);
    }

    [Fact]
    public async Task Stored_trial_with_a_broken_seal_or_another_fingerprint_is_refused()
    {
        await using var host = await Host();
        var licence = host.Get<ILicenseService>();
        await licence.StartTrialAsync();

        await Tamper(host, "ExpiresAt", DateTime.UtcNow.AddYears(5));
        var resealed = await licence.GetStatusAsync();
        // Only the expiry date was changed, and the service reports the licence as modified.
        Assert.Equal((false, "الترخيص معدّل. يرجى إعادة التفعيل."), (resealed.IsActive, resealed.Reason));

        await Tamper(host, "Fingerprint", new string('0', 64));
        var moved = await licence.GetStatusAsync();
        // The seal is still broken from the previous edit, yet the reason is now the fingerprint
        // mismatch, so the fingerprint check reports before the seal check.
        Assert.Equal((false, "بصمة الجهاز لا تطابق الترخيص."), (moved.IsActive, moved.Reason));
    }

    [Fact]
    public async Task Activate_refuses_a_malformed_key_without_asking_the_server()
    {
        await using var host = await Host();
        // A key with three groups fails the format check.
        var result = await host.Get<ILicenseService>().ActivateAsync("ABCDE-12345-XYZ");

        Assert.False(result.Success);
        Assert.StartsWith("صيغة المفتاح غير صحيحة", Assert.Single(result.Errors));
        // The server received nothing, so the format check runs before any network call.
        Assert.Empty(_server.ReceivedKeys);
    }

    [Fact]
    public async Task Activate_shows_the_servers_refusal_and_stores_nothing()
    {
        await using var host = await Host();
        // The key arrives padded and in lower case.
        var result = await host.Get<ILicenseService>().ActivateAsync(" abcde-12345-fghij-67890-klmno ");

        Assert.False(result.Success);
        // The key is trimmed and upper-cased before it is sent, and the refusal message quotes
        // that normalised form.
        Assert.Equal("ABCDE-12345-FGHIJ-67890-KLMNO", Assert.Single(_server.ReceivedKeys));
        Assert.Equal("المفتاح ABCDE-12345-FGHIJ-67890-KLMNO غير مسجّل لدى خادم التراخيص.", Assert.Single(result.Errors));
        // A refused activation leaves the stored licence key null.
        Assert.Null(await StoredKey(host));
    }
}
