/*
 * Declares backup operations: creating a backup from options, listing backups in a folder,
 * restoring from a path, and reporting the last backup date and default folder.
 */
using RalteRel.Core.Common;

namespace RalteRel.Business.Backup;

public interface IBackupService
{
    Task<Result<BackupInfo>> CreateBackupAsync(BackupOptions options, CancellationToken ct = default);
    Task<List<BackupInfo>> ListBackupsAsync(string folder, CancellationToken ct = default);
    Task<Result> RestoreAsync(string backupPath, CancellationToken ct = default);
    Task<DateTime?> GetLastBackupDateAsync(CancellationToken ct = default);
    string GetDefaultBackupFolder();
}
