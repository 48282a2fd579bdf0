using System.Diagnostics;
using System.Net.Http.Json;
using Microsoft.Extensions.Configuration;

namespace RalteRel.Business.Updates;

/// <summary>
/// Reads the release feed at the "Updates:FeedUrl" setting, a JSON document such as
/// {"version":"1.2.0","notes":"…","mandatory":false,"installerUrl":"RalteRelSetup-1.2.0.exe"}.
/// installerUrl may be relative to the feed. Failures (no setting, feed unreachable, bad JSON)
/// surface as exceptions, which the Updates page catches and shows.
/// </summary>
public sealed class UpdateService : IUpdateService
{
    private static readonly HttpClient Http = new();

    private readonly IConfiguration _configuration;

    public UpdateService(IConfiguration configuration)
    {
        _configuration = configuration;
    }

    private sealed record Feed(string Version, string? Notes, bool Mandatory, string? InstallerUrl);

    public async Task<UpdateInfo> CheckForUpdatesAsync(CancellationToken ct = default)
    {
        var feedUrl = new Uri(_configuration["Updates:FeedUrl"]
                              ?? throw new InvalidOperationException("Updates:FeedUrl is not set."));
        var feed = await Http.GetFromJsonAsync<Feed>(feedUrl, ct)
                   ?? throw new InvalidOperationException("The update feed is empty.");

        var current = Full(typeof(UpdateService).Assembly.GetName().Version!);
        var available = Full(Version.Parse(feed.Version));
        return new UpdateInfo(
            current.ToString(),
            available.ToString(),
            DateTime.UtcNow,
            available > current,
            feed.Mandatory,
            feed.Notes,
            feed.InstallerUrl is null ? null : new Uri(feedUrl, feed.InstallerUrl).ToString());
    }

    public async Task<string> DownloadInstallerAsync(
        UpdateInfo info,
        IProgress<DownloadProgress>? progress = null,
        CancellationToken ct = default)
    {
        var url = new Uri(info.InstallerUrl ?? throw new InvalidOperationException("The feed names no installer."));
        var folder = Path.Combine(Path.GetTempPath(), "RalteRel-updates");
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, Path.GetFileName(url.LocalPath));

        using var response = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();
        var total = response.Content.Headers.ContentLength;

        await using var source = await response.Content.ReadAsStreamAsync(ct);
        await using var target = File.Create(path);
        var buffer = new byte[81920];
        long received = 0;
        int read;
        while ((read = await source.ReadAsync(buffer, ct)) > 0)
        {
            await target.WriteAsync(buffer.AsMemory(0, read), ct);
            received += read;
            progress?.Report(new DownloadProgress(received, total));
        }
        return path;
    }

    public Task LaunchInstallerAsync(string installerPath, CancellationToken ct = default)
    {
        // Shell execute lets Windows pick the handler, so .msi installers start as well as .exe.
        Process.Start(new ProcessStartInfo(installerPath) { UseShellExecute = true });
        return Task.CompletedTask;
    }

    /// <summary>"1.2" and "1.2.0.0" must compare equal, so missing parts count as 0.</summary>
    private static Version Full(Version v) => new(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));
}
