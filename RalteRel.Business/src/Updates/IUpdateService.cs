namespace RalteRel.Business.Updates;

/// <summary>
/// Self-update against the published installer.
/// CheckForUpdatesAsync reports whether a newer version than this assembly
/// is available and where the installer asset lives.
/// </summary>
public interface IUpdateService
{
    /// <summary>
    /// Compares against this assembly's version, so the result depends on the version built into
    /// the running host.
    /// </summary>
    Task<UpdateInfo> CheckForUpdatesAsync(CancellationToken ct = default);

    /// <summary>
    /// Streams the installer asset to a local file and returns the local
    /// path. Reports progress as it goes.
    /// </summary>
    Task<string> DownloadInstallerAsync(
        UpdateInfo    info,
        IProgress<DownloadProgress>? progress = null,
        CancellationToken ct            = default);

    /// <summary>
    /// Starts the installer at the given path.
    /// Caller is responsible for triggering Application.Exit() right
    /// after — leaving the host process running while the installer
    /// runs over its own files is asking for a partial-write corruption.
    /// </summary>
    Task LaunchInstallerAsync(string installerPath, CancellationToken ct = default);
}
