namespace RalteRel.Business.Updates;

/// <summary>
/// Result of one update check. InstallerUrl is absolute and only set when the feed names an
/// installer; the page never reads it, DownloadInstallerAsync does.
/// </summary>
public sealed record UpdateInfo(
    string CurrentVersion,
    string? AvailableVersion,
    DateTime CheckedAt,
    bool IsUpdateAvailable,
    bool Mandatory,
    string? ReleaseNotes,
    string? InstallerUrl);
