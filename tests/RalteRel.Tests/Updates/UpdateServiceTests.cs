/*
 * Tests the update service end to end against a local feed server that serves files from a
 * temporary folder. Each test writes either the feed JSON or an installer into that folder. It
 * then builds a service whose configured feed URL points at the server. Finally it checks the
 * parsed update info, the downloaded bytes or the thrown error.
 */
using Microsoft.Extensions.Configuration;
using RalteRel.Business.Updates;
using UpdateFeed;

namespace RalteRel.Tests.Updates;

public sealed class UpdateServiceTests : IDisposable
{
    readonly string _folder = Directory.CreateTempSubdirectory().FullName;
    readonly UpdateFeedServer _server;

    /// <summary>
    /// xUnit creates a new instance of the class for each test, so every test gets its own folder
    /// and its own server.
    /// </summary>
    public UpdateServiceTests() => _server = new UpdateFeedServer(_folder);

    public void Dispose()
    {
        _server.Dispose();
        // The server is disposed before its folder is deleted, and the recursive flag removes
        // every file a test wrote.
        Directory.Delete(_folder, true);
    }

    /// <summary>
    /// The feed address reaches the service only through the "Updates:FeedUrl" configuration key.
    /// </summary>
    UpdateService Service(string feedUrl) => new(new ConfigurationBuilder()
        .AddInMemoryCollection(new Dictionary<string, string?> { ["Updates:FeedUrl"] = feedUrl }).Build());

    async Task<UpdateInfo> Check(Version version)
    {
        await File.WriteAllTextAsync(Path.Combine(_folder, "feed.json"),
            $$"""{"version":"{{version}}","notes":"Faster","mandatory":true,"installerUrl":"setup.exe"}""");
        return await Service(_server.BaseAddress + "feed.json").CheckForUpdatesAsync();
    }

    /// <summary>
    /// The service's own assembly version is the baseline that a feed version is compared against.
    /// </summary>
    static Version Current => typeof(UpdateService).Assembly.GetName().Version!;

    [Fact]
    public async Task Check_reports_a_newer_feed_version_and_not_the_same_one()
    {
        // Raising the minor number, for example from 1.2 to 1.3, gives a strictly newer version.
        var newer = await Check(new Version(Current.Major, Current.Minor + 1));
        Assert.True(newer.IsUpdateAvailable);
        Assert.Equal(("Faster", true), (newer.ReleaseNotes, newer.Mandatory));

        Assert.False((await Check(Current)).IsUpdateAvailable);
    }

    [Fact]
    public async Task Download_writes_the_installer_and_reports_progress_to_100()
    {
        var bytes = new byte[300_000];
        Random.Shared.NextBytes(bytes);
        File.WriteAllBytes(Path.Combine(_folder, "setup.exe"), bytes);
        var progress = new Sink();

        // An empty feed URL is enough here because the download address comes from the UpdateInfo
        // itself.
        var path = await Service("").DownloadInstallerAsync(
            new UpdateInfo("", "", DateTime.UtcNow, true, false, null, _server.BaseAddress + "setup.exe"), progress);

        Assert.Equal(bytes, File.ReadAllBytes(path));
        Assert.Equal(100, progress[^1].PercentComplete);
    }

    [Fact]
    public async Task Unreachable_feed_throws_for_the_page_to_show()
    {
        var url = _server.BaseAddress + "feed.json";
        // Disposing the server first leaves the URL pointing at nothing, so the check cannot
        // connect.
        _server.Dispose();
        await Assert.ThrowsAsync<HttpRequestException>(() => Service(url).CheckForUpdatesAsync());
    }

    /// <summary>
    /// Keeps every progress report in order, so progress[^1] is the final one.
    /// </summary>
    sealed class Sink : List<DownloadProgress>, IProgress<DownloadProgress>
    {
        public void Report(DownloadProgress value) => Add(value);
    }
}
